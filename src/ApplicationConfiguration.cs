namespace LiveAgent;

/// <summary>
/// The start-up configuration that .NET 6+ generates for Windows Forms; net48 has no
/// generator, so Program.Main's call lands here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
