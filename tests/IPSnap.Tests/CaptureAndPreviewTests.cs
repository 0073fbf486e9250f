using System.Diagnostics;

namespace IPSnap.Tests;

public class CaptureAndPreviewTests
{
    [Fact]
    public void RegionDragIsCutFromTheVirtualScreen() => TestKit.Ui(() =>
    {
        TestKit.Settings(new AppSettings { ApiKey = "nyckel" });
        using var marker = TestKit.Marker();
        var app = new TrayContext();
        using var screen = ScreenshotService.CaptureVirtualScreen();
        Bitmap? cut = null;
        // Dragged up and to the left: the rectangle is the same.
        TestKit.WhenShown<RegionOverlay>(overlay => TestKit.Drag(overlay, new Point(200, 150), new Point(100, 100)));
        TestKit.WhenShown<PreviewForm>(preview => { cut = preview.RenderResult(); TestKit.Click(preview, "Avbryt"); });
        TestKit.Click(app, "📷 Fånga region");

        Assert.Equal(new Size(100, 50), cut!.Size);
        Assert.True(TestKit.SamePixels(screen, cut, new Rectangle(100, 100, 100, 50)));
        Assert.Equal(Color.Lime.ToArgb(), cut.GetPixel(60, 30).ToArgb());
        TestKit.Click(app, "Avsluta");
    });

    [Fact]
    public void EscRightClickAndTinyDragCancelTheOverlay() => TestKit.Ui(() =>
    {
        using var shot = ScreenshotService.CaptureVirtualScreen();
        foreach (var cancel in new Action<RegionOverlay>[]
                 {
                     o => TestKit.Key(o, Keys.Escape),
                     o => TestKit.Mouse(o, "OnMouseDown", MouseButtons.Right, 50, 50),
                     o => TestKit.Drag(o, new Point(50, 50), new Point(52, 300)),
                 })
        {
            using var overlay = new RegionOverlay(shot);
            overlay.Show();
            cancel(overlay);
            Assert.Equal(DialogResult.Cancel, overlay.DialogResult);
            Assert.True(overlay.SelectedScreenRect.IsEmpty);
        }
    });

    [Fact]
    public void MarkerArrowEraserAndUndoAreBakedInAtFullResolution() => TestKit.Ui(() =>
    {
        using var image = new Bitmap(2400, 1600);
        using (var g = Graphics.FromImage(image)) g.Clear(Color.White);
        using var preview = new PreviewForm(image);
        preview.Show();
        var view = preview.Controls[0];
        view.Refresh();
        // The view shows the image scaled down; input is given in view coordinates.
        var scale = TestKit.Get<float>(view, "_scale");
        Point At(int x, int y) => new((int)(TestKit.Get<float>(view, "_ox") + x * scale), (int)(TestKit.Get<float>(view, "_oy") + y * scale));
        Assert.True(scale < 0.6f);

        TestKit.Drag(view, At(200, 200), At(1000, 200));
        TestKit.Click(preview, "Röd");
        TestKit.Drag(view, At(200, 800), At(1000, 800));
        TestKit.Click(preview, "↗ Pil");
        TestKit.Drag(view, At(200, 1200), At(1000, 1200));
        TestKit.Drag(view, At(1500, 1500), At(1501, 1500)); // too short an arrow is dropped
        using (var marked = preview.RenderResult())
        {
            Assert.Equal(image.Size, marked.Size);
            var yellow = marked.GetPixel(600, 200);
            Assert.True(yellow.R > 200 && yellow.G > 150 && yellow.B < 100, yellow.ToString());
            var red = marked.GetPixel(600, 800);
            Assert.True(red.R > 200 && red.G < 120, red.ToString());
            Assert.Equal(Color.FromArgb(214, 36, 42).ToArgb(), marked.GetPixel(975, 1210).ToArgb()); // opaque arrowhead
            Assert.Equal(Color.White.ToArgb(), marked.GetPixel(1500, 1500).ToArgb());
        }

        TestKit.Click(preview, "Sudda");
        TestKit.Drag(view, At(600, 800), At(600, 800));
        using (var erased = preview.RenderResult())
        {
            Assert.Equal(Color.White.ToArgb(), erased.GetPixel(600, 800).ToArgb());
            Assert.NotEqual(Color.White.ToArgb(), erased.GetPixel(600, 200).ToArgb());
        }
        TestKit.Click(preview, "↶ Ångra");
        using (var undone = preview.RenderResult())
            Assert.Equal(Color.White.ToArgb(), undone.GetPixel(975, 1210).ToArgb());
        TestKit.Key(preview, Keys.Control | Keys.Z);
        Assert.False(preview.HasAnnotations);

        TestKit.Key(preview, Keys.Escape);
        Assert.Equal((PreviewChoice.Cancel, DialogResult.Cancel), (preview.Choice, preview.DialogResult));
    });

    [Fact]
    public void CopyPutsTheImageOnTheClipboard() => TestKit.Ui(() =>
    {
        TestKit.Settings(new AppSettings { ApiKey = "nyckel" });
        var app = new TrayContext();
        Clipboard.SetText("tom");
        TestKit.WhenShown<PreviewForm>(preview =>
        {
            TestKit.Drag(preview.Controls[0], new Point(100, 100), new Point(300, 100));
            TestKit.Click(preview, "📋 Kopiera bild");
        });
        TestKit.Click(app, "🖥 Fånga hela skärmen");
        Assert.Equal("Bild kopierad till urklipp ✓", TestKit.Balloon("IPSnap"));
        // Asked from outside, as a program that pastes would: Mono offers an image as PIXMAP.
        var xclip = Process.Start(new ProcessStartInfo("xclip", "-o -selection clipboard -t TARGETS")
            { UseShellExecute = false, RedirectStandardOutput = true });
        var targets = xclip.StandardOutput.ReadToEndAsync();
        Assert.True(TestKit.Pump(() => xclip.HasExited));
        Assert.Contains("PIXMAP", targets.Result);
        TestKit.Click(app, "Avsluta");
    });

    [Fact]
    public void MenuUpdateCheckWithUnreachableFeedSaysTheCheckFailed() => TestKit.Ui(() =>
    {
        TestKit.Settings(new AppSettings { ApiKey = "nyckel" });
        var app = new TrayContext();
        TestKit.Click(app, "🔄 Sök efter uppdateringar");
        // The feed's host is out of reach here: that is a failure, not "Du har den senaste versionen".
        Assert.NotNull(TestKit.Balloon("Kunde inte söka efter uppdateringar"));
        TestKit.Click(app, "Avsluta");
    });
}
