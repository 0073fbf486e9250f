/*
 * Runs the app from a tray icon with no main window. Hotkeys, menu items and a tray double-click
 * start region captures, full-screen captures and screen recordings. Each of these ends in an
 * upload whose link goes to the clipboard, or, for images, can end in a clipboard copy. The _busy
 * flag and the recorder's IsRecording state stop a capture from starting while another capture or
 * a recording is under way. Recorder events and update-check results are posted through the hidden
 * _marshal control. An update check runs at start and every six hours, and an accepted update ends
 * in ExitApp.
 */
using System.Drawing;
using System.Media;
using System.Runtime.InteropServices;
using ScreenRecorderLib;

namespace IPSnap;

internal sealed class TrayContext : ApplicationContext
{
    private readonly AppSettings _settings;
    private readonly NotifyIcon _tray;
    private readonly HotkeyManager _hotkeys;
    private readonly Icon _iconIdle;
    private readonly Icon _iconRec;
    private readonly ScreenRecorder _recorder = new();
    /// <summary>
    /// This hidden control exists only as a BeginInvoke target, and BeginInvoke needs a created
    /// window handle to post calls to the thread that owns it.
    /// </summary>
    private readonly Control _marshal = new();
    private ToolStripMenuItem _recMenuItem;
    /// <summary>
    /// Stays true for the whole of HandleCapture, including the preview dialog and the awaited
    /// upload, so hotkeys pressed meanwhile are ignored rather than stacking captures.
    /// </summary>
    private bool _busy;
    private System.Windows.Forms.Timer _updateTimer;
    /// <summary>
    /// Stops a second update prompt from opening while a MessageBox from an earlier check is still
    /// on screen.
    /// </summary>
    private bool _updatePromptOpen;
    /// <summary>
    /// False when Print Screen could not be registered; the start balloon then names Ctrl+Shift+4
    /// instead.
    /// </summary>
    private bool _printScreenOk;

