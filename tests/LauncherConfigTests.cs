using BylinaLauncher;

namespace BylinaLauncher.Tests;

/// <summary>Job 1: the settings layers. The environment variable is process-wide, so these run in one class.</summary>
public sealed class LauncherConfigTests : IDisposable
{
    private readonly string _exeDir = TestDirs.Create();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BYLINA_MANIFEST_URL", null);
        Directory.Delete(_exeDir, true);
    }

    private void WriteConfig(string json) => File.WriteAllText(Path.Combine(_exeDir, "launcher.config.json"), json);

    [Fact]
    public void FileThenEnvironmentThenFlagsWin_LastFlagCounts_TrailingFlagSkipped()
    {
        WriteConfig("""{ "manifestUrl": "http://file/latest.json", "installDir": "from-file", "maxConcurrency": 20 }""");
        var fromFile = LauncherConfig.Load([], _exeDir);
        Assert.Equal("http://file/latest.json", fromFile.ManifestUrl);
        Assert.Equal(Path.GetFullPath("from-file"), fromFile.InstallDir);
        Assert.Equal(8, fromFile.MaxConcurrency);

        Environment.SetEnvironmentVariable("BYLINA_MANIFEST_URL", " http://env/latest.json ");
        Assert.Equal("http://env/latest.json", LauncherConfig.Load([], _exeDir).ManifestUrl);

        var fromFlags = LauncherConfig.Load(
            ["--manifest-url", "http://a/m.json", "--install-dir", "a", "--manifest-url", " http://b/m.json ", "--install-dir", "b", "--install-dir"],
            _exeDir);
        Assert.Equal("http://b/m.json", fromFlags.ManifestUrl);
        Assert.Equal(Path.GetFullPath("b"), fromFlags.InstallDir);
    }

    [Fact]
    public void BlankUrlFallsBackToDefault_ConcurrencyRaisedToOne_DefaultInstallDirBesideExe()
    {
        WriteConfig("""{ "manifestUrl": "  ", "maxConcurrency": 0 }""");
        var cfg = LauncherConfig.Load(["--manifest-url", " "], _exeDir);
        Assert.Equal(LauncherConfig.DefaultManifestUrl, cfg.ManifestUrl);
        Assert.Equal(1, cfg.MaxConcurrency);
        Assert.Equal(Path.Combine(_exeDir, "game"), cfg.InstallDir);
    }

    [Fact]
    public void UnreadableFileLeavesDefaults()
    {
        WriteConfig("{ not json");
        var cfg = LauncherConfig.Load([], _exeDir);
        Assert.Equal(LauncherConfig.DefaultManifestUrl, cfg.ManifestUrl);
        Assert.Equal(4, cfg.MaxConcurrency);
    }
}
