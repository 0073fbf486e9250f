/*
 * Shows a fixed-size dark settings dialog that edits the given AppSettings and the Windows
 * autostart state. The constructor builds every control, fills it from the settings object and
 * from Autostart.IsEnabled(), and wires the events. Nothing is written back while the dialog is
 * open. Save, or Enter through AcceptButton, runs SaveAndClose, which copies each control's value
 * into the settings, persists them, applies autostart and sets DialogResult.OK. Cancel, or Esc,
 * only closes the dialog and leaves the settings as they were.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IPSnap;

internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Read to seed the controls and written only in SaveAndClose.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Masked input, so the key is not shown on screen.
    /// </summary>
    private readonly TextBox _apiKey;
    private readonly CheckBox _preview;
    private readonly CheckBox _sound;
    private readonly CheckBox _autostart;
    private readonly CheckBox _useWithoutKey;

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;
        Text = "IPSnap – Inställningar";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 330);
        BackColor = Color.FromArgb(23, 23, 26);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9F);

        var title = new Label
        {
            Text = "📸 IPSnap",
            AutoSize = true,
            Location = new Point(16, 14),
            Font = new Font("Segoe UI", 13F, FontStyle.Bold)
        };

        var keyLabel = new Label { Text = "API-nyckel (valfri – logga in för att spara dina bilder):", AutoSize = true, Location = new Point(16, 52) };
        _apiKey = new TextBox
        {
            Location = new Point(16, 74),
            Width = 408,
            UseSystemPasswordChar = true,
            Text = _settings.ApiKey,
            BackColor = Color.FromArgb(16, 16, 18),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        var linkLabel = new LinkLabel
        {
            Text = "Hämta din nyckel →",
            AutoSize = true,
            Location = new Point(16, 102),
            LinkColor = Color.FromArgb(243, 64, 76)
        };
        linkLabel.LinkClicked += (_, _) => OpenUrl("https://snaphost.example/dashboard/sharex");

        _useWithoutKey = MakeCheck("Använd utan nyckel (anonymt – bilder raderas efter 7 dagar)", 130, _settings.UseWithoutKey);
        // Set here because Checked was assigned before the CheckedChanged handler below was
        // attached, so that handler never ran for the initial state. Anonymous mode disables the
        // key box.
        _apiKey.Enabled = !_settings.UseWithoutKey;
        // Keeps the key box disabled whenever anonymous mode is ticked, and enabled otherwise.
        _useWithoutKey.CheckedChanged += (_, _) => _apiKey.Enabled = !_useWithoutKey.Checked;
        _preview = MakeCheck("Visa förhandsgranskning (välj kopiera eller dela)", 164, _settings.ShowPreview);
        _sound = MakeCheck("Spela ljud vid klart", 192, _settings.PlaySound);
        // Seeded from the live autostart state, not from AppSettings, so the box reflects what is
        // currently set on the system.
        _autostart = MakeCheck("Starta med Windows", 220, Autostart.IsEnabled());

        var saveButton = new Button
        {
            Text = "Spara",
            Location = new Point(228, 284),
            Width = 96,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(190, 24, 35),
            ForeColor = Color.White
        };
        saveButton.FlatAppearance.BorderSize = 0;
        saveButton.Click += (_, _) => SaveAndClose();

        var cancelButton = new Button
        {
            Text = "Avbryt",
            Location = new Point(328, 284),
            Width = 96,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White
        };
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 74);
        cancelButton.Click += (_, _) => Close();

        var help = new Label
        {
            Text = "Snabbtangenter:  Print Screen = region · Ctrl+Shift+3 = skärm · Ctrl+Shift+5 = spela in",
            AutoSize = true,
            Location = new Point(16, 256),
            ForeColor = Color.FromArgb(150, 150, 155),
            Font = new Font("Segoe UI", 8F)
        };

        Controls.AddRange(new Control[]
        {
            title, keyLabel, _apiKey, linkLabel, _useWithoutKey, _preview, _sound, _autostart, help,
            saveButton, cancelButton
        });
        // Enter activates Save and Esc activates Cancel.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// Every checkbox shares the left margin of 16. Only the label, the vertical offset and the
    /// initial state differ: offsets of 130, 164, 192 and 220 stack them down the form.
    /// </summary>
    private CheckBox MakeCheck(string text, int y, bool value) => new()
    {
        Text = text,
        AutoSize = true,
        Location = new Point(16, y),
        Checked = value,
        ForeColor = Color.White
    };

    private void SaveAndClose()
    {
        // Stored trimmed and kept even when anonymous mode is on, so the key is still there if
        // that mode is turned off later.
        _settings.ApiKey = _apiKey.Text.Trim();
        _settings.UseWithoutKey = _useWithoutKey.Checked;
        _settings.ShowPreview = _preview.Checked;
        _settings.PlaySound = _sound.Checked;
        _settings.Save();
        // Autostart is applied separately, after the settings are saved, because it is not part of
        // AppSettings.
        Autostart.Set(_autostart.Checked);
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void OpenUrl(string url)
    {
        // Any failure to open the link is swallowed, so a click never throws out of the dialog.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
