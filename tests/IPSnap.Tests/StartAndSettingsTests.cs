using Microsoft.Win32;

namespace IPSnap.Tests;

public class StartAndSettingsTests
{
    [Fact]
    public void StartShowsIconMenuAndPrintScreenWarning_ExitRemovesIt() => TestKit.Ui(() =>
    {
        TestKit.Settings(new AppSettings { ApiKey = "nyckel" });
        var app = new TrayContext();
        var tray = TestKit.Tray(app);
        Assert.True(tray.Visible);
        Assert.Same(TestKit.Get<Icon>(app, "_iconIdle"), tray.Icon);
        Assert.Equal(
            new[] { "📷 Fånga region", "🖥 Fånga hela skärmen", "⏺ Spela in skärm", "", "🔄 Sök efter uppdateringar", "⚙ Inställningar", "Avsluta" },
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
        // Mono has no RegisterHotKey, so Print Screen can't be had and the program says so.
        Assert.StartsWith("Print Screen kunde inte registreras", TestKit.Balloon("Print Screen upptagen"));

        var ended = false;
        app.ThreadExit += (_, _) => ended = true;
        TestKit.Click(app, "Avsluta");
        Assert.True(ended);
        Assert.False(tray.Visible);
    });

    [Fact]
    public void FirstStartOpensSettings_AvbrytKeepsNothing_WithoutKeyNoDialog() => TestKit.Ui(() =>
    {
        TestKit.Settings(null);
        SettingsForm? shown = null;
        TestKit.WhenShown<SettingsForm>(form => { shown = form; TestKit.Click(form, "Avbryt"); });
        var app = new TrayContext();
        Assert.NotNull(shown);
        Assert.False(File.Exists(AppSettings.FilePath));
        TestKit.Click(app, "Avsluta");

        TestKit.Settings(new AppSettings { UseWithoutKey = true });
        shown = null;
        TestKit.WhenShown<SettingsForm>(form => { shown = form; form.Close(); });
        app = new TrayContext();
        // The welcome balloon is at once replaced by the Print Screen warning here.
        Assert.NotNull(TestKit.Balloon("Print Screen upptagen"));
        Assert.Null(shown);
        TestKit.Click(app, "Avsluta");
    });

    [Fact]
    public void SparaKeepsSettingsForNextStartAndSetsAutostart() => TestKit.Ui(() =>
    {
        TestKit.Settings(null);
        var defaults = AppSettings.Load();
        Assert.Equal(("", false, true, true), (defaults.ApiKey, defaults.UseWithoutKey, defaults.ShowPreview, defaults.PlaySound));
        Assert.StartsWith("https://snaphost.example/", defaults.UploadUrl);

        using (var form = new SettingsForm(defaults))
        {
            form.Show();
            TestKit.Get<TextBox>(form, "_apiKey").Text = "  min-nyckel ";
            TestKit.Get<CheckBox>(form, "_preview").Checked = false;
            TestKit.Get<CheckBox>(form, "_sound").Checked = false;
            TestKit.Get<CheckBox>(form, "_autostart").Checked = true;
            TestKit.Get<CheckBox>(form, "_useWithoutKey").Checked = true;
            Assert.False(TestKit.Get<TextBox>(form, "_apiKey").Enabled);
            TestKit.Click(form, "Spara");
        }
        var saved = AppSettings.Load();
        Assert.Equal(("min-nyckel", true, false, false), (saved.ApiKey, saved.UseWithoutKey, saved.ShowPreview, saved.PlaySound));
        Assert.Equal(defaults.UploadUrl, saved.UploadUrl);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal($"\"{Application.ExecutablePath}\"", run?.GetValue("IPSnap"));

        using (var form = new SettingsForm(saved))
        {
            form.Show();
            Assert.True(TestKit.Get<CheckBox>(form, "_autostart").Checked);
            TestKit.Get<CheckBox>(form, "_autostart").Checked = false;
            TestKit.Click(form, "Spara");
        }
        Assert.False(Autostart.IsEnabled());
    });
}
