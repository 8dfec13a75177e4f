/*
 * Reads HL7 messages from a file, plain or gzip-compressed, and yields them one at a time as an
 * async stream. ReadMessagesAsync treats the file as gzip if the path ends in .gz or it starts
 * with the gzip magic bytes. It then scans up to the first 64 KiB of (decompressed) data for a VT
 * byte to choose between MLLP framing and line-based splitting at "MSH|" segments. Because a
 * GZipStream cannot be rewound, the gzip path probes through one freshly opened stream and reads
 * through another. Both readers report consumed bytes to DiskUsageTracker and tag each message
 * with a start offset in the decompressed data; callers here always pass baseOffset 0.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo
{
    public static class Hl7StreamReader
    {
        /// <summary>
        /// MLLP start-of-block byte; a message body begins right after it.
        /// </summary>
        private const byte VT = 0x0B;
        /// <summary>
        /// MLLP end-of-block byte; it ends the body being accumulated.
        /// </summary>
        private const byte FS = 0x1C;
        /// <summary>
        /// Size of the format probe and of the initial accumulator for one MLLP message.
        /// </summary>
        private const int SmallBufferSize = 65536;
        /// <summary>
        /// Size of the MLLP read buffer, and the cap above which accumulator growth switches from
        /// pooled to plain arrays.
        /// </summary>
        private const int MaxPooledBufferSize = 262144;

        public static async IAsyncEnumerable<Hl7Message> ReadMessagesAsync(
            string path,
            [EnumeratorCancellation] CancellationToken ct)
        {
            await using var rawFs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1024 * 1024, useAsync: true);

            // The extension test short-circuits, so the magic-byte check reads the file only when
            // the name lacks .gz.
            var looksGzipped = IsGzipPath(path) || await LooksLikeGzipAsync(rawFs, ct);
            rawFs.Position = 0;
            if (looksGzipped)
            {
                bool hasMllp;
                await using (var probeFs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: SmallBufferSize, useAsync: true))
                await using (var probeGzip = new GZipStream(probeFs, CompressionMode.Decompress))
                {
                    // Scans up to 64 KiB of decompressed bytes for VT. The probe streams are
                    // disposed before reading starts, so the real read gets a new decompressor
                    // from the beginning of the file.
                    hasMllp = await StreamContainsByteAsync(probeGzip, VT, SmallBufferSize, ct);
                }

                await using var gzipFs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 1024 * 1024, useAsync: true);
                await using var gzip = new GZipStream(gzipFs, CompressionMode.Decompress);
                if (hasMllp)
                {
                    await foreach (var msg in ReadMllpStreamAsync(gzip, 0, ct))
                        yield return msg;
                }
                else
                {
                    await foreach (var msg in ReadTextFallbackStreamAsync(gzip, 0, ct))
                        yield return msg;
                }
            }
            else
            {
                // This scan consumes up to 64 KiB of rawFs, which is why the position is rewound
                // before the chosen reader starts.
                var isMllp = await StreamContainsByteAsync(rawFs, VT, SmallBufferSize, ct);
                if (rawFs.CanSeek) rawFs.Position = 0;
                if (isMllp)
                {
                    await foreach (var msg in ReadMllpStreamAsync(rawFs, 0, ct))
                        yield return msg;
                }
                else
                {
                    await foreach (var msg in ReadTextFallbackStreamAsync(rawFs, 0, ct))
                        yield return msg;
                }
            }
        }

        private static bool IsGzipPath(string path)
        {
            return path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<bool> LooksLikeGzipAsync(FileStream fs, CancellationToken ct)
        {
            var buf = ArrayPool<byte>.Shared.Rent(2);
            try
            {
                fs.Position = 0;
                var read = await fs.ReadAsync(buf.AsMemory(0, 2), ct);
                fs.Position = 0;
                // Gzip data begins with 1F 8B. A file shorter than two bytes yields read < 2 and
                // counts as not gzip.
                return read == 2 && buf[0] == 0x1F && buf[1] == 0x8B;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buf);
            }
        }

        private static async Task<bool> StreamContainsByteAsync(Stream s, byte target, int maxBytes, CancellationToken ct)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(SmallBufferSize);
            try
            {
                int remaining = maxBytes;
                while (remaining > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // Rent can hand back a larger array than asked for, so the cap on remaining
                    // keeps the scan within maxBytes.
                    int toRead = Math.Min(buffer.Length, remaining);
                    int bytesRead = await s.ReadAsync(buffer.AsMemory(0, toRead), ct);
                    // End of stream before maxBytes means the target was not found in the whole
                    // input.
                    if (bytesRead <= 0) break;
                    for (int i = 0; i < bytesRead; i++)
                    {
                        if (buffer[i] == target) return true;
                    }
                    remaining -= bytesRead;
                }
                return false;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Byte-level state machine: bytes outside a VT…FS frame are skipped, and bytes inside are
        /// copied into accumBuf until FS closes the frame and its UTF-8 text is yielded.
        /// </summary>
        private static async IAsyncEnumerable<Hl7Message> ReadMllpStreamAsync(
            Stream stream,
            long baseOffset,
            [EnumeratorCancellation] CancellationToken ct)
        {
            var readBuf = ArrayPool<byte>.Shared.Rent(MaxPooledBufferSize);
            var accumBuf = ArrayPool<byte>.Shared.Rent(SmallBufferSize);
            bool accumIsPooled = true;
            int accumCount = 0;
            bool inMessage = false;
            long msgStartOffset = 0;
            long bytesRead = 0;

            try
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    int read = await stream.ReadAsync(readBuf.AsMemory(0, readBuf.Length), ct);
                    if (read <= 0) break;
                    DiskUsageTracker.ReportBytesRead(read);

                    for (int i = 0; i < read; i++)
                    {
                        byte b = readBuf[i];
                        if (!inMessage)
                        {
                            if (b == VT)
                            {
                                inMessage = true;
                                accumCount = 0;
                                // Offset of the first body byte. For example, with 1000 bytes from
                                // earlier reads and VT at i = 5, the message starts at 1006.
                                msgStartOffset = baseOffset + bytesRead + i + 1;
                            }
                            continue;
                        }

                        if (b == FS)
                        {
                            inMessage = false;
                            var text = Encoding.UTF8.GetString(accumBuf, 0, accumCount);
                            // GetString has already copied the bytes, so resetting accumBuf after
                            // the consumer resumes cannot alter the yielded text.
                            yield return new Hl7Message(text, msgStartOffset);
                            // Reset back to small buffer if it grew during this message
                            if (accumIsPooled)
                            {
                                // After a message that forced a pooled buffer to grow, it is
                                // swapped back to a 64 KiB rental so one large message does not
                                // keep a large buffer for the rest of the stream.
                                if (accumBuf.Length > SmallBufferSize)
                                {
                                    ArrayPool<byte>.Shared.Return(accumBuf);
                                    accumBuf = ArrayPool<byte>.Shared.Rent(SmallBufferSize);
                                }
                            }
                            else
                            {
                                // An unpooled oversized array is simply dropped for the garbage
                                // collector and replaced by a pooled rental.
                                accumBuf = ArrayPool<byte>.Shared.Rent(SmallBufferSize);
                                accumIsPooled = true;
                            }
                            accumCount = 0;
                            continue;
                        }

                        if (accumCount >= accumBuf.Length)
                        {
                            // Capacity doubles: 65536 → 131072 → 262144 stay pooled; the next
                            // step, 524288, exceeds the cap and becomes a plain array that must
                            // not be returned to the pool.
                            int newSize = accumBuf.Length * 2;
                            if (newSize > MaxPooledBufferSize)
                            {
                                var big = new byte[newSize];
                                Buffer.BlockCopy(accumBuf, 0, big, 0, accumCount);
                                if (accumIsPooled)
                                    ArrayPool<byte>.Shared.Return(accumBuf);
                                accumBuf = big;
                                accumIsPooled = false;
                            }
                            else
                            {
                                var grown = ArrayPool<byte>.Shared.Rent(newSize);
                                Buffer.BlockCopy(accumBuf, 0, grown, 0, accumCount);
                                if (accumIsPooled)
                                    ArrayPool<byte>.Shared.Return(accumBuf);
                                accumBuf = grown;
                                accumIsPooled = true;
                            }
                        }
                        accumBuf[accumCount++] = b;
                    }
                    // Advanced only after the chunk, so offsets computed inside the loop are chunk
                    // start plus i.
                    bytesRead += read;
                }

                // An unterminated final frame is still yielded if it has content; a trailing VT
                // with no body is dropped.
                if (inMessage && accumCount > 0)
                {
                    var text = Encoding.UTF8.GetString(accumBuf, 0, accumCount);
                    yield return new Hl7Message(text, msgStartOffset);
                }
            }
            finally
            {
                // Runs also when the consumer stops enumerating early, so rentals are returned
                // either way.
                ArrayPool<byte>.Shared.Return(readBuf);
                if (accumIsPooled)
                    ArrayPool<byte>.Shared.Return(accumBuf);
            }
        }

        // Avoids matching MSH| directly on the full file string, which thrashes RAM.
        // Builds one message at a time and only converts it to string when a new MSH| starts. No massive object allocations.
        private static async IAsyncEnumerable<Hl7Message> ReadTextFallbackStreamAsync(
            Stream stream,
            long baseOffset,
            [EnumeratorCancellation] CancellationToken ct)
        {
            // leaveOpen leaves disposal of the stream to the caller, and BOM detection may
            // override UTF-8.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: MaxPooledBufferSize, leaveOpen: true);
            var sb = new StringBuilder(16 * 1024);
            long currentMsgStart = baseOffset;
            long currentBytesReadRelative = 0;

            while (!reader.EndOfStream)
            {
                ct.ThrowIfCancellationRequested();
                
                // ReadLineAsync splits on CR, LF or CRLF and strips the terminator, so HL7's
                // CR-separated segments come back one per line.
                string? line = await reader.ReadLineAsync();
                if (line == null)
                    break;

                // Offset bookkeeping counts each line as its UTF-8 length plus one terminator
                // byte; "PID|1" counts as 6.
                int lineBytes = Encoding.UTF8.GetByteCount(line) + 1;
                currentBytesReadRelative += lineBytes;
                DiskUsageTracker.ReportBytesRead(lineBytes);

                if (line.StartsWith("MSH|", StringComparison.Ordinal))
                {
                    // Lines before the first MSH| are kept and become part of the first message,
                    // whose start stays at baseOffset.
                    if (sb.Length > 0)
                    {
                        yield return new Hl7Message(sb.ToString(), currentMsgStart);
                        sb.Clear();
                        // Start of the new message is the byte count before this MSH line. For
                        // example, 120 earlier bytes plus a 40-byte MSH line give a relative count
                        // of 160, so the start is 160 − 40 = 120.
                        currentMsgStart = baseOffset + currentBytesReadRelative - lineBytes;
                    }
                }
                sb.Append(line);
                // Rejoins segments with CR, the HL7 segment separator, no matter which line ending
                // the file used.
                sb.Append('\r');
            }

            // The last message has no following MSH| to trigger it, so it is flushed here.
            if (sb.Length > 0)
            {
                yield return new Hl7Message(sb.ToString(), currentMsgStart);
            }
        }
    }
}
