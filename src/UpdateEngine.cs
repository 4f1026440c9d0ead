/*
 * Keeps a game install and the launcher's own executable in step with a JSON release manifest
 * fetched over HTTP. TrySelfUpdateAsync downloads a replacement executable beside the running one,
 * verifies it, swaps it in through a .old rename, and writes a timed failure marker so that a bad
 * checksum cannot trigger endless retries. UpdateGameAsync hashes local files to find what
 * changed, can rebuild large files from reusable local chunks plus HTTP range requests, and
 * downloads the rest with resume into a per-version staging folder. It then moves the old files
 * into a backup folder and the staged files into place, and it restores from the backup if any
 * step of that swap throws. Every network call goes through the one HttpClient owned by the
 * instance, so Dispose must run only after all pending calls finish.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace BylinaLauncher;

/// <summary>
/// Instances own a single HttpClient that every network method uses. The static members (hashing,
/// failure markers, path and size formatting) need no instance.
/// </summary>
public sealed class UpdateEngine : IDisposable
{
    /// <summary>
    /// Case-insensitive binding lets manifest keys in any casing fill the records. Indentation only
    /// affects the .installed.json file that is written back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Shared by all parallel downloads. HttpClient supports concurrent SendAsync calls on one
    /// instance.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Caps how many files UpdateGameAsync downloads at once. The hash-verification pass does not
    /// use it.
    /// </summary>
    private readonly int _maxConcurrency;

    public UpdateEngine(int maxConcurrency = 4, HttpMessageHandler? handler = null)
    {
        // Out-of-range requests are pulled into 1..8, so 0 becomes 1 and 20 becomes 8. The
        // connection limit below is set two above this cap.
        _maxConcurrency = Math.Clamp(maxConcurrency, 1, 8);
        // An injected handler is used unchanged, so none of these pool or decompression settings
        // apply to it. The HttpClient created below disposes it together with itself.
        var httpHandler = handler ?? new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            MaxConnectionsPerServer = _maxConcurrency + 2
        };

        _http = new HttpClient(httpHandler)
        {
            Timeout = TimeSpan.FromMinutes(15)
        };
        // Every request, including range requests, carries this fixed User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BylinaLauncher/1.0");
    }

    /// <summary>
    /// Disposes the client and, through it, the handler. No method may be called afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The no-cache directive asks intermediate caches to revalidate, so a stale manifest is not
    /// served. A non-2xx status throws HttpRequestException. A null body or a blank Version throws
    /// InvalidDataException, so callers can rely on Version being set.
    /// </summary>
    public async Task<ReleaseManifest> FetchManifestAsync(string manifestUrl, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        var m = await JsonSerializer.DeserializeAsync<ReleaseManifest>(stream, JsonOpts, ct);
        if (m == null || string.IsNullOrWhiteSpace(m.Version))
            throw new InvalidDataException("Манифест релиза пуст или повреждён.");
        return m;
    }

    public static Uri ResolveRelativeUrl(string manifestUrl, string relativeOrAbsolute)
    {
        if (Uri.TryCreate(relativeOrAbsolute, UriKind.Absolute, out var abs)) return abs;
        var baseUri = new Uri(manifestUrl);
        var root = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        return new Uri(root, relativeOrAbsolute.TrimStart('/'));
    }

    /// <summary>
    /// Returns 64 lower-case hex characters. The share flags let it read a file that another handle
    /// has open for writing or deleting. Every caller compares the result case-insensitively.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 256 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Обновляет сам EXE лаунчера (Windows), если в манифесте есть корневой блок launcher.
    /// </summary>
    public async Task<bool> TrySelfUpdateAsync(ReleaseManifest manifest, string manifestUrl, string currentExePath,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // A false result means nothing was replaced. That happens when the manifest has no
        // launcher URL or checksum, or when the given path is not an existing .exe file.
        if (manifest.Launcher is null || string.IsNullOrWhiteSpace(manifest.Launcher.Url))
            return false;
        if (string.IsNullOrWhiteSpace(manifest.Launcher.Sha256))
            return false;
        if (!File.Exists(currentExePath) ||
            !currentExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false;

        // A checksum that is not 64 characters long after trimming is treated as a broken manifest
        // and thrown, not skipped. The later [..12] slices rely on this length.
        var expectedSha = NormalizeSha256(manifest.Launcher.Sha256);
        if (expectedSha.Length != 64)
            throw new InvalidDataException("В манифесте указан некорректный SHA-256 лаунчера.");

        var expectedSize = manifest.Launcher.Size;
        // The marker sits beside the executable and holds the expected checksum plus a Unix
        // timestamp, written by WriteSelfUpdateFailureMarker.
        var failMarkerPath = currentExePath + ".selfupdate-failed";

        // This check runs before the circuit breaker, so an already-current launcher returns false
        // and clears any stale marker without ever reporting a cooldown.
        if (string.Equals(await ComputeSha256Async(currentExePath, ct), expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteFile(failMarkerPath);
            return false;
        }

        // While a marker for this same checksum is younger than the cooldown, the method throws
        // instead of downloading again. The minutes shown round up: retryAfterSec 61 gives
        // (61+59)/60 = 2, and 1 gives 1. Math.Max keeps the value at least 1.
        if (ShouldTripSelfUpdateCircuitBreaker(failMarkerPath, expectedSha, out var retryAfterSec))
        {
            LauncherLog.Info($"Skipping self-update retry for sha256={expectedSha[..12]}… (failure marker, retry in {retryAfterSec}s)");
            throw new InvalidDataException(
                "Обновление лаунчера недавно не удалось из‑за несовпадения контрольной суммы на сервере. " +
                $"Подождите ещё около {Math.Max(1, (retryAfterSec + 59) / 60)} мин. и нажмите «Повторить», " +
                "либо скачайте установщик заново с сайта.");
        }

        var versionLabel = string.IsNullOrWhiteSpace(manifest.Launcher.Version) ? "" : " " + manifest.Launcher.Version.Trim();
        // A missing or negative Size becomes 0. That switches the progress text to a byte count
        // without a total and keeps the fraction at the 0.05 start.
        var totalBytes = Math.Max(0L, expectedSize);
        var sw = Stopwatch.StartNew();
        var downloaded = 0L;
        // Progress fractions for this method: 0.05 at start, 0.05 to 0.85 while downloading, 0.9
        // while installing, and 1.0 when done.
        progress?.Report(new UpdateProgress(
            "Обновление лаунчера" + versionLabel,
            totalBytes > 0 ? "0 Б / " + FormatBytes(totalBytes) : "Подключение…",
            0.05, 0, totalBytes, 0));

        var downloadUri = ResolveRelativeUrl(manifestUrl, manifest.Launcher.Url);
        // Both side files live in the executable's folder, so the swap below is a pair of renames
        // within one directory.
        var newPath = currentExePath + ".new";
        var oldPath = currentExePath + ".old";

        try
        {
            // No delta callback is passed. Only the absolute position is tracked, so bytes resumed
            // from an earlier .part file show as already done.
            await DownloadFileWithResumeAndVerifyAsync(
                downloadUri,
                newPath,
                expectedSize,
                expectedSha,
                null,
                ct,
                onBytesAbsolute: absoluteDownloaded =>
                {
                    // Example: 30 MB of a 60 MB launcher gives p = 0.5 and a fraction of 0.05 +
                    // 0.8 × 0.5 = 0.45. Speed stays 0 for the first 0.1 s so the division never
                    // uses a near-zero elapsed time.
                    downloaded = Math.Max(0L, absoluteDownloaded);
                    var p = totalBytes > 0 ? Math.Clamp((double)downloaded / totalBytes, 0, 1) : 0;
                    var speed = sw.Elapsed.TotalSeconds > 0.1 ? downloaded / sw.Elapsed.TotalSeconds : 0;
                    var line = totalBytes > 0
                        ? $"{FormatBytes(downloaded)} / {FormatBytes(totalBytes)} · {FormatBytes((long)speed)}/с"
                        : FormatBytes(downloaded) + " · " + FormatBytes((long)speed) + "/с";
                    progress?.Report(new UpdateProgress(
                        "Обновление лаунчера" + versionLabel,
                        line,
                        0.05 + 0.8 * p,
                        downloaded,
                        totalBytes,
                        speed));
                });
        }
        catch (InvalidDataException ex)
        {
            // Only size or checksum failures (InvalidDataException) arm the cooldown marker.
            // Network errors propagate without it, so the user can retry at once.
            WriteSelfUpdateFailureMarker(failMarkerPath, expectedSha);
            LauncherLog.Error("TrySelfUpdateAsync checksum/manifest mismatch", ex);
            throw;
        }

        progress?.Report(new UpdateProgress(
            "Установка лаунчера" + versionLabel,
            "Проверка и замена BylinaLauncher.exe…",
            0.9,
            totalBytes,
            totalBytes,
            0));

        // The downloader moves .new into place only after its own checks pass, so a missing file
        // here means something removed it afterwards.
        if (!File.Exists(newPath))
            throw new InvalidDataException("Загруженный файл лаунчера отсутствует.");

        // End-to-end integrity re-check: trust the SHA-256 from the manifest,
        // not just the byte count, and refuse to swap if it doesn't match.
        var downloadedSha = await ComputeSha256Async(newPath, ct);
        if (!string.Equals(downloadedSha, expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            // The rejected file is removed so the next attempt cannot resume from or reuse it.
            TryDeleteFile(newPath);
            WriteSelfUpdateFailureMarker(failMarkerPath, expectedSha);
            throw new InvalidDataException(
                $"Контрольная сумма лаунчера не совпала после загрузки (ожидалось {expectedSha[..12]}…, получено {downloadedSha[..12]}…).");
        }

        // The size comparison runs only when the manifest gives a positive size. Otherwise the
        // checksum alone decides.
        if (expectedSize > 0)
        {
            var len = new FileInfo(newPath).Length;
            if (len != expectedSize)
            {
                TryDeleteFile(newPath);
                WriteSelfUpdateFailureMarker(failMarkerPath, expectedSha);
                throw new InvalidDataException($"Размер лаунчера не совпал после загрузки (ожидалось {expectedSize}, получено {len}).");
            }
        }

        // Any .old file left by a previous update is removed first. A failure here is ignored
        // because the overwriting move below replaces the file anyway.
        if (File.Exists(oldPath))
        {
            try { File.Delete(oldPath); } catch { /* ignore */ }
        }

        // Renaming moves the running executable aside and frees its name for the new file.
        File.Move(currentExePath, oldPath, overwrite: true);
        try
        {
            // If placing the new file fails, the original is moved back, but only when its name is
            // still free. The error then propagates without writing a marker.
            File.Move(newPath, currentExePath, overwrite: true);
        }
        catch
        {
            if (!File.Exists(currentExePath) && File.Exists(oldPath))
                File.Move(oldPath, currentExePath);
            throw;
        }

        // The file now at the executable path is hashed again. On a mismatch the .old copy is
        // moved back over it and the cooldown marker is armed.
        var appliedSha = await ComputeSha256Async(currentExePath, ct);
        if (!string.Equals(appliedSha, expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (File.Exists(oldPath))
                    File.Move(oldPath, currentExePath, overwrite: true);
            }
            catch (Exception rbEx)
            {
                LauncherLog.Error("TrySelfUpdateAsync rollback after bad apply", rbEx);
            }
            WriteSelfUpdateFailureMarker(failMarkerPath, expectedSha);
            throw new InvalidDataException(
                "Не удалось применить обновление лаунчера: контрольная сумма после замены не совпала (" +
                appliedSha[..12] + "…).");
        }

        // Success clears the marker. A true result tells the caller that a different executable is
        // now in place.
        TryDeleteFile(failMarkerPath);

        progress?.Report(new UpdateProgress(
            "Установка лаунчера" + versionLabel,
            "Готово · перезапуск…",
            1.0,
            totalBytes,
            totalBytes,
            0));
        return true;
    }

    /// <summary>After a SHA mismatch, do not rewrite <c>BylinaLauncher.exe</c> again until cooldown elapses (with the same <c>sha256</c>).</summary>
    public static readonly TimeSpan SelfUpdateFailureCooldown = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A null input becomes the empty string. The characters are not checked to be hex.
    /// </summary>
    public static string NormalizeSha256(string? sha) => (sha ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The marker's first line is the checksum and its second line is Unix seconds. If there is a
    /// single line or the timestamp cannot be parsed, the file's last-write time is used instead. A
    /// marker for a different checksum returns false and stays in place. An expired marker is
    /// deleted. Any read error returns false, so an unreadable marker never blocks an update.
    /// Example: a marker written 50 s ago with a 120 s cooldown gives retryAfterSec = ceil(70) = 70
    /// and returns true.
    /// </summary>
    public static bool ShouldTripSelfUpdateCircuitBreaker(string markerPath, string expectedSha, out int retryAfterSec)
    {
        retryAfterSec = 0;
        expectedSha = NormalizeSha256(expectedSha);
        if (string.IsNullOrEmpty(expectedSha) || !File.Exists(markerPath))
            return false;
        try
        {
            var raw = File.ReadAllText(markerPath).Trim();
            if (string.IsNullOrEmpty(raw))
                return false;
            string sha256;
            DateTimeOffset markerTime;
            // Works for both \n and \r\n endings. For "abc\r\n123" the split happens at \r, and
            // the Trim on the remainder removes the leftover \n before parsing "123".
            var nl = raw.IndexOfAny(new[] { '\r', '\n' });
            if (nl >= 0)
            {
                sha256 = raw[..nl].Trim();
                markerTime = File.GetLastWriteTimeUtc(markerPath);
                if (long.TryParse(raw[(nl + 1)..].Trim(), out var unix))
                    markerTime = DateTimeOffset.FromUnixTimeSeconds(unix);
            }
            else
            {
                sha256 = raw;
                markerTime = File.GetLastWriteTimeUtc(markerPath);
            }

            if (!string.Equals(NormalizeSha256(sha256), expectedSha, StringComparison.OrdinalIgnoreCase))
                return false;

            var age = DateTimeOffset.UtcNow - markerTime;
            if (age >= SelfUpdateFailureCooldown)
            {
                TryDeleteFile(markerPath);
                return false;
            }

            retryAfterSec = (int)Math.Ceiling((SelfUpdateFailureCooldown - age).TotalSeconds);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes "checksum\nUnixSeconds" in the same format ShouldTripSelfUpdateCircuitBreaker parses.
    /// All failures are swallowed so the original error, not a marker I/O error, reaches the
    /// caller.
    /// </summary>
    public static void WriteSelfUpdateFailureMarker(string markerPath, string expectedSha)
    {
        try
        {
            var d = Path.GetDirectoryName(markerPath) ?? "";
            if (!string.IsNullOrEmpty(d))
                Directory.CreateDirectory(d);
            var content = $"{NormalizeSha256(expectedSha)}\n{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            File.WriteAllText(markerPath, content);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Best-effort delete: missing files and locked or denied files are silently ignored.
    /// </summary>
    public static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Runs five phases in order: hash the installed files, plan block reuse for changed chunked
    /// files, download into staging, back up and swap, then write the state file. Progress
    /// fractions: 0.02 to 0.10 verifying, 0.09 analysing, 0.10 to 0.92 downloading, 0.94
    /// installing, 0.96 rolling back, 1 done. Any failure before the swap leaves the install folder
    /// untouched and keeps the staging folder for the next run. Failures during the swap are rolled
    /// back and rethrown as InvalidOperationException.
    /// </summary>
    public async Task<UpdateSummary> UpdateGameAsync(
        ReleaseManifest manifest,
        string manifestUrl,
        string installDir,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct,
        Action<string>? injectSwapFault = null)
    {
        // An empty file list is rejected, so an update can never remove every file.
        if (manifest.Windows is null || manifest.Windows.Files.Count == 0)
            throw new InvalidDataException("В манифесте нет списка файлов Windows-клиента.");

        Directory.CreateDirectory(installDir);
        // The state file records the version and the file list from the last successful update. If
        // it is missing or unreadable, the run is treated as a fresh install: prevVersion is empty
        // and no leftover files are scheduled for deletion.
        var installedPath = Path.Combine(installDir, ".installed.json");
        InstalledState? prevState = null;
        if (File.Exists(installedPath))
        {
            try
            {
                prevState = JsonSerializer.Deserialize<InstalledState>(await File.ReadAllTextAsync(installedPath, ct), JsonOpts);
            }
            catch
            {
                /* ignore */
            }
        }

        var prevVersion = prevState?.Version ?? "";

        // Hash verification pass (also determines missing/new files)
        progress?.Report(new UpdateProgress("Проверка файлов", $"Сверка {manifest.Windows.Files.Count} файлов…", 0.02, 0, 0, 0));
        // The bag and the Interlocked counters exist because the callback below runs on several
        // threads at once.
        var toDownload = new ConcurrentBag<ReleaseFile>();
        var skipped = 0;
        var checkedCount = 0;
        var totalFiles = manifest.Windows.Files.Count;

        // This pass only reads and hashes, so it runs at processor-count parallelism instead of
        // the download cap.
        await Parallel.ForEachAsync(
            manifest.Windows.Files,
            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct },
            async (file, token) =>
            {
                var path = SafeCombine(installDir, file.Path);
                var needDownload = true;
                // A file is kept only when it exists, its size matches, and its hash matches. The
                // cheap size test skips hashing files that obviously differ.
                if (File.Exists(path) && new FileInfo(path).Length == file.Size)
                {
                    var sha = await ComputeSha256Async(path, token);
                    needDownload = !string.Equals(sha, file.Sha256, StringComparison.OrdinalIgnoreCase);
                }

                if (needDownload)
                    toDownload.Add(file);
                else
                    Interlocked.Increment(ref skipped);

                var c = Interlocked.Increment(ref checkedCount);
                // Reports every tenth file and the last one. Example: with 250 files, c = 100
                // gives 0.02 + 0.08 × 100 / 250 = 0.052.
                if (c % 10 == 0 || c == totalFiles)
                    progress?.Report(new UpdateProgress("Проверка файлов", $"Проверено {c} из {totalFiles}",
                        0.02 + 0.08 * c / Math.Max(1, totalFiles), 0, 0, 0));
            });

        // Sorting by size, largest first, makes the biggest transfers claim the first semaphore
        // slots.
        var downloadList = toDownload.OrderByDescending(f => f.Size).ToList();
        // Paths are normalised and compared case-insensitively, so "Data\\A.pak" and "data/a.pak"
        // count as one entry.
        var newFileSet = new HashSet<string>(manifest.Windows.Files.Select(f => NormalizeRel(f.Path)), StringComparer.OrdinalIgnoreCase);

        // Files listed in the previous state, absent from the new manifest, and still on disk. A
        // path that escapes the install folder makes SafeCombine throw, which aborts the update
        // here.
        var toDelete = (prevState?.Files ?? [])
            .Select(NormalizeRel)
            .Where(p => !newFileSet.Contains(p))
            .Where(p => File.Exists(SafeCombine(installDir, p)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Returns early only when nothing needs downloading or deleting and the recorded version
        // already equals the manifest's. A new version with identical files still goes on to
        // rewrite the state file.
        if (downloadList.Count == 0 && toDelete.Count == 0 && prevVersion == manifest.Version)
        {
            progress?.Report(new UpdateProgress("Готово", "Установлена актуальная версия " + manifest.Version, 1, 0, 0, 0));
            return new UpdateSummary(prevVersion, manifest.Version, manifest.SimVersion, totalFiles, 0, skipped, 0, 0, false, false, null);
        }

        // Staging Setup
        var stagingRoot = installDir.TrimEnd('\\', '/') + ".staging";
        // Example: install folder C:\\Games\\G and version "1.2 beta" give staging at
        // C:\\Games\\G.staging\\1.2_beta and backup at C:\\Games\\G.backup. The same version
        // always maps to the same staging folder, so files staged by an interrupted run are found
        // again below.
        var stagingDir = Path.Combine(stagingRoot, SanitizeName(manifest.Version));
        var backupDir = installDir.TrimEnd('\\', '/') + ".backup";
        Directory.CreateDirectory(stagingDir);

        // Analysis + download pass: download to staging dir
        // Analyze delta plans in parallel before download to compute missing bytes accurately.
        var deltaPlans = new ConcurrentDictionary<string, BlockDeltaPlan>(StringComparer.OrdinalIgnoreCase);
        // Block reuse applies only to changed files that carry a "cdc-sync-v1" chunk list and
        // still have an old copy in the install folder to draw chunks from.
        var deltaEligible = downloadList
            .Where(f =>
                f.Chunking is not null
                && string.Equals(f.Chunking.Algo, "cdc-sync-v1", StringComparison.OrdinalIgnoreCase)
                && f.Chunks is not null
                && f.Chunks.Count > 0
                && File.Exists(SafeCombine(installDir, NormalizeRel(f.Path))))
            .ToList();

        if (deltaEligible.Count > 0)
        {
            progress?.Report(new UpdateProgress("Анализ блоков", $"Поиск совпадений в {deltaEligible.Count} крупных файлах…", 0.09, 0, 0, 0));
            // At most four files are indexed at once. Each indexing pass allocates a buffer of at
            // least 16 MB.
            var deltaParallelism = Math.Min(Environment.ProcessorCount, 4);
            await Parallel.ForEachAsync(
                deltaEligible,
                new ParallelOptions { MaxDegreeOfParallelism = deltaParallelism, CancellationToken = ct },
                async (file, token) =>
                {
                    var rel = NormalizeRel(file.Path);
                    var localPath = SafeCombine(installDir, rel);
                    try
                    {
                        // A plan is kept only if at least one chunk matched. Errors are logged,
                        // and the file then takes the full-download path.
                        var plan = await BuildDeltaPlanAsync(localPath, file, token);
                        if (plan is not null && plan.MatchedBytes > 0)
                            deltaPlans[rel] = plan;
                    }
                    catch (Exception ex)
                    {
                        LauncherLog.Error($"BuildDeltaPlanAsync({rel})", ex);
                    }
                });
        }

        // A planned file counts only its missing bytes toward the total. Example: a 100 MB file
        // with 80 MB matched adds 20 MB.
        var totalToDownload = downloadList.Sum(f =>
            deltaPlans.TryGetValue(NormalizeRel(f.Path), out var plan) ? plan.MissingBytes : f.Size);
        var downloadedBytes = 0L;
        var sw = Stopwatch.StartNew();

        // A trailing slash is added so relative paths append to the base. Without it, new
        // Uri(".../files", "a.pak") would replace "files" and give ".../a.pak".
        var baseUrl = ResolveRelativeUrl(manifestUrl, manifest.Windows.BaseUrl);
        if (!baseUrl.AbsoluteUri.EndsWith('/'))
            baseUrl = new Uri(baseUrl.AbsoluteUri + "/");

        // Select is lazy, so the tasks start only when Task.WhenAll enumerates them. Each task
        // then waits for one of _maxConcurrency slots before doing any I/O.
        using var sem = new SemaphoreSlim(_maxConcurrency);
        var downloadTasks = downloadList.Select(async file =>
        {
            await sem.WaitAsync(ct);
            try
            {
                var rel = NormalizeRel(file.Path);
                // Each segment is escaped on its own so the slashes survive. Example: "maps/big
                // file.dat" becomes "maps/big%20file.dat".
                var fileUri = new Uri(baseUrl, UriEscapePath(rel));

                var stagedPath = SafeCombine(stagingDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);

                // A staged file from an earlier run is reused when its size and hash match.
                // Progress is credited with the bytes this file was expected to cost, so the bar
                // stays consistent with the total. A staged file that does not match is deleted
                // before downloading.
                if (File.Exists(stagedPath) && new FileInfo(stagedPath).Length == file.Size)
                {
                    var sha = await ComputeSha256Async(stagedPath, ct);
                    if (string.Equals(sha, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        var skipBytes = deltaPlans.TryGetValue(rel, out var p) ? p.MissingBytes : file.Size;
                        Interlocked.Add(ref downloadedBytes, skipBytes);
                        ReportDownloadProgress(progress, manifest.Version, Volatile.Read(ref downloadedBytes), Volatile.Read(ref totalToDownload), sw);
                        return;
                    }

                    File.Delete(stagedPath);
                }

                // Cancellation from the block rebuild propagates. Any other failure is logged and
                // falls through to a full download.
                if (deltaPlans.TryGetValue(rel, out var plan))
                {
                    var ok = false;
                    try
                    {
                        ok = await ApplyBlockDeltaAsync(
                            fileUri,
                            plan,
                            stagedPath,
                            file,
                            onBytes: delta =>
                            {
                                var d = Interlocked.Add(ref downloadedBytes, delta);
                                ReportDownloadProgress(progress, manifest.Version, d, Volatile.Read(ref totalToDownload), sw);
                            },
                            ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LauncherLog.Error($"ApplyBlockDeltaAsync({rel}) failed, falling back to full download", ex);
                        ok = false;
                    }

                    if (ok)
                        return;

                    // After a failed rebuild, the total grows by the matched bytes so it now
                    // covers the whole file. Example: Size 100 MB with MissingBytes 20 MB adds 80
                    // MB.
                    Interlocked.Add(ref totalToDownload, Math.Max(0, file.Size - plan.MissingBytes));
                }

                // The full path resumes from a .part file, verifies size and hash, and credits
                // each chunk of bytes to the shared counter as it arrives.
                await DownloadFileWithResumeAndVerifyAsync(
                    fileUri,
                    stagedPath,
                    file.Size,
                    file.Sha256,
                    delta =>
                    {
                        var done = Interlocked.Add(ref downloadedBytes, delta);
                        ReportDownloadProgress(progress, manifest.Version, done, Volatile.Read(ref totalToDownload), sw);
                    },
                    ct);
            }
            finally
            {
                sem.Release();
            }
        });

        // Task.WhenAll waits for every task to finish before throwing. If any download failed, the
        // method stops here, before the backup and swap, so the install folder is unchanged.
        await Task.WhenAll(downloadTasks);

        // Use actual downloaded bytes for summary (may be less than the total when files are skipped via SHA-match)
        var actualDownloadedBytes = Volatile.Read(ref downloadedBytes);

        // Atomic swap phase
        progress?.Report(new UpdateProgress("Установка обновления", "Применение версии " + manifest.Version + "…", 0.94, totalToDownload, totalToDownload, 0));

        // Clean up old backup if exists
        if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
        // The backup folder always starts empty, so rollback restores only files moved in this
        // run.
        Directory.CreateDirectory(backupDir);

        // These two lists are what rollback undoes: backed-up paths are moved back, and newly
        // added paths are deleted.
        var backedUpFiles = new List<string>();
        var newlyAddedFiles = new List<string>();

        try
        {
            // Back up old files (being replaced or deleted)
            foreach (var file in downloadList)
            {
                // Old files are moved, not copied. From this point their install paths stay empty
                // until the staged files arrive.
                var rel = NormalizeRel(file.Path);
                var oldPath = SafeCombine(installDir, rel);
                if (File.Exists(oldPath))
                {
                    var backupTarget = SafeCombine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupTarget)!);
                    File.Move(oldPath, backupTarget, overwrite: true);
                    backedUpFiles.Add(rel);
                }
                else
                {
                    newlyAddedFiles.Add(rel);
                }
            }

            // Files being removed are also moved into the backup, so a rollback can return them.
            // They are only truly deleted when the backup folder is cleared after success.
            foreach (var rel in toDelete)
            {
                var oldPath = SafeCombine(installDir, rel);
                if (File.Exists(oldPath))
                {
                    var backupTarget = SafeCombine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupTarget)!);
                    File.Move(oldPath, backupTarget, overwrite: true);
                    backedUpFiles.Add(rel);
                }
            }

            // Move in staged files with a safety net: if any move throws, `catch` below
            // restores from backupDir, so the user is not left with a half-applied game.
            foreach (var file in downloadList)
            {
                var rel = NormalizeRel(file.Path);
                // Called with each relative path just before its move. An exception thrown from it
                // follows the same rollback path as a failed move.
                injectSwapFault?.Invoke(rel);
                var stagedPath = SafeCombine(stagingDir, rel);
                var finalPath = SafeCombine(installDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
                File.Move(stagedPath, finalPath, overwrite: true);
            }

            // Atomic write of new state
            var newState = new InstalledState
            {
                Version = manifest.Version,
                SimVersion = manifest.SimVersion,
                Files = manifest.Windows.Files.Select(f => NormalizeRel(f.Path)).ToList()
            };
            // Writing to a .tmp file and renaming it over the old one means a crash mid-write
            // leaves the previous state file whole, not truncated.
            var tmpState = installedPath + ".tmp";
            await File.WriteAllTextAsync(tmpState, JsonSerializer.Serialize(newState, JsonOpts), ct);
            File.Move(tmpState, installedPath, overwrite: true);

            // Delete staging
            TryDeleteDir(stagingRoot);

            // If everything is successful, remove backup directory
            TryDeleteDir(backupDir);

            // Using the larger of the two values as the denominator keeps the reported total at or
            // above the bytes actually counted.
            progress?.Report(new UpdateProgress("Готово", "Версия " + manifest.Version + " готова к запуску", 1, actualDownloadedBytes, Math.Max(actualDownloadedBytes, Volatile.Read(ref totalToDownload)), 0));
            return new UpdateSummary(prevVersion, manifest.Version, manifest.SimVersion, totalFiles, downloadList.Count, skipped, toDelete.Count, actualDownloadedBytes,
                false, false, null);
        }
        catch (Exception ex)
        {
            // ROLLBACK RECOVERY
            progress?.Report(new UpdateProgress("Откат обновления", "Восстановление предыдущей версии…", 0.96, 0, 0, 0));
            
            // Newly added files are deleted first, then backups are moved back with overwrite.
            // Each step swallows its own error so one stuck file does not stop the others; a
            // backup that can't be moved back keeps the backup folder.
            var restoreFailed = false;
            foreach (var rel in newlyAddedFiles)
            {
                var p = SafeCombine(installDir, rel);
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }

            foreach (var rel in backedUpFiles)
            {
                var bPath = SafeCombine(backupDir, rel);
                var tPath = SafeCombine(installDir, rel);
                if (File.Exists(bPath))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(tPath)!);
                        File.Move(bPath, tPath, overwrite: true);
                    }
                    catch { restoreFailed = true; }
                }
            }
            // The message names the previous version, or "нет" when no state file was read, and
            // the kept backup folder when the rollback was not complete.
            if (!restoreFailed)
                TryDeleteDir(backupDir);
            var rollback = "откат к версии " + (string.IsNullOrEmpty(prevVersion) ? "нет" : prevVersion);
            throw new InvalidOperationException("Ошибка установки (" + (restoreFailed ? rollback + " не завершён, старые файлы в " + backupDir : "выполнен " + rollback) + "): " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Makes up to three attempts. Data goes to destination + ".part" and is moved to the
    /// destination only after the size and SHA-256 checks pass. The delta callback feeds shared
    /// counters, and the absolute callback reports this file's own position. When expectedSize is 0
    /// or less, every size test is skipped and only the hash decides.
    /// </summary>
    private async Task DownloadFileWithResumeAndVerifyAsync(Uri url, string destinationPath, long expectedSize, string expectedSha256,
        Action<long>? onBytesDelta, CancellationToken ct, Action<long>? onBytesAbsolute = null)
    {
        var partPath = destinationPath + ".part";
        Exception? lastErr = null;
        var expectedSha = NormalizeSha256(expectedSha256);
        // Bytes of this file already added to the shared counters, so a retry does not add them again.
        var credited = 0L;

        for (var attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A partial file longer than expected is discarded. One of exactly the expected
                // size is hashed, and if it matches it is used without any network request.
                long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                if (existing > expectedSize && expectedSize > 0)
                {
                    File.Delete(partPath);
                    existing = 0;
                }

                if (existing == expectedSize && expectedSize > 0)
                {
                    var partSha = await ComputeSha256Async(partPath, ct);
                    if (string.Equals(partSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Move(partPath, destinationPath, overwrite: true);
                        ReportDelta(expectedSize - credited);
                        ReportAbsolute(expectedSize);
                        return;
                    }

                    File.Delete(partPath);
                    existing = 0;
                }

                // Resumes from the bytes already on disk. Example: a 40 MiB .part file produces
                // "Range: bytes=41943040-".
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                if (existing > 0)
                    req.Headers.Range = new RangeHeaderValue(existing, null);

                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // 416 means the server cannot serve from that offset. The partial file is dropped
                // and the next attempt starts from zero without a delay. If this happens on the
                // third attempt, the loop ends and the last recorded error, or a generic
                // IOException, is thrown.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    if (File.Exists(partPath))
                        File.Delete(partPath);
                    continue;
                }

                resp.EnsureSuccessStatusCode();
                // Only a 206 response appends to the partial file. A 200 response to a range
                // request carries the full body, so the file is recreated and the position
                // restarts at 0.
                var resuming = resp.StatusCode == HttpStatusCode.PartialContent && existing > 0;
                var absolute = resuming ? existing : 0L;
                if (resuming)
                {
                    // When resuming, the bytes already on disk that no earlier attempt credited are
                    // reported as a single delta so shared counters include them.
                    ReportDelta(existing - credited);
                    ReportAbsolute(absolute);
                }
                else
                    ReportAbsolute(0);

                using var netStream = await resp.Content.ReadAsStreamAsync(ct);
                using (var fs = new FileStream(partPath, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
                {
                    var buf = new byte[128 * 1024];
                    int read;
                    while ((read = await netStream.ReadAsync(buf, ct)) > 0)
                    {
                        await fs.WriteAsync(buf.AsMemory(0, read), ct);
                        absolute += read;
                        ReportDelta(read);
                        ReportAbsolute(absolute);
                    }
                }

                // A size or hash mismatch deletes the partial file and throws
                // InvalidDataException. IsTransientDownloadError treats that as fatal, so it is
                // not retried.
                var actualSize = new FileInfo(partPath).Length;
                if (expectedSize > 0 && actualSize != expectedSize)
                {
                    File.Delete(partPath);
                    throw new InvalidDataException($"Размер не совпал для {Path.GetFileName(destinationPath)} (ожидалось {expectedSize}, получено {actualSize}).");
                }

                var sha = await ComputeSha256Async(partPath, ct);
                if (!string.Equals(sha, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(partPath);
                    throw new InvalidDataException($"Контрольная сумма не совпала для {Path.GetFileName(destinationPath)} (ожидалось {expectedSha[..12]}…, получено {sha[..12]}…).");
                }

                File.Move(partPath, destinationPath, overwrite: true);
                ReportAbsolute(actualSize);
                return;
            }
            catch (Exception ex) when (attempt < 3 && !ct.IsCancellationRequested && IsTransientDownloadError(ex))
            {
                // Transient failures wait 400 ms and then 800 ms. A cancelled token bypasses this
                // filter, so the second handler records the error and ends the loop.
                lastErr = ex;
                await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt), ct);
            }
            catch (Exception ex)
            {
                lastErr = ex;
                break;
            }
        }

        throw lastErr ?? new IOException($"Не удалось загрузить {url}");

        // Reports the position within this file, which can move back to 0 when a download
        // restarts.
        void ReportAbsolute(long absolute)
        {
            onBytesAbsolute?.Invoke(absolute);
        }

        // Zero-byte deltas are dropped, so callers only see positive additions.
        void ReportDelta(long delta)
        {
            if (delta <= 0)
                return;
            credited += delta;
            onBytesDelta?.Invoke(delta);
        }
    }

    /// <summary>Transient network / truncated stream — retry. Checksum mismatch is fatal.</summary>
    public static bool IsTransientDownloadError(Exception ex)
    {
        // Walks from the outermost exception inwards, and the first recognised type decides.
        // Example: HttpRequestException wrapping InvalidDataException returns true, because the
        // outer type matches first. An unrecognised chain returns false.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is InvalidDataException)
                return false;
            if (e is HttpRequestException)
                return true;
            if (e is IOException)
                return true;
            if (e is TimeoutException)
                return true;
            if (e is OperationCanceledException)
                return false;
        }
        return false;
    }

    /// <summary>
    /// Maps download progress into 0.10 to 0.92. Example: 50 MB done of 200 MB gives p = 0.25 and a
    /// fraction of 0.305. A zero total counts as complete. Speed is the average since the download
    /// phase began.
    /// </summary>
    private static void ReportDownloadProgress(IProgress<UpdateProgress>? progress, string version, long done, long total, Stopwatch sw)
    {
        if (progress == null)
            return;
        var p = total > 0 ? Math.Clamp((double)done / total, 0, 1) : 1.0;
        var speed = sw.Elapsed.TotalSeconds > 0.1 ? done / sw.Elapsed.TotalSeconds : 0;
        var line = $"{FormatBytes(done)} / {FormatBytes(total)} · {FormatBytes((long)speed)}/с";
        // 0.1 after manifest+verify; download phase maps to ~0.10→0.92
        progress.Report(new UpdateProgress(
            "Загрузка версии " + version,
            line,
            0.10 + 0.82 * p,
            done,
            total,
            speed));
    }

    /// <summary>
    /// Uses binary units with the current culture's decimal separator. Example: 1572864 gives "1.5
    /// МБ" and 1023 gives "1023 Б".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / 1024.0 / 1024.0 / 1024.0:F2} ГБ";
        if (bytes >= 1024L * 1024)
            return $"{bytes / 1024.0 / 1024.0:F1} МБ";
        if (bytes >= 1024)
            return $"{bytes / 1024.0:F0} КБ";
        return $"{bytes} Б";
    }

    /// <summary>
    /// Example: "\\data\\a.pak" becomes "data/a.pak". Every set and dictionary key passes through
    /// this so manifest and state paths compare equal.
    /// </summary>
    private static string NormalizeRel(string rel) => rel.Replace('\\', '/').TrimStart('/');
    private static string UriEscapePath(string rel) => string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));
    /// <summary>
    /// Every character other than a letter, digit, dot, hyphen or underscore becomes "_". Example:
    /// "1.2 beta/rc" becomes "1.2_beta_rc".
    /// </summary>
    private static string SanitizeName(string s) =>
        new string(s.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_').ToArray());

    /// <summary>
    /// Resolves the path in full and throws InvalidOperationException when the result does not
    /// lie inside the root's full path. Example: "../x.dll" resolves outside the root and is
    /// rejected, and so is "../game-mods/x.dll" for the root "game".
    /// </summary>
    private static string SafeCombine(string root, string rel)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
        var rootWithSeparator = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Недопустимый путь в манифесте: " + rel);
        return fullPath;
    }

    /// <summary>
    /// Best-effort recursive delete. Errors such as locked files leave the folder in place.
    /// </summary>
    private static void TryDeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// One chunk of the target file. It is either copied from LocalOffset in the old file (IsLocal)
    /// or fetched from the server, in which case LocalOffset is -1.
    /// </summary>
    private sealed record DeltaChunkStep(long TargetOffset, int Length, string Sha256, bool IsLocal, long LocalOffset);

    /// <summary>
    /// Steps are in target order and cover the file end to end, so MatchedBytes + MissingBytes
    /// equals the target Size.
    /// </summary>
    private sealed record BlockDeltaPlan(
        string LocalSourcePath,
        List<DeltaChunkStep> Steps,
        long MatchedBytes,
        long MissingBytes);

    /// <summary>
    /// Returns null when the chunk list is missing, its lengths do not add up to Size, the local
    /// index is empty, or any chunk has no length or hash. A chunk is reused only when both its
    /// hash and its length match a local chunk. Example: target chunks A (64 K), B (80 K) and C (64
    /// K) with A and C found locally give local, remote, local steps, 128 K matched and 80 K
    /// missing.
    /// </summary>
    private static async Task<BlockDeltaPlan?> BuildDeltaPlanAsync(string localPath, ReleaseFile targetFile, CancellationToken ct)
    {
        if (targetFile.Chunking is null || targetFile.Chunks is null || targetFile.Chunks.Count == 0)
            return null;
        if (targetFile.Chunks.Sum(c => (long)c.Length) != targetFile.Size)
            return null;

        var localIndex = await IndexLocalChunksCdcAsync(localPath, targetFile.Chunking, ct);
        if (localIndex.Count == 0)
            return null;

        var steps = new List<DeltaChunkStep>(targetFile.Chunks.Count);
        long offset = 0, matched = 0, missing = 0;
        foreach (var chunk in targetFile.Chunks)
        {
            if (chunk.Length <= 0 || string.IsNullOrEmpty(chunk.Sha256))
                return null;

            if (localIndex.TryGetValue(chunk.Sha256, out var local) && local.Length == chunk.Length)
            {
                steps.Add(new DeltaChunkStep(offset, chunk.Length, chunk.Sha256, true, local.Offset));
                matched += chunk.Length;
            }
            else
            {
                steps.Add(new DeltaChunkStep(offset, chunk.Length, chunk.Sha256, false, -1));
                missing += chunk.Length;
            }
            offset += chunk.Length;
        }

        return new BlockDeltaPlan(localPath, steps, matched, missing);
    }

    /// <summary>
    /// Two-byte pattern that marks a candidate chunk boundary during local indexing.
    /// </summary>
    private static readonly byte[] CdcSyncSig = { (byte)'Z', (byte)'\xA5' };

    /// <summary>
    /// Cuts the local file into chunks between minSize and maxSize bytes. A cut falls 3 bytes after
    /// the first signature found at or beyond minSize whose following byte ANDed with the mask is
    /// zero. If no such signature appears, the chunk ends at the window limit. The result maps each
    /// chunk's lower-case hex SHA-256 to its first offset and length.
    /// </summary>
    private static async Task<Dictionary<string, (long Offset, int Length)>> IndexLocalChunksCdcAsync(
        string filePath, ChunkingSpec spec, CancellationToken ct)
    {
        // Example: MinSize 512 and MaxSize 1000 become 1024 and 2048. Only the mask's low 8 bits
        // matter, because it is tested against a single byte.
        var minSize = Math.Max(1024, spec.MinSize);
        var maxSize = Math.Max(minSize * 2, spec.MaxSize);
        var mask = spec.Mask & 0xFF;
        var index = new Dictionary<string, (long, int)>(StringComparer.OrdinalIgnoreCase);

        // The extra maxSize bytes beyond bufCap leave room to top up a buffer that still holds
        // leftover data.
        var bufCap = Math.Max(maxSize * 4, 16 * 1024 * 1024);
        var buf = new byte[bufCap + maxSize];
        var bufLen = 0;
        long fileOffset = 0;
        var eof = false;

        using var src = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 256 * 1024, useAsync: true);

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Refills only when fewer than maxSize bytes are buffered, one read per loop pass.
            if (!eof && bufLen < maxSize)
            {
                var r = await src.ReadAsync(buf.AsMemory(bufLen, buf.Length - bufLen), ct);
                if (r == 0) eof = true;
                else bufLen += r;
            }

            if (bufLen == 0) break;

            int boundary;
            // With minSize bytes or fewer buffered, the loop waits for more data. At end of file,
            // those bytes become the last chunk.
            if (bufLen <= minSize)
            {
                if (!eof) continue;
                boundary = bufLen;
            }
            else
            {
                // The search span ends one byte short of the window, so the mask byte at sigPos +
                // 2 always lies inside it and the boundary never exceeds limit.
                var limit = Math.Min(bufLen, maxSize);
                boundary = limit;
                var searchFrom = minSize;
                while (searchFrom + 2 < limit)
                {
                    var rest = buf.AsSpan(searchFrom, limit - 1 - searchFrom);
                    var rel = rest.IndexOf(CdcSyncSig);
                    if (rel < 0) break;
                    var sigPos = searchFrom + rel;
                    // With mask 0 every signature qualifies. With 0xFF, only a signature followed
                    // by a zero byte does.
                    if ((buf[sigPos + 2] & mask) == 0)
                    {
                        boundary = sigPos + 3;
                        break;
                    }
                    searchFrom = sigPos + 1;
                }
            }

            var hash = Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, boundary))).ToLowerInvariant();
            // When the same content repeats, TryAdd keeps the offset of its first occurrence.
            index.TryAdd(hash, (fileOffset, boundary));
            fileOffset += boundary;

            // Leftover bytes shift to the buffer's start so the next chunk always begins at index
            // 0.
            var remaining = bufLen - boundary;
            if (remaining > 0)
                Buffer.BlockCopy(buf, boundary, buf, 0, remaining);
            bufLen = remaining;
        }

        return index;
    }

    /// <summary>
    /// Builds the new file in stagedPath + ".delta" by following the plan in order. Local steps are
    /// copied from the old file by seeking to them. Runs of missing chunks are fetched with range
    /// requests and each slice is hash-checked before writing. It returns false on any short read
    /// or mismatch, and moves the result to stagedPath only after a full size and SHA-256 match.
    /// Only cancellation propagates.
    /// </summary>
    private async Task<bool> ApplyBlockDeltaAsync(
        Uri fileUri,
        BlockDeltaPlan plan,
        string stagedPath,
        ReleaseFile targetFile,
        Action<long> onBytes,
        CancellationToken ct)
    {
        var deltaPath = stagedPath + ".delta";
        try
        {
            // A leftover .delta file from an earlier run is removed before a fresh one is built.
            if (File.Exists(deltaPath)) File.Delete(deltaPath);

            using (var src = new FileStream(plan.LocalSourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 256 * 1024, useAsync: true))
            using (var dst = new FileStream(deltaPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true))
            {
                var copyBuf = new byte[256 * 1024];
                var i = 0;
                while (i < plan.Steps.Count)
                {
                    ct.ThrowIfCancellationRequested();
                    var step = plan.Steps[i];
                    if (step.IsLocal)
                    {
                        src.Seek(step.LocalOffset, SeekOrigin.Begin);
                        var remaining = step.Length;
                        while (remaining > 0)
                        {
                            var toRead = Math.Min(copyBuf.Length, remaining);
                            var read = await src.ReadAsync(copyBuf.AsMemory(0, toRead), ct);
                            // A local file shorter than the plan expects (for example, changed
                            // since indexing) abandons the rebuild.
                            if (read <= 0) return false;
                            await dst.WriteAsync(copyBuf.AsMemory(0, read), ct);
                            remaining -= read;
                        }
                        i++;
                    }
                    else
                    {
                        // Batch contiguous missing chunks into a single HTTP Range request (up to 16 MB per request)
                        var batchStartIdx = i;
                        var rangeStart = step.TargetOffset;
                        var rangeLen = (long)step.Length;
                        i++;
                        // Adjacent missing chunks join one request while the total stays at or
                        // under 16 MiB. Example: three 6 MiB chunks make a 12 MiB request followed
                        // by a 6 MiB one. The first chunk is always taken, so a single chunk over
                        // 16 MiB still gets its own request.
                        while (i < plan.Steps.Count && !plan.Steps[i].IsLocal && (rangeLen + plan.Steps[i].Length) <= 16L * 1024 * 1024)
                        {
                            rangeLen += plan.Steps[i].Length;
                            i++;
                        }

                        // HTTP ranges are inclusive. Example: start 1000 and length 500 give end
                        // 1499.
                        var rangeEnd = rangeStart + rangeLen - 1;
                        var rangeData = await DownloadRangeWithRetryAsync(fileUri, rangeStart, rangeEnd, onBytes, ct);
                        if (rangeData.Length != rangeLen) return false;

                        var offInBatch = 0;
                        for (var j = batchStartIdx; j < i; j++)
                        {
                            var miss = plan.Steps[j];
                            // Each slice is checked against its own chunk hash, so one corrupt
                            // chunk fails the rebuild before it is written.
                            var sliceHash = Convert.ToHexString(SHA256.HashData(rangeData.AsSpan(offInBatch, miss.Length))).ToLowerInvariant();
                            if (!string.Equals(sliceHash, miss.Sha256, StringComparison.OrdinalIgnoreCase))
                                return false;
                            await dst.WriteAsync(rangeData.AsMemory(offInBatch, miss.Length), ct);
                            offInBatch += miss.Length;
                        }
                    }
                }
            }

            // A final whole-file size and hash check guards against a plan that assembled the
            // wrong content.
            if (new FileInfo(deltaPath).Length != targetFile.Size)
            {
                File.Delete(deltaPath);
                return false;
            }

            var outputSha = await ComputeSha256Async(deltaPath, ct);
            if (!string.Equals(outputSha, targetFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(deltaPath);
                return false;
            }

            File.Move(deltaPath, stagedPath, overwrite: true);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            try { if (File.Exists(deltaPath)) File.Delete(deltaPath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Fetches an inclusive byte range into memory, up to 16 MiB as called here. Anything other
    /// than a 206 response, including a 200 with the full body, throws IOException. Unlike the full
    /// downloader, every exception is retried: up to three attempts with delays of 300 ms and then
    /// 600 ms.
    /// </summary>
    private async Task<byte[]> DownloadRangeWithRetryAsync(Uri url, long start, long end, Action<long>? onBytes, CancellationToken ct)
    {
        var expected = end - start + 1;
        Exception? lastErr = null;

        for (var attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Range = new RangeHeaderValue(start, end);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (resp.StatusCode != HttpStatusCode.PartialContent)
                    throw new IOException($"Server returned {(int)resp.StatusCode} instead of 206 Partial Content for range {start}-{end}");

                var result = new byte[expected];
                var filled = 0;
                using var netStream = await resp.Content.ReadAsStreamAsync(ct);
                while (filled < expected)
                {
                    // Reads into the unfilled tail of the result. An early end of stream stops the
                    // loop, and the length check below then throws.
                    var read = await netStream.ReadAsync(result.AsMemory(filled, (int)(expected - filled)), ct);
                    if (read == 0) break;
                    filled += read;
                    onBytes?.Invoke(read);
                }
                if (filled != expected)
                    throw new IOException($"Truncated range response: got {filled} of {expected} bytes");
                return result;
            }
            catch (Exception ex) when (attempt < 3 && !ct.IsCancellationRequested)
            {
                lastErr = ex;
                await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), ct);
            }
            catch (Exception ex)
            {
                lastErr = ex;
                break;
            }
        }
        throw lastErr ?? new IOException($"Failed to download range {start}-{end} from {url}");
    }
}
