using System.Diagnostics;

namespace BylinaLauncher.Tests;

/// <summary>
/// Drives the built launcher as its users do: mono under the X server named by DISPLAY (tests/run
/// starts Xvfb and the stand-ins).
/// </summary>
public sealed class LauncherProcessTests : IDisposable
{
    private static readonly string LauncherExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BylinaLauncher.exe");
    private readonly string _dir = TestDirs.Create();

    public void Dispose() => Directory.Delete(_dir, true);

    private static string RunLauncher(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + LauncherExe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        psi.EnvironmentVariables.Remove("BYLINA_MANIFEST_URL");
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(90_000))
        {
            process.Kill();
            throw new TimeoutException("launcher did not exit: " + string.Join(" ", args));
        }
        return output.Result;
    }

    [Fact]
    public void CleanupOldRemovesTheOldExeThenRunsAsUsual()
    {
        var old = LauncherExe + ".old";
        File.WriteAllText(old, "previous launcher");
        var shot = Path.Combine(_dir, "shot.png");

        var output = RunLauncher("--cleanup-old", "--preview-screenshot", shot);

        Assert.False(File.Exists(old));
        Assert.Contains("[preview] saved " + shot + " (720x524", output);
    }
}
