using System.Diagnostics;

namespace BylinaLauncher.Tests;

/// <summary>
/// Jobs 8, 11, 13 and 14: drives the built launcher as its users do, with mono under the X server
/// named by DISPLAY; tests/run starts Xvfb and the update-server stand-in and puts the user32
/// stand-in on LD_LIBRARY_PATH.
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

    [Fact]
    public void DpiStressTestPasses()
    {
        Assert.Contains("[stress-test] PASS: 0 errors", RunLauncher("--stress-test-dpi"));
    }

    [Fact]
    public void PreviewScreenshotIsSavedAtTheDesignSizeAndScaledAfterADpiSwitch()
    {
        var shot = Path.Combine(_dir, "shot.png");
        Assert.Contains("(720x524, CurrentDpi=96,", RunLauncher("--preview-screenshot", shot));
        using (var bmp = new Bitmap(shot))
        {
            Assert.Equal(new Size(720, 524), bmp.Size);
            // The sample state fills the bar (x 28..692, y 398..434 at 96 DPI) to 42 %: gold up to
            // about x 307, dark track after it; the disabled primary button below is muted.
            Assert.True(IsGold(bmp.GetPixel(120, 416)) && IsGold(bmp.GetPixel(295, 416)));
            Assert.False(IsGold(bmp.GetPixel(330, 416)) || IsGold(bmp.GetPixel(600, 416)));
            Assert.False(IsGold(bmp.GetPixel(60, 460)));
            Assert.True(IsGold(bmp.GetPixel(11, 262)), "inner gold frame");
        }

        var scaled = Path.Combine(_dir, "scaled.png");
        Assert.Contains("(1080x786, CurrentDpi=144,", RunLauncher("--preview-screenshot", scaled, "--simulate-dpi", "144"));
        using (var bmp = new Bitmap(scaled))
        {
            Assert.Equal(new Size(1080, 786), bmp.Size);
            Assert.True(IsGold(bmp.GetPixel(440, 624)));
            Assert.False(IsGold(bmp.GetPixel(500, 624)));
        }
    }

    private static bool IsGold(Color c) => c.R > 200 && c.G > 140 && c.B < 150;

    [Fact]
    public void AutolaunchInstallsTheReleaseAndStartsTheGame()
    {
        var url = Environment.GetEnvironmentVariable("BYLINA_STANDIN_URL") ?? throw new InvalidOperationException("run through tests/run");
        var install = Path.Combine(_dir, "game");

        RunLauncher("--autolaunch", "--manifest-url", url, "--install-dir", install);

        var record = Path.Combine(install, "launched-by.txt");
        for (var i = 0; i < 150 && !File.Exists(record); i++)
            Thread.Sleep(200);
        Thread.Sleep(200);
        Assert.Equal([install, "--launched-by-launcher", "--launcher-path", LauncherExe], File.ReadAllLines(record));
        Assert.True(File.Exists(Path.Combine(install, ".installed.json")));
    }
}
