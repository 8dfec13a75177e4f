/*
 * Writes stored HL7 messages to one or more text files and estimates how big such an export will
 * be. Both ExportAsync overloads take messages one at a time, strip the MLLP framing characters
 * with Sanitize, and write each message as a line. A running byte count starts a new file whenever
 * the next message would push the current one past the size limit. The first file uses the given
 * path, and later files get a numbered suffix. EstimateExportSizeAsync sums the same per-message
 * byte count, so EstimateFileCount and FormatBytes can describe an export before it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo
{
    /// <summary>
    /// Dedicated HL7 file writer for the export feature.
    /// Streams messages from SQLite and splits output into ~800 MB files.
    /// Handles large exports (multi-GB) without loading everything into memory.
    /// </summary>
    public sealed class Hl7FileWriter
    {
    /// <summary>
    /// The split threshold shared by the export loops and EstimateFileCount is 800 × 1024 × 1024 =
    /// 838,860,800 bytes.
    /// </summary>
    private const long VbFileSizeLimit = 800L * 1024 * 1024; // 800 MB per file
        private const char VerticalTab = (char)0x0B; // VT — MLLP start block
        private const char FileSeparator = (char)0x1C; // FS — MLLP end block
        /// <summary>
        /// Output files are UTF-8 with no byte order mark at the start.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Exports HL7 messages matching the given criteria to files.
        /// Streams from SQLite so memory stays low regardless of file count.
        /// </summary>
        /// <param name="repository">SQLite repository for querying</param>
        /// <param name="basePath">Base file path (e.g., "C:\output\HL7_Export.hl7")</param>
        /// <param name="query">FTS5 query filter (null = all messages)</param>
        /// <param name="msgType">Message type filter: "RECV", "SENT", or null for both</param>
        /// <param name="progress">Progress reporting callback</param>
        /// <param name="ct">Cancellation token</param>
        public async Task<string[]> ExportAsync(
            SqliteRepository repository,
            string basePath,
            string? query,
            string? msgType,
            IProgress<ExportProgress>? progress,
            CancellationToken ct)
        {
            // A null query is passed on as an empty string, here and to the stream below. When
            // nothing matches, the method returns an empty array before any file is created.
            long vmTotal = await repository.CountMatchesAsync(query ?? "", msgType, ct);
            if (vmTotal == 0)
                return Array.Empty<string>();

            var vmOutputFiles = new List<string>();
            // The directory, stem and extension are only used to build the names of the second and
            // later files. The first file always uses basePath exactly as given.
            string? vmDirectoryF = Path.GetDirectoryName(basePath) ?? "";
            string vmFileName = Path.GetFileNameWithoutExtension(basePath);
            string vmExtension = Path.GetExtension(basePath);
            // A base path with no extension still gives rollover files a ".hl7" extension.
            if (string.IsNullOrEmpty(vmExtension)) vmExtension = ".hl7";

            // The file index counts files opened so far and picks the next name. The size counter
            // holds the estimated bytes in the open file and goes back to zero on each rotation.
            int vmFileIndex = 0;
            int vmMessageCount = 0;
            long vmCurrentFileSize = 0;
            StreamWriter? vmCurrentWriter = null;

            try
            {
                var vmMessages = repository.StreamRawMessagesAsync(query ?? "", msgType, ct);
                await foreach (var vmEntry in vmMessages)
                {
                    var vmRaw = vmEntry.Raw;
                    // This checks the token on every message as well as passing it to the stream,
                    // so a cancel takes effect between two writes.
                    ct.ThrowIfCancellationRequested();

                    // The size comes from the raw text before Sanitize runs, plus 2 for the line
                    // terminator. Any VT or FS characters are therefore counted even though they
                    // are not written.
                    int vmBytes = Encoding.UTF8.GetByteCount(vmRaw) + 2;

                    // The current-size > 0 guard means an empty file never rotates. A message
                    // larger than the limit is written alone into a fresh file, and the next
                    // message rotates. For example, at 799 MB a 2 MB message gives 801 MB > 800
                    // MB, so a new file opens.
                    if (vmCurrentWriter is null || (vmCurrentFileSize + vmBytes > VbFileSizeLimit && vmCurrentFileSize > 0))
                    {
                        if (vmCurrentWriter is not null)
                        {
                            await vmCurrentWriter.FlushAsync();
                            vmCurrentWriter.Dispose();
                        }

                        // Index 0 writes to basePath. Index 1 gives "HL7_Export_2.hl7", index 2
                        // gives "HL7_Export_3.hl7", and so on, in basePath's directory.
                        string vmFilePath = vmFileIndex == 0
                            ? basePath
                            : Path.Combine(vmDirectoryF, $"{vmFileName}_{vmFileIndex + 1}{vmExtension}");

                        vmOutputFiles.Add(vmFilePath);
                        // Append is false, so an existing file with the same name is overwritten.
                        vmCurrentWriter = new StreamWriter(vmFilePath, false, Utf8NoBom);
                        vmCurrentFileSize = 0;
                        vmFileIndex++;
                    }

                    string vmLine = Sanitize(vmRaw);
                    await vmCurrentWriter.WriteLineAsync(vmLine);

                    vmCurrentFileSize += vmBytes;
                    vmMessageCount++;

                    // Each message reports the count written so far, the expected total, the
                    // number of files opened and the path of the file being written.
                    progress?.Report(new ExportProgress(
                        vmMessageCount,
                        (int)vmTotal,
                        vmOutputFiles.Count,
                        vmOutputFiles.Count > 0 ? vmOutputFiles[vmOutputFiles.Count - 1] : basePath));
                }
            }
            catch
            {
                // On failure the open file is closed here, and a second error while closing does
                // not replace the one that ended the loop.
                try { vmCurrentWriter?.Dispose(); } catch { }
                vmCurrentWriter = null;
                throw;
            }
            finally
            {
                // The open file is flushed and closed even when cancellation or an
                // exception ends the loop, so files written up to that point stay on disk.
                if (vmCurrentWriter is not null)
                {
                    await vmCurrentWriter.FlushAsync();
                    vmCurrentWriter.Dispose();
                }
            }

            return vmOutputFiles.ToArray();
        }

        /// <summary>
        /// Exports HL7 messages from a streaming reader to files.
        /// Streams from SQLite/FTS5 so memory stays low regardless of file count.
        /// </summary>
        /// <param name="messages">Async enumerable of (rowid, raw) messages</param>
        /// <param name="totalCount">Total message count for progress reporting</param>
        /// <param name="basePath">Base file path (e.g., "C:\output\HL7_Export.hl7")</param>
        /// <param name="progress">Progress reporting callback</param>
        /// <param name="ct">Cancellation token</param>
        public async Task<string[]> ExportAsync(
            IAsyncEnumerable<(long RowId, string Raw)> messages,
            long totalCount,
            string basePath,
            IProgress<ExportProgress>? progress,
            CancellationToken ct)
        {
            // totalCount only controls this early return and the progress total. The loop itself
            // runs until the enumerable ends, whatever this count says.
            if (totalCount == 0)
                return Array.Empty<string>();

            var vmOutputFiles = new List<string>();
            string? vmDirectoryF = Path.GetDirectoryName(basePath) ?? "";
            string vmFileName = Path.GetFileNameWithoutExtension(basePath);
            string vmExtension = Path.GetExtension(basePath);
            if (string.IsNullOrEmpty(vmExtension)) vmExtension = ".hl7";

            int vmFileIndex = 0;
            int vmMessageCount = 0;
            long vmCurrentFileSize = 0;
            StreamWriter? vmCurrentWriter = null;

            try
            {
                // WithCancellation passes ct to the caller's async enumerator, which this method
                // does not create itself.
                await foreach (var vmEntry in messages.WithCancellation(ct))
                {
                    var vmRaw = vmEntry.Raw;
                    ct.ThrowIfCancellationRequested();

                    // Track bytes written to current file
                    int vmBytes = Encoding.UTF8.GetByteCount(vmRaw) + 2; // +2 for \r\n

                    // Open the first file, or rotate to a new file if limit exceeded
                    if (vmCurrentWriter is null || (vmCurrentFileSize + vmBytes > VbFileSizeLimit && vmCurrentFileSize > 0))
                    {
                        // Flush and close current file
                        if (vmCurrentWriter is not null)
                        {
                            await vmCurrentWriter.FlushAsync();
                            vmCurrentWriter.Dispose();
                        }

                        // If first file was full, append index to name
                        string vmFilePath = vmFileIndex == 0
                            ? basePath
                            : Path.Combine(vmDirectoryF, $"{vmFileName}_{vmFileIndex + 1}{vmExtension}");

                        vmOutputFiles.Add(vmFilePath);
                        vmCurrentWriter = new StreamWriter(vmFilePath, false, Utf8NoBom);
                        vmCurrentFileSize = 0;
                        vmFileIndex++;
                    }

                    // Write the message
                    string vmLine = Sanitize(vmRaw);
                    await vmCurrentWriter.WriteLineAsync(vmLine);

                    vmCurrentFileSize += vmBytes;
                    vmMessageCount++;

                    // Report progress
                    progress?.Report(new ExportProgress(
                        vmMessageCount,
                        (int)totalCount,
                        vmOutputFiles.Count,
                        vmOutputFiles.Count > 0 ? vmOutputFiles[vmOutputFiles.Count - 1] : basePath));
                }
            }
            catch
            {
                // On failure the open file is closed here, and a second error while closing does
                // not replace the one that ended the loop.
                try { vmCurrentWriter?.Dispose(); } catch { }
                vmCurrentWriter = null;
                throw;
            }
            finally
            {
                // Close the last file
                if (vmCurrentWriter is not null)
                {
                    await vmCurrentWriter.FlushAsync();
                    vmCurrentWriter.Dispose();
                }
            }

            return vmOutputFiles.ToArray();
        }

        /// <summary>
        /// Calculates total bytes needed to export the matching messages.
        /// Streams all matching rows and sums their byte lengths.
        /// </summary>
        public async Task<long> EstimateExportSizeAsync(
            SqliteRepository repository,
            string? query,
            string? msgType,
            CancellationToken ct)
        {
            // Stream messages and compute actual byte size (no row cap).
            long vmTotalBytes = 0;
            // Each message adds the same raw UTF-8 length + 2 that the export loops use, so the
            // total is in the same units as the rotation threshold.
            var vmMessages = repository.StreamRawMessagesAsync(query ?? "", msgType, ct);
            await foreach (var vmEntry in vmMessages)
            {
                var vmRaw = vmEntry.Raw;
                ct.ThrowIfCancellationRequested();
                vmTotalBytes += Encoding.UTF8.GetByteCount(vmRaw) + 2; // +2 for \r\n
            }
            return vmTotalBytes;
        }

        /// <summary>
        /// Gets how many output files will be generated for the given byte size.
        /// </summary>
        public static int EstimateFileCount(long totalSizeBytes)
        {
            // Zero or negative sizes mean no files, and anything up to the limit fits in one.
            if (totalSizeBytes <= 0)
                return 0;
            if (totalSizeBytes <= VbFileSizeLimit)
                return 1;
            // The result is rounded up. For example, 2,000,000,000 bytes / 838,860,800 ≈ 2.38,
            // which gives 3 files.
            return (int)Math.Ceiling((double)totalSizeBytes / VbFileSizeLimit);
        }

        /// <summary>
        /// Formats byte count into human-readable string.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] vmSuffixes = { "B", "KB", "MB", "GB", "TB" };
            double vmLength = bytes;
            int vmOrder = 0;
            // The value is divided by 1024 until it drops below 1024 or the largest suffix is
            // reached. For example, 1536 becomes "1.5 KB", and 5 × 1024⁵ stays at "5120 TB".
            // Negative values never enter the loop and print in B.
            while (vmLength >= 1024 && vmOrder < vmSuffixes.Length - 1)
            {
                vmOrder++;
                vmLength /= 1024;
            }
            // The "0.##" format drops trailing zeros and shows at most two decimals, so 1,048,576
            // prints as "1 MB".
            return $"{vmLength:0.##} {vmSuffixes[vmOrder]}";
        }
        private static string Sanitize(string vmRaw)
        {
            // When neither framing character appears, the same string instance is returned with no
            // copy made.
            if (vmRaw.IndexOf('\x0B') < 0 && vmRaw.IndexOf('\x1C') < 0)
                return vmRaw;

            var sb = new StringBuilder(vmRaw.Length);
            // Only VT and FS are dropped. Every other character, including CR and LF, is copied in
            // order.
            foreach (char ch in vmRaw)
            {
                switch (ch)
                {
                    case VerticalTab: continue;  // Remove VT (message start)
                    case FileSeparator: continue;  // Remove FS (message end)
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

    }

}
