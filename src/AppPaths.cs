/*
 * Resolves every folder the app keeps per user: a local root for sessions, the timeline database
 * and logs, a roaming root for portable test definitions, and a temp root for disposable
 * downloads. When DataRootOverride is set, the three roots move under separate "user", "roaming"
 * and "temp" children of it. The public properties create their folder on every read through
 * EnsureDir, which logs and carries on if creation fails. The Raw properties and the temp paths
 * only compute a path and create nothing.
 */
using System.IO;

namespace WelviRo
{
    /// <summary>
    /// Single source of truth for every per-user and per-PC WelviRo folder path.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Optional override root for every user AND per-PC data folder. When unset (normal run)
        /// each path resolves to its standard location under <c>%LOCALAPPDATA%</c> /
        /// <c>%APPDATA%</c> / <c>%TEMP%</c>. When set (by automated/headless tests), each path
        /// resolves under its own child folder of the override instead, so a run never touches
        /// the real working folders.
        /// </summary>
        internal static string? DataRootOverride { get; set; }

        /// <summary>
        /// Persistent files that belong to the current Windows user and this PC, such as
        /// sessions, the timeline database and logs.
        /// </summary>
        internal static string LocalAppDataRootRaw => DataRootOverride is null
            ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MelriFen")
            : Path.Combine(DataRootOverride, "user", "MelriFen");

        /// <summary>
        /// Per-user portable state that may follow a roaming Windows profile.
        /// </summary>
        internal static string RoamingAppDataRootRaw => DataRootOverride is null
            ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MelriFen")
            : Path.Combine(DataRootOverride, "roaming", "MelriFen");

        /// <summary>%LocalAppData%\MelriFen — per-user, per-PC. Created on first use.</summary>
        public static string LocalAppDataRoot => EnsureDir(LocalAppDataRootRaw);

        /// <summary>%LocalAppData%\MelriFen\sessions — per-user, per-PC test sessions. Created on first use.</summary>
        public static string SessionsDirectory => EnsureDir(Path.Combine(LocalAppDataRoot, "sessions"));

        /// <summary>
        /// %TEMP%\MelriFen — disposable per-PC files. Not created here.
        /// </summary>
        public static string TempRoot => DataRootOverride is null
            ? Path.Combine(System.IO.Path.GetTempPath(), "MelriFen")
            : Path.Combine(DataRootOverride, "temp", "MelriFen");

        /// <summary>
        /// Legacy temp root for migration (same as the current temp root).
        /// </summary>
        public static string LegacyTempRoot => TempRoot;

        /// <summary>Download cache under the disposable temp root.</summary>
        public static string RemoteDownloadsRoot => Path.Combine(TempRoot, "RemoteDownloads");

        /// <summary>
        /// Path to the SQLite timeline database stored in LocalAppData.
        /// This contains per-machine, per-user test activity and is not synced.
        /// </summary>
        public static string ActivityTimelineDbPath =>
            Path.Combine(LocalAppDataRoot, "activity_timeline.db");

        /// <summary>WelviRo portable test definitions under %AppData%\MelriFen. Created on first use.</summary>
        public static string DefinitionsDirectory => EnsureDir(Path.Combine(RoamingAppDataRoot, "WelviRo"));

        /// <summary>The file ending of a saved feed definition (FeedDefinitionService).</summary>
        public const string DefinitionFileExtension = ".welviro.json";

        /// <summary>%AppData%\MelriFen — per-user roaming data. Created on first use.</summary>
        public static string RoamingAppDataRoot => EnsureDir(RoamingAppDataRootRaw);

        /// <summary>
        /// Best-effort create: a folder that cannot be made here (no disk, no permission) must not crash startup,
        /// so the failure is logged and callers that need the folder will surface their own error.
        /// </summary>
        private static string EnsureDir(string dir)
        {
            // Runs on every read of a public property, not just the first, so reading
            // SessionsDirectory attempts two creates each time; CreateDirectory does nothing when
            // the folder already exists. The Warn call is why the logger reads only the Raw root,
            // so a failure here cannot lead back into this method.
            try { Directory.CreateDirectory(dir); }
            catch (System.Exception ex) { AppLogger.Warn($"Could not create folder '{dir}': {AppLogger.Describe(ex)}"); }
            // The path is returned even when creation failed, so a caller's later file operation
            // raises its own error about the missing folder.
            return dir;
        }

        // SQLite keeps a database's write-ahead log and shared-memory index beside it under these suffixes.
        public const string WalSuffix = "-wal";
        public const string ShmSuffix = "-shm";
    }
}
