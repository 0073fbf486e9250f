namespace IPSnap;

/// <summary>
/// Det som Windows Forms-generatorn skriver på nyare .NET; för net48 skrivs den här.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
