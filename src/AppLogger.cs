/*
 * Appends timestamped, levelled lines to one log file per local day under the user's local data
 * root. It also renders exceptions as a compact chain of type names with recognised causes: SQLite
 * codes, HTTP status, socket and Win32 errors, or I/O HRESULTs. Every write first goes through
 * EnsureLogDir, which creates the folder and prunes week-old logs once per directory per run, then
 * appends under a single lock shared with that setup. Each public entry point swallows its own
 * failures, so logging never throws into callers. The ChangeItem and ChangelogEntry records that
 * carry changelog releases are declared here too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace WelviRo
{
    /// <summary>
    /// A single change within a changelog entry.
    /// </summary>
    public record ChangeItem(ChangeType Type, string Description);

    /// <summary>
    /// A single changelog release entry.
    /// </summary>
    public record ChangelogEntry(
        string Version,
        string ReleaseDate,
        string Title,
        List<ChangeItem> Changes
    );

    /// <summary>
    /// Minimal logger. Writes to %LocalAppData%\MelriFen\logs.
    /// </summary>
    public static class AppLogger
    {
        /// <summary>
        /// Guards both the one-time folder setup and every append, so two threads never interleave
        /// partial lines in the same file.
        /// </summary>
        private static readonly object _lock = new();

        // Cached the first time the log directory is touched this run, so a healthy folder is not
        // re-created on every write. The cache is keyed by the directory string so a test override
        // (different data root) re-ensures for its own root.
        private static bool _logDirEnsured;
        /// <summary>
        /// Stays null until the first successful setup, and is compared case-insensitively with the
        /// current directory so that a changed DataRootOverride triggers setup again.
        /// </summary>
        private static string? _logDirEnsuredFor;

        /// <summary>
        /// Built once per process from the StringTable pattern; ExtractInnerDescription uses it to
        /// decide whether the quoted part of an SQLite message is included in the log.
        /// </summary>
        private static readonly Regex FilesystemOrSchemaDetail =
            new(StringTable.FilesystemOrSchemaDetailPattern(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the Raw root, which never calls EnsureDir; going through LocalAppDataRoot would
        /// let a failed folder create call Warn, which comes back here and recurses.
        /// </summary>
        private static string LogDirectory =>
            Path.Combine(AppPaths.LocalAppDataRootRaw, "logs");

        /// <summary>
        /// Recomputed on every write from the local date, so a process running past midnight starts
        /// appending to the next day's file without any rollover step.
        /// </summary>
        private static string LogFilePath =>
            Path.Combine(LogDirectory, $"WelviRo_{DateTime.Now:yyyy-MM-dd}.log");

        private static void EnsureLogDir()
        {
            string dir = LogDirectory;
            // Fast path: already ensured for this exact directory this run.
            if (_logDirEnsured && string.Equals(_logDirEnsuredFor, dir, StringComparison.OrdinalIgnoreCase))
                return;

            lock (_lock)
            {
                // Checked again under the lock because another thread may have finished setup
                // while this one was waiting.
                if (_logDirEnsured && string.Equals(_logDirEnsuredFor, dir, StringComparison.OrdinalIgnoreCase))
                    return;

                try
                {
                    Directory.CreateDirectory(dir);
                    PruneOldLogs();
                    // Set only after the folder exists and pruning has run, so a failed create
                    // leaves setup to be retried by the next call; pruning therefore happens once
                    // per directory per run, not once per day.
                    _logDirEnsuredFor = dir;
                    _logDirEnsured = true;
                }
                catch { /* logging must never throw into callers */ }
            }
        }

        /// <summary>
        /// Each level funnels into Write, which prefixes a round-trip local timestamp and the level
        /// tag.
        /// </summary>
        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);

        /// <summary>Logs an exception with enough context to diagnose it later: the exception type, a classified root cause
        /// (for example an SQLite error code or a Windows HRESULT), and the stack trace.</summary>
        public static void Error(string context, Exception ex) =>
            Write("ERROR", context + "  —  " + Describe(ex) + StackTraceText(ex));

        /// <summary>Logs an exception the process is about to die from, fully describing the crash — root cause, stack trace,
        /// and every inner exception — to the rolling daily log.</summary>
        public static void Fatal(string context, Exception ex)
        {
            // The round-trip format gives the local time with its UTC offset, matching the stamps
            // that Write puts on ordinary lines.
            string ts = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);

            var body = new StringBuilder();
            body.Append('[').Append(ts).Append(" — ").Append(context).Append('\n');
            body.AppendLine();
            body.Append(Describe(ex)).Append('\n');
            body.Append("Stack trace: ").AppendLine();
            body.Append(ex.StackTrace);

            // Unwind the whole inner-exception chain — a XAML parse failure or a reflection
            // invocation often nests the real cause two or three levels deep.
            for (Exception? inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            {
                // Unlike Describe, which stops after four levels, this loop follows the chain to
                // its end; each inner exception is still passed to Describe, so deeper type names
                // can appear more than once.
                body.AppendLine();
                body.Append("Inner: ").AppendLine();
                body.Append(Describe(inner)).Append('\n');
                body.Append("Stack trace: ").AppendLine();
                body.Append(inner.StackTrace);
            }

            string daily = body.ToString();

            EnsureLogDir();
            // Same gate as Write: if the folder could not be set up, the crash report is dropped
            // rather than thrown.
            if (!_logDirEnsured) return;
            try
            {
                lock (_lock)
                {
                    // The two trailing line breaks leave a blank line between this multi-line
                    // report and the next entry.
                    File.AppendAllText(LogFilePath, daily + Environment.NewLine + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>Renders an exception compactly: the type name of each exception in the chain plus, when one can be
        /// recognised, the concrete cause (SQLite error codes, HTTP status, socket error, Win32 error, or an I/O HRESULT).</summary>
        public static string Describe(Exception ex)
        {
            // A null exception yields an empty string, so callers can concatenate the result
            // without checking.
            if (ex == null) return "";
            var sb = new StringBuilder();

            // Walk the exception chain (at most four levels), type names plus recognised detail.
            int depth = 0;
            // Example: an HttpRequestException wrapping a SocketException renders as
            // "HttpRequestException (…)  <- SocketException (…)"; a fifth or deeper inner
            // exception is left out.
            for (Exception? cur = ex; cur != null && depth < 4; cur = cur.InnerException, depth++)
            {
                if (depth > 0) sb.Append("  <- ");
                sb.Append(cur.GetType().Name);
                try
                {
                    sb.Append(BuildExceptionDetail(cur));
                }
                catch
                {
                    // Don't let exception inspection itself throw while logging.
                }
            }

            return sb.ToString();
        }

        private static string BuildExceptionDetail(Exception e)
        {
            switch (e)
            {
                // Reports both the primary and the extended SQLite result codes, and adds the
                // quoted message text only when ExtractInnerDescription accepts it.
                case SqliteException se:
                    string? sqliteDetail = ExtractInnerDescription(se.Message);
                    string sqliteCode = $"(Code {se.SqliteErrorCode} - Extended {se.SqliteExtendedErrorCode}";
                    return sqliteCode + (sqliteDetail != null ? ": " + sqliteDetail + ")" : ")");
                case HttpRequestException httpEx:
                    HttpStatusCode? statusCode = httpEx.StatusCode;
                    // StatusCode is null when no response arrived, so only the HttpRequestError
                    // category is shown.
                    if (statusCode == null)
                        return $" ({httpEx.HttpRequestError})";
                    return $" (HTTP {(int)statusCode} - {httpEx.HttpRequestError})";
                case System.Net.Sockets.SocketException sockEx:
                    return $" ({sockEx.SocketErrorCode})";
                case System.ComponentModel.Win32Exception w32:
                    return $" (Win32 error {w32.NativeErrorCode})";
                case OperationCanceledException:
                    return " (canceled)";
                // UnauthorizedAccessException shares this branch; the HRESULT prints as eight hex
                // digits followed by its label from HResultLabel.
                case IOException:
                case UnauthorizedAccessException:
                    return $" (I/O {e.HResult:X8}{HResultLabel(e.HResult)})";
                default:
                    // No extra detail for other exception types; the type name is still logged.
                    return "";
            }
        }

        /// <summary>Extracts the text between the first and last single quote of an
        /// <c>SqliteException</c> message, if it matches the recognised detail pattern.</summary>
        private static string? ExtractInnerDescription(string message)
        {
            // Because the first and last quotes are taken, a message quoting two names yields
            // everything between them as the candidate; a message with no quote, or only one,
            // returns null.
            int open = message.IndexOf('\'');
            int close = message.LastIndexOf('\'');
            if (open < 0 || close <= open)
                return null;

            string inner = message.Substring(open + 1, close - open - 1);
            if (!FilesystemOrSchemaDetail.IsMatch(inner))
                return null;

            return inner;
        }

        /// <summary>Names the handful of Windows file-system HRESULTs worth recognising on sight;
        /// everything else gets a generic label.</summary>
        private static string HResultLabel(int hr)
        {
            // Casting to uint lets the negative int HRESULTs compare against the unsigned hex
            // literals; any code not listed gets the generic label.
            return (uint)hr switch
            {
                0x80070002 => "File not found",
                0x80070003 => StringTable.PathNotFound(),
                0x80070005 => "Access denied",
                0x80070020 => StringTable.SharingViolation(),
                0x80070021 => StringTable.LockViolation(),
                0x80070050 => StringTable.FileExists(),
                0x80070070 => "Low disk space",
                0x800700B7 => StringTable.AlreadyExists(),
                _ => "CLR failure"
            };
        }

        /// <summary>A stack trace for the caller, or "no stack trace" when the
        /// exception has none to offer — e.g. one constructed outside a throw site.</summary>
        private static string StackTraceText(Exception e) =>
            string.IsNullOrWhiteSpace(e.StackTrace) ? "no stack trace" : "\n" + e.StackTrace;

        private static void Write(string level, string message)
        {
            string stamped = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
            string line = $"[{stamped}] [{level}] {message}";

            EnsureLogDir();
            // Skips the write entirely when setup has never succeeded, so the line is lost rather
            // than raising an exception.
            if (!_logDirEnsured) return;
            try
            {
                lock (_lock)
                {
                    // Opens, appends to and closes the file on every call, so no handle is held
                    // between writes and the log can be read while the app runs.
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Swallow; logging must never throw into callers.
            }
        }

        /// <summary>
        /// Deletes daily log files older than 7 days from the log directory.
        /// Failures per-file are silently skipped — logging must never throw into callers.
        /// </summary>
        private static void PruneOldLogs()
        {
            try
            {
                // Age comes from the file's last write time, not from the date in its name.
                DateTime cutoff = DateTime.Now.AddDays(-7);
                // The wildcard matches only this logger's dated file names, so other files in the
                // folder are never deleted.
                foreach (string file in Directory.GetFiles(LogDirectory, "WelviRo_????-??-??.log"))
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTime < cutoff)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch { /* swallow — prune is best-effort */ }
        }

        /// <summary>
        /// Returns the full path to today's log file (WelviRo_YYYY-MM-DD.log).
        /// </summary>
        public static string GetLogFilePath()
        {
            // Ensuring first means the path sits in an existing folder when setup succeeds; the
            // path is returned either way, and the file may not exist until something is logged
            // today.
            EnsureLogDir();
            return LogFilePath;
        }
    }
}
