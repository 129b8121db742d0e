using System.Windows.Forms;

namespace RockBandLauncher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The game folder is the first argument when one is given, else the launcher's own folder.
        var gameDir = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
        Application.Run(new MainForm(gameDir));
    }
}
