/*
 * Builds the launcher's settings in layers and writes its log. Load starts from class defaults or
 * a JSON file in the exe folder, then lets an environment variable and then command-line pairs
 * overwrite fields. Last, it normalises the URL, install folder and concurrency, so callers always
 * get usable values. The log helpers append lines to one shared file under local app data,
 * serialise writes with a lock and count errors atomically for later reads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// These Windows Forms defaults must be set before any form or control is created.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace BylinaLauncher
{
    /// <summary>
    /// Launcher config: launcher.config.json next to exe, overridden by env var,
    /// then by CLI --manifest-url / --install-dir; default URL as fallback.
    /// </summary>
    public sealed class LauncherConfig
    {
        public const string DefaultManifestUrl = "https://game.example/releases/latest.json";

        [JsonPropertyName("manifestUrl")]
        public string ManifestUrl { get; set; } = DefaultManifestUrl;

        [JsonPropertyName("installDir")]
        public string InstallDir { get; set; } = "";

        [JsonPropertyName("maxConcurrency")]
        public int MaxConcurrency { get; set; } = 4;

        public static LauncherConfig Load(string[] args, string exeDir)
        {
            LauncherConfig cfg = new LauncherConfig();

            string cfgPath = Path.Combine(exeDir, "launcher.config.json");
            if (File.Exists(cfgPath))
            {
                try
                {
                    // A readable file replaces the whole default object, so keys it omits keep the
                    // property initialisers; unreadable or malformed JSON is ignored and the
                    // defaults stay.
                    LauncherConfig? file =
                        JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(cfgPath));
                    if (file != null)
                        cfg = file;
                }
                catch
                {
                }
            }

            string? env = Environment.GetEnvironmentVariable("BYLINA_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(env))
                cfg.ManifestUrl = env.Trim();

            // Each recognised flag consumes the next argument by pre-incrementing i, and a flag in
            // last position has no value and is skipped; with repeats the last wins, so
            // --install-dir a --install-dir b gives b.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--manifest-url" && i + 1 < args.Length)
                {
                    cfg.ManifestUrl = args[++i].Trim();
                }
                else if (args[i] == "--install-dir" && i + 1 < args.Length)
                {
                    cfg.InstallDir = args[++i].Trim();
                }
            }

            // Catches a blank URL that came from the file or the command line, since a blank
            // environment value is never applied.
            if (string.IsNullOrWhiteSpace(cfg.ManifestUrl))
                cfg.ManifestUrl = DefaultManifestUrl;

            // Portable exe in read-only Program Files -> fall back to LocalAppData.
            if (string.IsNullOrWhiteSpace(cfg.InstallDir))
            {
                string portable = Path.Combine(exeDir, "game");
                cfg.InstallDir = IsWritableDirectory(exeDir)
                    ? portable
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BylinnayaSecha",
                        "game");
            }
            else
            {
                // A relative folder from the file or a flag is resolved against the current
                // working directory, not the exe folder.
                cfg.InstallDir = Path.GetFullPath(cfg.InstallDir);
            }

            // Out-of-range values are pulled into 1..8, so 0 becomes 1 and 20 becomes 8.
            cfg.MaxConcurrency = Math.Clamp(cfg.MaxConcurrency, 1, 8);
            return cfg;
        }

        private static bool IsWritableDirectory(string dir)
        {
            try
            {
                // A random name keeps the probe from clashing with an existing file, and any
                // exception while writing or deleting makes the folder count as not writable.
                string probe = Path.Combine(dir, $".write_probe_{Guid.NewGuid():N}");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public static class LauncherLog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Changed only through Interlocked and read through Volatile, so threads logging at once
        /// never lose a count.
        /// </summary>
        private static int _errorCount;

        public static int ErrorCount => Volatile.Read(ref _errorCount);

        public static string LogPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BylinnayaSecha",
                "launcher.log");

        public static void Info(string message)
        {
            WriteLine("INFO", message);
        }

        public static void Error(string context, Exception ex)
        {
            Interlocked.Increment(ref _errorCount);
            string suffix = ex != null ? $": {ex}" : "";
            WriteLine("ERROR", context + suffix);
        }

        private static void WriteLine(string level, string message)
        {
            try
            {
                // The folder is ensured on every write, and any IO failure is swallowed, so
                // logging never throws into callers.
                string path = LogPath;
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Timestamps are UTC with milliseconds and a Z suffix; the lock below keeps lines
                // from this process from interleaving.
                string line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z] [{level}] {message}{Environment.NewLine}";
                lock (Sync)
                {
                    File.AppendAllText(path, line);
                }
            }
            catch
            {
            }
        }
    }
}
