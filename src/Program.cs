/*
 * Exits at once if another instance already owns the named mutex; otherwise it runs the tray
 * context until that ends.
 */
namespace IPSnap;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using var mutex = new Mutex(true, @"IPSnap_SingleInstance_Mutex", out var first);
        if (!first) return;

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
    }
}
