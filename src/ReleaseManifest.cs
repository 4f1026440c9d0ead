/*
 * The release manifest the launcher downloads and the state file it writes back after an update.
 * UpdateEngine binds the manifest's camelCase keys to these properties case-insensitively.
 */
namespace BylinaLauncher;

/// <summary>
/// One release: its versions, patch notes, an optional launcher replacement and the Windows client.
/// </summary>
public sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    public string SimVersion { get; set; } = "";
    public List<string> PatchNotes { get; set; } = [];
    public LauncherRelease? Launcher { get; set; }
    public WindowsRelease? Windows { get; set; }
}

/// <summary>
/// The launcher executable that TrySelfUpdateAsync swaps in when its checksum differs.
/// </summary>
public sealed class LauncherRelease
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Version { get; set; } = "";
}

/// <summary>
/// The game client: the exe to start, where its files are served and the files themselves.
/// </summary>
public sealed class WindowsRelease
{
    public string? Exe { get; set; }
    public string BaseUrl { get; set; } = "";
    public List<ReleaseFile> Files { get; set; } = [];
}

/// <summary>
/// A file relative to the install folder; Chunking and Chunks are present for block-delta files.
/// </summary>
public sealed class ReleaseFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public ChunkingSpec? Chunking { get; set; }
    public List<ReleaseChunk>? Chunks { get; set; }
}

/// <summary>
/// How the file was cut into chunks, so the old local copy can be cut the same way.
/// </summary>
public sealed class ChunkingSpec
{
    public string Algo { get; set; } = "";
    public int MinSize { get; set; }
    public int MaxSize { get; set; }
    public int Mask { get; set; }
}

/// <summary>
/// One chunk of a file, in file order.
/// </summary>
public sealed class ReleaseChunk
{
    public int Length { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// What .installed.json records after a successful update.
/// </summary>
public sealed class InstalledState
{
    public string Version { get; set; } = "";
    public string SimVersion { get; set; } = "";
    public List<string>? Files { get; set; }
}