    public TrayContext()
    {
        _settings = AppSettings.Load();
        _ = _marshal.Handle; // skapa handle på UI-tråden

        _iconIdle = AppIcon.Create(false);
        _iconRec = AppIcon.Create(true);

        _tray = new NotifyIcon
        {
            Icon = _iconIdle,
            Text = "IPSnap",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _tray.DoubleClick += (_, _) => CaptureRegion();

        // The handlers touch the tray icon and menu item, so they are posted to the thread that
        // created _marshal rather than run where the recorder raises the event.
        _recorder.Completed += path => _marshal.BeginInvoke(() => OnRecordingCompleted(path));
        _recorder.Failed += err => _marshal.BeginInvoke(() => OnRecordingFailed(err));

        _hotkeys = new HotkeyManager();
        // This must run before the balloons below, since they read _printScreenOk.
        RegisterHotkeys();

        // Första start: öppna inställningar om ingen API-nyckel finns (och inte UseWithoutKey)
        if (string.IsNullOrWhiteSpace(_settings.ApiKey) && !_settings.UseWithoutKey)
        {
            // The settings dialog is modal, so the rest of the constructor, including the update
            // timer, waits until it closes.
            OpenSettings();
        }
        else
        {
            _tray.ShowBalloonTip(3000, "IPSnap är igång",
                (_printScreenOk ? "Print Screen" : "Ctrl+Shift+4") +
                " = region · Ctrl+Shift+3 = skärm · Ctrl+Shift+5 = spela in", ToolTipIcon.Info);
        }

        // This warning is shown in either branch above, after the start balloon or after the
        // settings dialog.
        if (!_printScreenOk)
        {
            _tray.ShowBalloonTip(4000, "Print Screen upptagen",
                "Print Screen kunde inte registreras (ett annat program använder den). Ctrl+Shift+4 fungerar för region.",
                ToolTipIcon.Warning);
        }

        // Auto-uppdateringskontroll var 6:e timme (och en direkt vid start)
        _updateTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        // The task is discarded; CheckForUpdatesAsync catches failures of the check itself.
        _updateTimer.Tick += (_, _) => _ = CheckForUpdatesAsync();
        _updateTimer.Start();
        _ = CheckForUpdatesAsync();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("📷 Fånga region", null, (_, _) => CaptureRegion());
        menu.Items.Add("🖥 Fånga hela skärmen", null, (_, _) => CaptureFullScreen());
        // The item is kept in a field so ToggleRecording and the recording callbacks can switch
        // its label between start and stop.
        _recMenuItem = new ToolStripMenuItem("⏺ Spela in skärm", null, (_, _) => ToggleRecording());
        menu.Items.Add(_recMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        // manual: true makes the "latest version" and failure messages visible; automatic checks
        // stay silent in those cases.
        menu.Items.Add("🔄 Sök efter uppdateringar", null, (_, _) => _ = CheckForUpdatesAsync(manual: true));
        menu.Items.Add("⚙ Inställningar", null, (_, _) => OpenSettings());
        menu.Items.Add("Avsluta", null, (_, _) => ExitApp());
        return menu;
    }

    private void RegisterHotkeys()
    {
        // Only the Print Screen result is kept; the results for the Ctrl+Shift combinations are
        // not used.
        _printScreenOk = _hotkeys.Register(HotkeyManager.Mod.None, Keys.PrintScreen, CaptureRegion);
        _hotkeys.Register(HotkeyManager.Mod.Control | HotkeyManager.Mod.Shift, Keys.D4, CaptureRegion);
        _hotkeys.Register(HotkeyManager.Mod.Control | HotkeyManager.Mod.Shift, Keys.D3, CaptureFullScreen);
        _hotkeys.Register(HotkeyManager.Mod.Control | HotkeyManager.Mod.Shift, Keys.D5, ToggleRecording);
    }

    private void CaptureRegion()
    {
        if (_busy || _recorder.IsRecording) return;
        Bitmap cropped = null;
        using (var virtualShot = ScreenshotService.CaptureVirtualScreen())
        using (var overlay = new RegionOverlay(virtualShot))
        {
            // A cancelled dialog or an empty selection returns here, and the using blocks still
            // dispose the full screenshot.
            if (overlay.ShowDialog() != DialogResult.OK || overlay.SelectedScreenRect.IsEmpty) return;
            var virtualScreen = SystemInformation.VirtualScreen;
            var r = overlay.SelectedScreenRect;
            // The selection is translated by the virtual screen's origin, which can be negative.
            // With the origin at X=-1920, a selection at X=-1800 becomes bitmap column 120.
            var srcRect = new Rectangle(r.X - virtualScreen.X, r.Y - virtualScreen.Y, r.Width, r.Height);
            // Clone creates a separate bitmap, so cropped outlives virtualShot. HandleCapture
            // takes ownership of it and disposes it.
            cropped = virtualShot.Clone(srcRect, virtualShot.PixelFormat);
        }
        HandleCapture(cropped);
    }

    private void CaptureFullScreen()
    {
        if (_busy || _recorder.IsRecording) return;
        // HandleCapture owns and disposes this full virtual-screen bitmap.
        HandleCapture(ScreenshotService.CaptureVirtualScreen());
    }

    /// <summary>
    /// This is async void and fire-and-forget from hotkeys and menu items. The finally block
    /// disposes shot and any annotated render, and clears _busy only after the upload has finished.
    /// </summary>
    private async void HandleCapture(Bitmap shot)
    {
        _busy = true;
        Bitmap annotated = null;
        try
        {
            PreviewChoice choice;
            var toUpload = shot;
            if (_settings.ShowPreview)
            {
                using var preview = new PreviewForm(shot);
                preview.ShowDialog();
                choice = preview.Choice;
                // A new bitmap is rendered only when the user neither cancelled nor left the image
                // untouched. It is also held in annotated so that it gets disposed alongside shot.
                if (choice != PreviewChoice.Cancel && preview.HasAnnotations)
                    toUpload = annotated = preview.RenderResult();
            }
            else choice = PreviewChoice.Upload;

            if (choice == PreviewChoice.Copy)
            {
                // Clipboard access can throw when another process holds it; the user is then told
                // the copy failed.
                try { Clipboard.SetImage(toUpload); }
                catch (Exception ex)
                {
                    _tray.ShowBalloonTip(5000, "Kunde inte kopiera bilden", ex.Message, ToolTipIcon.Error);
                    return;
                }
                if (_settings.PlaySound) SystemSounds.Asterisk.Play();
                _tray.ShowBalloonTip(2000, "IPSnap", "Bild kopierad till urklipp ✓", ToolTipIcon.Info);
                return;
            }
            // Cancel ends here; the finally block still releases the bitmaps.
            if (choice != PreviewChoice.Upload) return;

            _tray.ShowBalloonTip(1500, "IPSnap", "Laddar upp…", ToolTipIcon.None);
            var png = ScreenshotService.ToPngBytes(toUpload);
            // The local-time stamp has one-second resolution, so two uploads in the same second
            // get the same name.
            var name = $"skarmklipp-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            var res = await Upload(png, name, "image/png", gallery: true);
            ReportUpload(res, "Länk kopierad ✓");
        }
        finally
        {
            annotated?.Dispose();
            shot.Dispose();
            _busy = false;
        }
    }

    private void ToggleRecording()
    {
        // The same action stops a running recording. The icon and menu label are reset only when
        // Completed or Failed arrives, so until then the tooltip shows a saving state.
        if (_recorder.IsRecording)
        {
            _recorder.Stop();
            _tray.Text = "IPSnap – sparar…";
            return;
        }
        // Starting a recording is refused while a capture is being handled.
        if (_busy) return;
        try
        {
            // If Start throws, the icon, tooltip and menu label stay in their idle state.
            _recorder.Start();
            _tray.Icon = _iconRec;
            _tray.Text = "IPSnap – spelar in (Ctrl+Shift+5 stoppar)";
            _recMenuItem.Text = "⏹ Stoppa inspelning";
            if (_settings.PlaySound) SystemSounds.Beep.Play();
        }
        catch (Exception ex)
        {
            _tray.ShowBalloonTip(5000, "Kunde inte starta inspelning", ex.Message, ToolTipIcon.Error);
        }
    }

    private async void OnRecordingCompleted(string path)
    {
        // Runs on the UI thread through _marshal. The recording UI is reset first so the icon is
        // idle even if the upload fails.
        _tray.Icon = _iconIdle;
        _tray.Text = "IPSnap";
        _recMenuItem.Text = "⏺ Spela in skärm";
        try
        {
            _tray.ShowBalloonTip(1500, "IPSnap", "Laddar upp inspelning…", ToolTipIcon.None);
            var data = await File.ReadAllBytesAsync(path);
            var name = Path.GetFileName(path);
            // Unlike image uploads, the gallery flag is left false.
            var res = await Upload(data, name, "video/mp4");
            ReportUpload(res, "Inspelning uppladdad – länk kopierad ✓");
        }
        catch (Exception ex)
        {
            _tray.ShowBalloonTip(5000, "Uppladdning misslyckades", ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            // The recording file is deleted whether the upload succeeded or not, and a failed
            // delete is ignored.
            try { File.Delete(path); } catch { }
        }
    }

    private void OnRecordingFailed(string error)
    {
        _tray.Icon = _iconIdle;
        _tray.Text = "IPSnap";
        _recMenuItem.Text = "⏺ Spela in skärm";
        _tray.ShowBalloonTip(5000, "Inspelning misslyckades", error, ToolTipIcon.Error);
    }

    private Task<UploadResult> Upload(byte[] data, string name, string contentType, bool gallery = false)
    {
        // A new client is built per upload from the current settings. With UseWithoutKey, an empty
        // string replaces the stored ApiKey.
        var client = new FiletransferClient(_settings.UploadUrl, _settings.UseWithoutKey ? "" : _settings.ApiKey);
        return client.UploadAsync(data, name, contentType, gallery);
    }

    private void ReportUpload(UploadResult res, string okTitle)
    {
        // A success without a Url falls into the failure branch, which shows res.Error or a
        // generic message.
        if (res.Success && res.Url != null)
        {
            // If the clipboard is held by another process, the link is still shown in the balloon.
            var copied = true;
            try { Clipboard.SetText(res.Url); } catch { copied = false; }
            if (_settings.PlaySound) SystemSounds.Asterisk.Play();
            _tray.ShowBalloonTip(4000, copied ? okTitle : "Uppladdad – länken kunde inte kopieras", res.Url, ToolTipIcon.Info);
        }
        else
        {
            _tray.ShowBalloonTip(5000, "Uppladdning misslyckades", res.Error ?? "Okänt fel", ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Timer ticks and the manual menu item can overlap; the result handling is posted to the UI
    /// thread. A null result means no newer version, which is only announced for manual checks, as
    /// is a feed that can't be fetched.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual = false)
    {
        Updater.UpdateInfo? info;
        try { info = await Updater.CheckAsync(); }
        catch (Exception ex)
        {
            if (manual)
                _marshal.BeginInvoke(() => _tray.ShowBalloonTip(5000, "Kunde inte söka efter uppdateringar", ex.Message, ToolTipIcon.Error));
            return;
        }
        // The lambda captures info, and both the null check and the prompt run on the UI thread.
        _marshal.BeginInvoke(() =>
        {
            if (info == null)
            {
                if (manual)
                    _tray.ShowBalloonTip(3000, "IPSnap", "Du har den senaste versionen ✓", ToolTipIcon.Info);
                return;
            }
            // MessageBox.Show pumps messages, so a later posted check can run while this prompt is
            // still open; that check returns here without prompting.
            if (_updatePromptOpen) return;
            _updatePromptOpen = true;
            try
            {
                // ToString(3) shows three version components, such as 1.4.2.
                var msg = $"IPSnap {info.Version.ToString(3)} finns tillgänglig (du har {Updater.CurrentVersion().ToString(3)})." +
                          (string.IsNullOrWhiteSpace(info.Notes) ? "" : $"\n\n{info.Notes}") +
                          "\n\nUppdatera nu? IPSnap startas om automatiskt.";
                if (MessageBox.Show(msg, "IPSnap – uppdatering tillgänglig",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    _tray.ShowBalloonTip(3000, "IPSnap", "Laddar ner uppdatering…", ToolTipIcon.None);
                    // The download is fire-and-forget, so _updatePromptOpen is cleared right
                    // after, not when the download finishes.
                    _ = ApplyUpdateAsync(info);
                }
            }
            finally { _updatePromptOpen = false; }
        });
    }

    private async Task ApplyUpdateAsync(Updater.UpdateInfo info)
    {
        // A false result keeps the app running and shows an error balloon; a true result exits
        // through ExitApp on the UI thread.
        var ok = await Updater.DownloadAndApplyAsync(info);
        _marshal.BeginInvoke(() =>
        {
            if (ok)
                ExitApp();
            else
                _tray.ShowBalloonTip(5000, "IPSnap", "Uppdateringen kunde inte slutföras.", ToolTipIcon.Error);
        });
    }

    private void OpenSettings()
    {
        // The form is modal and gets the same _settings instance that captures and uploads read.
        using var form = new SettingsForm(_settings);
        form.ShowDialog();
    }

    private void ExitApp()
    {
        // Stop is called without waiting for a Completed or Failed event. Teardown then disposes
        // the timer, hotkeys, tray and marshal control before ExitThread ends the message loop.
        if (_recorder.IsRecording) _recorder.Stop();
        _updateTimer?.Dispose();
        _tray.Visible = false;
        _hotkeys.Dispose();
        _tray.Dispose();
        _marshal.Dispose();
        ExitThread();
    }
}
