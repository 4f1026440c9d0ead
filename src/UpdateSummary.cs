namespace BylinaLauncher;

/// <summary>
/// What the user sees once the update is over.
/// </summary>
public sealed record UpdateSummary(
    // The version before this run.
    string PreviousVersion,
    // The installed version after this run.
    string InstalledVersion,
    // The version of the game build itself, distinct from InstalledVersion.
    string SimVersion,
    // How much work there was. TotalFiles counts what the manifest lists.
    int TotalFiles,
    int DownloadedFiles,
    int SkippedFiles,
    int DeletedFiles,
    long DownloadedBytes,
    // True when this run replaced the launcher executable itself.
    bool SelfUpdated,
    // True when the apply step failed partway and the pre-apply snapshot was restored.
    bool RolledBack,
    // Non-null when something stopped the update.
    string? Error);
