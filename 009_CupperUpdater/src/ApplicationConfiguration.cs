/*
 * Sets process-wide WinForms visual styles, GDI+ text rendering off and system-aware DPI scaling.
 */
namespace CupperUpdater;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
