using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPSnap.Tests;

/// <summary>
/// Runs the tests on one UI thread, keeps the settings file in a folder of the test run's own,
/// and reaches into the program's forms the way a user's clicks and drags would.
/// </summary>
internal static class TestKit
{
    private static readonly BlockingCollection<Action> Work = new();
    private static readonly List<IDisposable> Hooks = new();

    static TestKit()
    {
        // Mono puts ApplicationData under XDG_CONFIG_HOME; set before AppSettings is first touched.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ipsnap-tests-" + Process.GetCurrentProcess().Id));
        // One UI thread for the whole run: Mono's Windows Forms marshals async continuations to the
        // first thread that used it.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Writes the settings file that the program reads at start (null: no file).</summary>
    public static void Settings(AppSettings? settings)
    {
        if (File.Exists(AppSettings.FilePath)) File.Delete(AppSettings.FilePath);
        settings?.Save();
    }

    /// <summary>Runs body on the UI thread; hooks it left unused go with it.</summary>
    public static void Ui(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ex; }
            finally
            {
                Hooks.ForEach(h => h.Dispose());
                Hooks.Clear();
                done.Set();
            }
        });
        done.Wait();
        if (error != null) throw new AggregateException(error);
    }

    /// <summary>Pumps the UI thread's messages until done() or the time runs out.</summary>
    public static bool Pump(Func<bool> done, int ms = 30000)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>Acts on the next shown form of type T, also from inside a modal loop.</summary>
    public static void WhenShown<T>(Action<T> act) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        Hooks.Add(timer);
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            if (form == null) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>The text of the shown balloon with that title, once one shows.</summary>
    public static string? Balloon(string title, int ms = 30000)
    {
        string? text = null;
        Pump(() => (text = Application.OpenForms.Cast<Form>()
            .Where(f => f.GetType().Name == "BalloonWindow" && Get<string>(f, "title") == title)
            .Select(f => f.Text).FirstOrDefault()) != null, ms);
        return text;
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

    public static NotifyIcon Tray(TrayContext app) => Get<NotifyIcon>(app, "_tray");

    public static void Click(TrayContext app, string menuText) =>
        Tray(app).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == menuText).PerformClick();

    public static void Click(Control form, string buttonText) =>
        All(form).OfType<Button>().Single(b => b.Text == buttonText).PerformClick();

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Mouse input as the control's own handlers take it.</summary>
    public static void Mouse(Control control, string handler, MouseButtons button, int x, int y) =>
        typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(control, new object[] { new MouseEventArgs(button, 1, x, y, 0) });

    public static void Drag(Control control, Point from, Point to)
    {
        Mouse(control, "OnMouseDown", MouseButtons.Left, from.X, from.Y);
        Mouse(control, "OnMouseMove", MouseButtons.Left, (from.X + to.X) / 2, (from.Y + to.Y) / 2);
        Mouse(control, "OnMouseMove", MouseButtons.Left, to.X, to.Y);
        Mouse(control, "OnMouseUp", MouseButtons.Left, to.X, to.Y);
    }

    public static void Key(Control control, Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(control, new object[] { new KeyEventArgs(keys) });

    /// <summary>A lime square at a known place on the screen, for checking where a cut comes from.</summary>
    public static Form Marker()
    {
        var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false,
            Bounds = new Rectangle(150, 120, 80, 60), BackColor = Color.Lime
        };
        form.Show();
        Pump(() =>
        {
            using var pixel = ScreenshotService.CaptureRect(new Rectangle(160, 130, 1, 1));
            return pixel.GetPixel(0, 0).ToArgb() == Color.Lime.ToArgb();
        });
        return form;
    }

    /// <summary>Waits for the link on the clipboard and fetches what it points at.</summary>
    public static byte[] FetchLink()
    {
        Assert.True(Pump(() => Clipboard.GetText().StartsWith("http://127.0.0.1")), "no link on the clipboard");
        var link = Clipboard.GetText();
        return Task.Run(() => UploadServer.Http.GetByteArrayAsync(link)).Result;
    }

    public static bool SamePixels(Bitmap a, Bitmap b, Rectangle inA)
    {
        for (var y = 0; y < inA.Height; y += 3)
            for (var x = 0; x < inA.Width; x += 3)
                if (a.GetPixel(inA.X + x, inA.Y + y).ToArgb() != b.GetPixel(x, y).ToArgb()) return false;
        return true;
    }
}

/// <summary>The upload server from stubs/, on a free loopback port, with the key "ratt-nyckel".</summary>
public sealed class UploadServer : IDisposable
{
    public const string Key = "ratt-nyckel";
    public static readonly HttpClient Http = new();
    private readonly Process _process;
    public string Url { get; }

    public UploadServer()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dll = typeof(UploadServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "UploadServer").Value;
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} {Key}") { UseShellExecute = false });
        Url = $"http://127.0.0.1:{port}/upload";
        TestKit.Pump(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        });
    }

    public void Dispose() { _process.Kill(); _process.Dispose(); }
}
