/*
 * Turns on Windows Forms visual styles, GDI+ text rendering by default and per-monitor DPI
 * awareness; these settings must be applied before any window is created.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
