namespace BylinaLauncher.Tests;

/// <summary>Jobs 2-6 and 9: the game update as MainForm drives it, against a release served in-process.</summary>
public sealed class UpdateEngineTests : IDisposable
{
    private readonly string _root = TestDirs.Create();
    private readonly string _install;
    private readonly ReleaseServer _server = new();
    private readonly UpdateEngine _engine;

    private static readonly byte[] GameV1 = ReleaseServer.Bytes(3000, 1);
    private static readonly byte[] Notes = ReleaseServer.Bytes(500, 2);
    private static readonly byte[] Dropped = ReleaseServer.Bytes(700, 3);

    public UpdateEngineTests()
    {
        _install = Path.Combine(_root, "game");
        _engine = new UpdateEngine(4, _server);
    }

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_root, true);
    }

    private string Installed(string rel) => Path.Combine(_install, rel);

    /// <summary>Fetches the manifest and updates, as RunUpdateFlowAsync does.</summary>
    private async Task<UpdateSummary> UpdateAsync(Action<string>? injectSwapFault = null)
    {
        var manifest = await _engine.FetchManifestAsync(ReleaseServer.ManifestUrl, CancellationToken.None);
        return await _engine.UpdateGameAsync(manifest, ReleaseServer.ManifestUrl, _install, null, CancellationToken.None, injectSwapFault);
    }

    private void PublishV1() => _server.Publish("1.0.0", ("Game.exe", GameV1), ("data/notes.txt", Notes), ("data/dropped.txt", Dropped));

    [Fact]
    public async Task FreshInstallLandsEveryFileAndRecordsTheState()
    {
        PublishV1();

        var summary = await UpdateAsync();

        Assert.Equal(("", "1.0.0", 3, 3), (summary.PreviousVersion, summary.InstalledVersion, summary.TotalFiles, summary.DownloadedFiles));
        Assert.Equal(GameV1, File.ReadAllBytes(Installed("Game.exe")));
        Assert.Equal(Dropped, File.ReadAllBytes(Installed("data/dropped.txt")));
        var state = File.ReadAllText(Installed(".installed.json"));
        Assert.Contains("\"1.0.0\"", state);
        Assert.Contains("data/notes.txt", state);
        Assert.False(Directory.Exists(_install + ".staging"));
    }

    [Fact]
    public async Task SecondRunOnTheSameReleaseDownloadsNothing()
    {
        PublishV1();
        await UpdateAsync();
        while (_server.Requests.TryDequeue(out _)) { }

        var summary = await UpdateAsync();

        Assert.Equal((0, 3), (summary.DownloadedFiles, summary.SkippedFiles));
        Assert.Equal(["/releases/latest.json"], _server.Requests);
    }

    [Fact]
    public async Task NextReleaseRemovesTheFileItDrops()
    {
        PublishV1();
        await UpdateAsync();
        _server.Publish("1.1.0", ("Game.exe", GameV1), ("data/notes.txt", Notes));

        var summary = await UpdateAsync();

        Assert.Equal(("1.0.0", 1, 0), (summary.PreviousVersion, summary.DeletedFiles, summary.DownloadedFiles));
        Assert.False(File.Exists(Installed("data/dropped.txt")));
        Assert.Contains("\"1.1.0\"", File.ReadAllText(Installed(".installed.json")));
    }

    [Fact]
    public async Task FailedSwapRestoresTheOldFilesAndNamesThePreviousVersion()
    {
        PublishV1();
        await UpdateAsync();
        var gameV2 = ReleaseServer.Bytes(3000, 4);
        _server.Publish("1.1.0", ("Game.exe", gameV2), ("data/notes.txt", ReleaseServer.Bytes(600, 5)), ("data/new.txt", Notes));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateAsync(rel => { if (rel == "data/notes.txt") throw new IOException("disk full"); }));

        Assert.Contains("1.0.0", error.Message);
        Assert.Equal(GameV1, File.ReadAllBytes(Installed("Game.exe")));
        Assert.Equal(Notes, File.ReadAllBytes(Installed("data/notes.txt")));
        Assert.Equal(Dropped, File.ReadAllBytes(Installed("data/dropped.txt")));
        Assert.False(File.Exists(Installed("data/new.txt")));
        Assert.Contains("\"1.0.0\"", File.ReadAllText(Installed(".installed.json")));

        // A file that can't be moved back stays in the backup folder.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateAsync(rel =>
        {
            Directory.CreateDirectory(Installed("data/dropped.txt/in-the-way"));
            throw new IOException("disk full");
        }));
        Assert.Contains("1.0.0 не завершён", error.Message);
        Assert.Equal(Dropped, File.ReadAllBytes(Path.Combine(_install + ".backup", "data/dropped.txt")));
    }

    [Fact]
    public async Task ChunkedFileFetchesOnlyTheChangedBlockByRange()
    {
        var v1 = ReleaseServer.Bytes(10 * ReleaseServer.Block + 1000, 6);
        ReleaseServer.AddChunks(_server.Publish("1.0.0", ("world.pak", v1)).Windows!.Files[0], v1);
        await UpdateAsync();
        var v2 = (byte[])v1.Clone();
        Array.Copy(ReleaseServer.Bytes(ReleaseServer.Block, 7), 0, v2, 4 * ReleaseServer.Block, ReleaseServer.Block);
        ReleaseServer.AddChunks(_server.Publish("1.1.0", ("world.pak", v2)).Windows!.Files[0], v2);
        while (_server.Requests.TryDequeue(out _)) { }

        var summary = await UpdateAsync();

        Assert.Equal(["/releases/latest.json", $"/files/world.pak bytes={4 * ReleaseServer.Block}-{5 * ReleaseServer.Block - 1}"], _server.Requests);
        Assert.Equal(ReleaseServer.Block, summary.DownloadedBytes);
        Assert.Equal(v2, File.ReadAllBytes(Installed("world.pak")));
    }

    [Fact]
    public async Task PartialDownloadInStagingIsResumedFromItsLength()
    {
        var manifest = _server.Publish("1.0.0", ("Game.exe", GameV1));
        var part = Path.Combine(_install + ".staging", "1.0.0", "Game.exe.part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        File.WriteAllBytes(part, GameV1.Take(1200).ToArray());

        await _engine.UpdateGameAsync(manifest, ReleaseServer.ManifestUrl, _install, null, CancellationToken.None);

        Assert.Equal(["/files/Game.exe bytes=1200-"], _server.Requests);
        Assert.Equal(GameV1, File.ReadAllBytes(Installed("Game.exe")));
    }

    [Fact]
    public async Task PathThatEscapesTheInstallFolderIsRefused()
    {
        var manifest = _server.Publish("1.0.0", ("../evil.dll", Notes));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _engine.UpdateGameAsync(manifest, ReleaseServer.ManifestUrl, _install, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(_root, "evil.dll")));

        var sibling = Path.Combine(_root, "game-mods", "evil.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(sibling)!);
        File.WriteAllBytes(sibling, Notes);
        manifest = _server.Publish("1.0.0", ("../game-mods/evil.dll", Notes));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _engine.UpdateGameAsync(manifest, ReleaseServer.ManifestUrl, _install, null, CancellationToken.None));
    }

    [Fact]
    public async Task BlankVersionAndEmptyFileListAreRejected()
    {
        _server.Publish(" ");
        await Assert.ThrowsAsync<InvalidDataException>(() => _engine.FetchManifestAsync(ReleaseServer.ManifestUrl, CancellationToken.None));

        var empty = _server.Publish("1.0.0");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _engine.UpdateGameAsync(empty, ReleaseServer.ManifestUrl, _install, null, CancellationToken.None));
    }

    [Fact]
    public async Task ChecksumMismatchIsFatalButNetworkErrorsAreRetried()
    {
        Assert.False(UpdateEngine.IsTransientDownloadError(new InvalidDataException("checksum")));
        Assert.True(UpdateEngine.IsTransientDownloadError(new HttpRequestException("reset", new InvalidDataException())));
        Assert.True(UpdateEngine.IsTransientDownloadError(new IOException("truncated")));

        var manifest = _server.Publish("1.0.0", ("Game.exe", GameV1));
        manifest.Windows!.Files[0].Sha256 = ReleaseServer.Sha256(Notes);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _engine.UpdateGameAsync(manifest, ReleaseServer.ManifestUrl, _install, null, CancellationToken.None));
        Assert.Single(_server.Requests);
        Assert.False(File.Exists(Installed("Game.exe")));
    }

    /// <summary>A running launcher exe holding Notes, and a release offering Dropped as the new launcher under the given checksum.</summary>
    private (string Exe, ReleaseManifest Manifest) OfferLauncher(string sha256)
    {
        var exe = Path.Combine(_root, "BylinaLauncher.exe");
        File.WriteAllBytes(exe, Notes);
        var manifest = _server.Publish("1.0.0", ("Game.exe", GameV1));
        _server.Files["/launcher/BylinaLauncher.exe"] = Dropped;
        manifest.Launcher = new LauncherRelease { Url = "launcher/BylinaLauncher.exe", Sha256 = sha256, Size = Dropped.Length, Version = "1.3.0" };
        return (exe, manifest);
    }

    [Fact]
    public async Task SelfUpdateSwapsInTheNewExeAndKeepsTheOld()
    {
        var (exe, manifest) = OfferLauncher(ReleaseServer.Sha256(Dropped));

        Assert.True(await _engine.TrySelfUpdateAsync(manifest, ReleaseServer.ManifestUrl, exe, null, CancellationToken.None));
        Assert.Equal(Dropped, File.ReadAllBytes(exe));
        Assert.Equal(Notes, File.ReadAllBytes(exe + ".old"));

        Assert.False(await _engine.TrySelfUpdateAsync(manifest, ReleaseServer.ManifestUrl, exe, null, CancellationToken.None));
    }

    [Fact]
    public async Task SelfUpdateChecksumMismatchArmsTheCooldown()
    {
        var (exe, manifest) = OfferLauncher(ReleaseServer.Sha256(GameV1));

        await Assert.ThrowsAsync<InvalidDataException>(() => _engine.TrySelfUpdateAsync(manifest, ReleaseServer.ManifestUrl, exe, null, CancellationToken.None));
        Assert.True(File.Exists(exe + ".selfupdate-failed"));
        var retry = await Assert.ThrowsAsync<InvalidDataException>(() => _engine.TrySelfUpdateAsync(manifest, ReleaseServer.ManifestUrl, exe, null, CancellationToken.None));
        Assert.Contains("недавно не удалось", retry.Message);
        Assert.Equal(Notes, File.ReadAllBytes(exe));
        Assert.Single(_server.Requests);
    }
}
