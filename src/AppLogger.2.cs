/*
 * Provides process-wide text logging through static methods that build a timestamped entry and
 * append it to the file under a lock. The first write creates the log directory and deletes logs
 * older than seven days. If that setup fails, the entry is dropped and the next call tries setup
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace WelviRo
{
    /// <summary>
    /// Writes a daily file under LocalApplicationData\WelviRo\Logs. Every failure is swallowed, so
    /// logging never throws to callers.
    /// </summary>
    public static class AppLogger
    {
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelviRo", "Logs");
        /// <summary>
        /// The date is fixed when the class initializes, so a session running past midnight keeps
        /// writing to the file named for its start day.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(
            LogDirectory,
            $"welviro-{DateTime.Now:yyyy-MM-dd}.log");
        private static readonly object _lock = new();
        /// <summary>
        /// Read outside the lock as a fast path. The lock and the second check stop two threads
        /// from running setup together.
        /// </summary>
        private static bool _initialized;
        private static void EnsureInitialized()
        {
            if (_initialized) return;
            lock (_lock)
            {
                if (_initialized) return;
                try
                {
                    Directory.CreateDirectory(LogDirectory);
                    CleanupOldLogs();
                    _initialized = true;
                }
                catch
                {
                    // Silently ignore logging setup failures
                }
            }
        }
        public static void Info(string message)
        {
            Log("INFO", message);
        }
        public static void Warn(string message)
        {
            Log("WARN", message);
        }
        public static void Error(string message)
        {
            Log("ERROR", message);
        }
        public static void Error(string context, Exception ex)
        {
            // Keeps only the exception type name and message. Fatal also records stack traces and
            // inner exceptions.
            Log("ERROR", $"{context}: {ex.GetType().Name}: {ex.Message}");
        }
        public static void Fatal(string context, Exception ex)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var entry = $"[{timestamp}] [FATAL] {context}\n" +
                        $"Exception: {ex.GetType().FullName}\n" +
                        $"Message: {ex.Message}\n" +
                        $"Stack Trace:\n{ex.StackTrace}";

            // Walks the whole InnerException chain with one block per level, so a wrapper around
            // an IOException yields the outer block plus one inner block.
            Exception? inner = ex.InnerException;
            while (inner != null)
            {
                entry += $"\n--- Inner Exception ---\n" +
                         $"Exception: {inner.GetType().FullName}\n" +
                         $"Message: {inner.Message}\n" +
                         $"Stack Trace:\n{inner.StackTrace}";
                inner = inner.InnerException;
            }
            // The entry is built before setup, so a setup failure only discards it.
            EnsureInitialized();
            if (!_initialized) return;

            try
            {
                lock (_lock)
                {
                    // A blank line separates each fatal entry from what follows.
                    File.AppendAllText(LogFilePath, entry + Environment.NewLine + Environment.NewLine);
                }
            }
            catch
            {
                // Silently ignore logging failures
            }
        }
        private static void Log(string level, string message)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var line = $"[{timestamp}] [{level}] {message}";
            EnsureInitialized();
            if (!_initialized) return;
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Silently ignore logging failures
            }
        }
        private static void CleanupOldLogs()
        {
            try
            {
                // Age is judged by each file's last write time, not by the date in its name.
                var cutoff = DateTime.Now.AddDays(-7);
                var logFiles = Directory.GetFiles(LogDirectory, "welviro-*.log");
                foreach (var file in logFiles)
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTime < cutoff)
                    {
                        // A failed delete is ignored, so one locked file does not stop the rest
                        // from being removed.
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch
            {
                // Silently ignore cleanup failures
            }
        }
        public static string GetLogFilePath()
        {
            // Creates the directory first, so the path shown in the fatal message points to an
            // existing folder when setup succeeds.
            EnsureInitialized();
            return LogFilePath;
        }
    }
}
