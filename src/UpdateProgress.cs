namespace BylinaLauncher;

/// <summary>
/// Presentation model for the updater: one snapshot of where the update is. The
/// worker raises it; the UI renders it. A record rather than loose values so the two threads
/// pass around a single coherent object instead of several that could be torn apart.
/// </summary>
public sealed record UpdateProgress(
    // Which phase is current: the user sees this as a status line.
    string Stage,
    // Free-form specifics for the current phase: a filename, how far along it is.
    string Detail,
    // 0..1.
    double Fraction,
    // Bytes confirmed on disk so far, and the expected total, so the UI can show
    // "1.2 / 40.0 GiB" rather than just a percentage.
    long DownloadedBytes,
    long TotalBytes,
    // Download speed, bytes/s.
    double BytesPerSecond);
