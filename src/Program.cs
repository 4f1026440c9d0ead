/*
 * Entry point: removes the .old launcher left by a self-update when asked to, loads the layered
 * settings from the exe folder and opens the launcher window in the mode the flags choose.
 */
using System.Reflection;

namespace BylinaLauncher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        var exePath = Path.GetFullPath(Assembly.GetEntryAssembly()!.Location);
        // MainForm restarts the new exe with --cleanup-old after moving the old one aside.
        if (args.Contains("--cleanup-old"))
            UpdateEngine.TryDeleteFile(exePath + ".old");

        var config = LauncherConfig.Load(args, Path.GetDirectoryName(exePath)!);
        int? simulateDpi = int.TryParse(ValueAfter(args, "--simulate-dpi"), out var dpi) ? dpi : null;
        Application.Run(new MainForm(config, exePath, args.Contains("--autolaunch"),
            ValueAfter(args, "--preview-screenshot"), simulateDpi, args.Contains("--stress-test-dpi")));
    }

    private static string? ValueAfter(string[] args, string flag)
    {
        var i = Array.LastIndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
