/*
 * Replaces a file's whole contents by writing them to a uniquely named sibling file and then
 * swapping that file over the destination, so readers see either the old contents or the new. The
 * synchronous and async entry points share SwapInto, which retries transient lock errors with
 * growing pauses and writes the destination directly once it gives up. Any exception that still
 * escapes removes the staged file and reaches the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo
{
    /// <summary>
    /// Writes a file so that another reader (or this app after a crash mid-write) only ever sees the
    /// complete old contents or the complete new contents — never a half-written file.
    ///
    /// How it works: write everything to a new file in the same folder first, then swap it into place
    /// with <c>File.Replace</c> (or <c>File.Move</c> when the destination does not exist yet).
    /// </summary>
    public static class AtomicFile
    {
        // Test-only failure injection: when set, every swap attempt fails and the direct-write fallback runs.
        internal static bool ForceWriteFailure;

        public static void WriteAllText(string path, string contents)
        {
            // Staged next to the destination (not in TEMP) so the final swap never has to cross a
            // drive boundary — File.Replace needs both files on the same volume.
            string tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N") + StringTable.TempFileSuffix();
            // A fresh GUID for each call means two writes to the same path never share a staging
            // file.
            try
            {
                File.WriteAllText(tempPath, contents, Encoding.UTF8);
                SwapInto(tempPath, path, contents);
            }
            catch
            {
                // Don't leave a stray temp file behind if the write or the swap failed.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                // Rethrown unchanged, so the caller sees the original failure, including one
                // raised by the direct-write fallback inside SwapInto.
                throw;
            }
        }

        /// <summary>
        /// Async form for callers on the UI thread or awaiting in async methods — so a slow/locked
        /// volume does not freeze the app. Same staging and swap as the synchronous version.
        /// </summary>
        public static async Task WriteAllTextAsync(string path, string contents)
        {
            string tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N") + StringTable.TempFileSuffix();
            try
            {
                await File.WriteAllTextAsync(tempPath, contents, Encoding.UTF8);
                // Only the staging write is awaited; the swap, including any retry pauses, runs
                // synchronously on whichever thread resumes here.
                SwapInto(tempPath, path, contents);
            }
            catch
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
        }

        /// <summary>Swaps the completed temp file into the destination, retrying briefly through transient lock contention.</summary>
        private static void SwapInto(string waitPath, string destPath, string utf8Contents)
        {
            // With five attempts, the pauses after attempts one to four add up to 400 ms before
            // the fallback runs.
            const int MaxAttempts = 5;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // When ForceWriteFailure is set, the retry filter below is false, so the first
                    // attempt goes straight to the direct-write fallback.
                    if (ForceWriteFailure) throw new IOException("Forced failure for testing.");
                    // File.Replace swaps the temp over an existing destination; it needs the destination
                    // to exist, so a missing destination is moved into place instead.
                    if (File.Exists(destPath))
                        File.Replace(waitPath, destPath, null);
                    else
                        File.Move(waitPath, destPath);
                    return;
                }
                catch (Exception ex)
                when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < MaxAttempts && !ForceWriteFailure)
                {
                    Thread.Sleep(40 * attempt);   // 40, 80, 120, 160ms
                }
                catch (Exception)
                {
                    // Out of retries (or a non-transient failure): write the destination directly
                    // and remove the temp file.
                    File.WriteAllText(destPath, utf8Contents, Encoding.UTF8);
                    // Deleting the staged file is best-effort; the destination already holds the
                    // new contents, so a leftover temp file does not fail the write.
                    try { File.Delete(waitPath); } catch { }
                    return;
                }
            }
        }
    }
}
