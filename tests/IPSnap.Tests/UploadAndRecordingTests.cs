namespace IPSnap.Tests;

public class UploadAndRecordingTests(UploadServer server) : IClassFixture<UploadServer>
{
    private TrayContext Start(AppSettings settings)
    {
        settings.UploadUrl = server.Url;
        TestKit.Settings(settings);
        Clipboard.SetText("tom");
        return new TrayContext();
    }

    [Fact]
    public void WholeScreenWithoutPreviewPutsPngOnServerAndLinkOnClipboard() => TestKit.Ui(() =>
    {
        var app = Start(new AppSettings { ApiKey = UploadServer.Key, ShowPreview = false });
        TestKit.Click(app, "🖥 Fånga hela skärmen");
        using var png = new Bitmap(new MemoryStream(TestKit.FetchLink()));
        Assert.Equal(SystemInformation.VirtualScreen.Size, png.Size);
        Assert.Equal(Clipboard.GetText(), TestKit.Balloon("Länk kopierad ✓"));
        TestKit.Click(app, "Avsluta");
    });

    [Fact]
    public void PreviewUploadSendsAnUnmarkedCaptureUnchanged() => TestKit.Ui(() =>
    {
        using var marker = TestKit.Marker();
        var app = Start(new AppSettings { ApiKey = UploadServer.Key });
        using var screen = ScreenshotService.CaptureVirtualScreen();
        TestKit.WhenShown<PreviewForm>(preview => TestKit.Click(preview, "⬆ Ladda upp & dela"));
        TestKit.Click(app, "🖥 Fånga hela skärmen");
        using var png = new Bitmap(new MemoryStream(TestKit.FetchLink()));
        Assert.True(TestKit.SamePixels(png, screen, new Rectangle(0, 0, 600, 400)));
        TestKit.Click(app, "Avsluta");
    });

    [Fact]
    public void RefusalAndFailureShowTheReason_WithoutKeyNoneIsSent() => TestKit.Ui(() =>
    {
        var app = Start(new AppSettings { ApiKey = "fel-nyckel", ShowPreview = false });
        TestKit.Click(app, "🖥 Fånga hela skärmen");
        Assert.Equal("Ogiltig API-nyckel", TestKit.Balloon("Uppladdning misslyckades"));
        TestKit.Get<AppSettings>(app, "_settings").UseWithoutKey = true;
        TestKit.Click(app, "🖥 Fånga hela skärmen");
        TestKit.FetchLink();
        TestKit.Click(app, "Avsluta");

        UploadResult Send(string url) =>
            Task.Run(() => new FiletransferClient(url, UploadServer.Key).UploadAsync(new byte[] { 1 }, "a.png", "image/png", false)).Result;
        Assert.Equal(new UploadResult(false, null, null, "HTTP 404 Not Found"), Send(server.Url.Replace("/upload", "/saknas")));
        var closed = Send("http://127.0.0.1:9/upload");
        Assert.False(closed.Success);
        Assert.False(string.IsNullOrEmpty(closed.Error));
    });

    [Fact]
    public void RecordingStartStopUploadsMp4AndDeletesTheFile() => TestKit.Ui(() =>
    {
        var app = Start(new AppSettings { ApiKey = UploadServer.Key });
        var tray = TestKit.Tray(app);
        var item = TestKit.Get<ToolStripMenuItem>(app, "_recMenuItem");
        string[] Recordings() => Directory.GetFiles(Path.GetTempPath(), "inspelning-*.mp4");
        var earlier = Recordings();
        TestKit.Click(app, "⏺ Spela in skärm");
        Assert.Same(TestKit.Get<Icon>(app, "_iconRec"), tray.Icon);
        Assert.Equal("⏹ Stoppa inspelning", item.Text);
        string[] files = [];
        Assert.True(TestKit.Pump(() => (files = Recordings().Except(earlier).ToArray()).Length == 1));
        var file = files[0];
        TestKit.Pump(() => false, 1500);

        TestKit.Click(app, "⏹ Stoppa inspelning");
        var mp4 = TestKit.FetchLink();
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(mp4, 4, 4));
        Assert.False(File.Exists(file));
        Assert.Same(TestKit.Get<Icon>(app, "_iconIdle"), tray.Icon);
        Assert.Equal("⏺ Spela in skärm", item.Text);
        TestKit.Click(app, "Avsluta");
    });

    [Fact]
    public void RecordingThatFailsOrCannotStartShowsBalloon() => TestKit.Ui(() =>
    {
        var app = Start(new AppSettings { ApiKey = UploadServer.Key });
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("DISPLAY", ":4711"); // ffmpeg can't open it
            TestKit.Click(app, "⏺ Spela in skärm");
            Assert.False(string.IsNullOrEmpty(TestKit.Balloon("Inspelning misslyckades")));
            Assert.Equal("⏺ Spela in skärm", TestKit.Get<ToolStripMenuItem>(app, "_recMenuItem").Text);

            Environment.SetEnvironmentVariable("PATH", "/saknas"); // no ffmpeg
            TestKit.Click(app, "⏺ Spela in skärm");
            Assert.NotNull(TestKit.Balloon("Kunde inte starta inspelning"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DISPLAY", display);
            Environment.SetEnvironmentVariable("PATH", path);
        }
        Assert.Same(TestKit.Get<Icon>(app, "_iconIdle"), TestKit.Tray(app).Icon);
        TestKit.Click(app, "Avsluta");
    });
}
