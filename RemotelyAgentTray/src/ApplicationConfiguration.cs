/*
 * Prepares WinForms styling, text rendering and DPI mode; it must run before any window is
 * created.
 */
using Remotely.Agent.Tray;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
