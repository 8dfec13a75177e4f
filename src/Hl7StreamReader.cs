/*
 * Turns a log file into an async stream of Hl7Message values, each with a byte offset.
 * ReadMessagesAsync is the entry point. ReadFileMessagesAsync detects gzip by extension or magic
 * bytes and checks whether the first 64 KB of content holds an MLLP start byte. It then hands the
 * stream to ReadMllpMessagesAsync or ReadLineBasedAsync, and the outer method drops candidates
 * that do not begin a message. The readers rent buffers from the shared ArrayPool and return them
 * in finally blocks, so abandoning enumeration early still releases them. FileContainsHl7 is a
 * separate synchronous check over the first 64K characters.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace WelviRo;

public static class Hl7StreamReader
{
    /// <summary>
    /// MLLP start-block byte. Outside a message every byte before it is ignored, and the position
    /// just after it becomes the message offset.
    /// </summary>
    private const byte S_B = 0x0B;
    /// <summary>
    /// MLLP end-block byte. It closes the current message and is never copied into the message
    /// text.
    /// </summary>
    private const byte E_B = 0x1C;
    /// <summary>
    /// Size of the message buffer rented at the start and again after each oversized message.
    /// </summary>
    private const int InitCap = 65536;   // 64 KB
    /// <summary>
    /// Size of the read buffer and StreamReader buffer, and the point above which message-buffer
    /// growth uses ordinary arrays instead of the pool.
    /// </summary>
    private const int MaxCap = 262144; // 256 KB — oversized messages trigger one-time buffer replacement

    // ---(streaming) ---

    public static async IAsyncEnumerable<Hl7Message> ReadMessagesAsync(
        string path, [EnumeratorCancellation] CancellationToken ct)
    {
        // Counts candidates that fail the start check, such as text before the first message
        // header in line-based files.
        long skipped = 0L;
        await foreach (Hl7Message msg in ReadFileMessagesAsync(path, ct))
        {
            if (IsMessageStartAfterWhitespace(msg.Raw))
                yield return msg;
            else
                skipped++;
        }

        // Reached only after the whole file has been enumerated, so a consumer that stops early
        // produces no log line.
        if (skipped > 0)
        {
            // The final part of the log text is chosen by whether exactly one fragment was
            // skipped.
            AppLogger.Info(Resources2.StringTable.BcG()
                + skipped.ToString(Resources2.StringTable.Fj())
                + Resources2.StringTable.FK()
                + (skipped == 1L ? Resources2.StringTable.BcH() : Resources2.StringTable.Bcg())
                + Resources2.StringTable.Bch());
        }
    }

    // Skips leading whitespace and framing characters, then defers to Hl7Parser.IsMessageStartAt.
    internal static bool IsMessageStartAfterWhitespace(string s)
    {
        // For example, "\x0B\r\nMSH|..." advances idx to 3 before the parser check.
        int idx = 0;
        while (idx < s.Length && (char.IsWhiteSpace(s[idx])
               || s[idx] is '\x00' or '\x0B' or '\x1C' or '\xFEFF'))
            idx++;
        return Hl7Parser.IsMessageStartAt(s.AsSpan(), idx);
    }

    private static async IAsyncEnumerable<Hl7Message> ReadFileMessagesAsync(
        string path, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024, useAsync: true);
        // The header probe runs only when the extension does not match, and it rewinds the stream
        // itself.
        bool isGzip = HasGzipExtension(path) || await HasGzipHeaderAsync(fs, ct);
        fs.Position = 0;

        if (isGzip)
        {
            // Probe the decompressed content for an MLLP start block on a separate stream
            bool mllp;
            // GZipStream cannot seek, so probing consumes decompressed data. A separate handle is
            // decompressed for the probe, and another fresh one for the real read. Offsets in this
            // branch count decompressed bytes.
            await using (var probeFs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true))
            await using (var probeGz = new GZipStream(probeFs, CompressionMode.Decompress))
            {
                mllp = await ContainsByte(probeGz, S_B, 65536, ct);
            }

            await using var rawFs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, useAsync: true);
            await using var gz = new GZipStream(rawFs, CompressionMode.Decompress);
            if (mllp)
            {
                await foreach (Hl7Message msg in ReadMllpMessagesAsync(gz, 0L, ct))
                    yield return msg;
            }
            else
            {
                await foreach (Hl7Message msg in ReadLineBasedAsync(gz, 0L, ct))
                    yield return msg;
            }
            yield break;
        }

        // Only the first 64 KB decides the format, so a start block appearing later leaves the
        // file on the line-based path.
        bool hasStartBlock = await ContainsByte(fs, S_B, 65536, ct);
        // The probe consumed up to 64 KB, so the reader must start again from byte 0.
        if (fs.CanSeek)
            fs.Position = 0;

        if (hasStartBlock)
        {
            await foreach (Hl7Message msg in ReadMllpMessagesAsync(fs, 0L, ct))
                yield return msg;
        }
        else
        {
            await foreach (Hl7Message msg in ReadLineBasedAsync(fs, 0L, ct))
                yield return msg;
        }
    }

    // ---(streaming) ---
    // Reports bytes read via DiskUsageTracker

    /// <summary>
    /// Splits plain-text input into messages at each line that Hl7Parser.IsMessageStartLine
    /// recognizes, yielding each complete Hl7Message with its byte offset.
    /// </summary>
    private static async IAsyncEnumerable<Hl7Message> ReadLineBasedAsync(
        Stream stream, long baseOffset, [EnumeratorCancellation] CancellationToken ct)
    {
        using var reader = new StreamReader(stream,
            Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: MaxCap, leaveOpen: true);
        // Accumulates the lines of the current message, joined by carriage returns.
        var sb = new StringBuilder(16 * 1024); // pre-allocate for typical MSH-based message size
        long msgByteOffset = baseOffset;
        long bytesRead = 0L;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            string? raw = await reader.ReadLineAsync(ct);
            if (raw == null)
            {
                break; // EOF
            }

            // Byte cost of the line: its UTF-8 length plus one for the terminator that
            // ReadLineAsync removed.
            int cr = Encoding.UTF8.GetByteCount(raw) + 1;
            bytesRead += cr;
            DiskUsageTracker.ReportBytesRead(cr);

            // The first line never triggers a yield because the builder is still empty, so any
            // lines before the first start line are prepended to the first message.
            if (Hl7Parser.IsMessageStartLine(raw) && sb.Length > 0)
            {
                yield return new Hl7Message(sb.ToString(), msgByteOffset);

                sb.Clear();
                // Offset of the line just read, which begins the new message. With three 5-byte
                // lines, cost 6 each, the third line gives 18 - 6 = 12.
                msgByteOffset = baseOffset + bytesRead - cr;
            }

            sb.Append(raw);
            sb.Append('\r');
        }

        // Emits the last message, which has no following start line to close it.
        if (sb.Length > 0)
            yield return new Hl7Message(sb.ToString(), msgByteOffset);
    }

    // ---(shared) ---

    private static bool HasGzipExtension(string path)
    {
        // Case-insensitive suffix match against the string from the resource table.
        if (path.EndsWith(Resources2.StringTable.gh(), StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    public static bool FileContainsHl7(string path)
    {
        try
        {
            // Synchronous check that never throws; any failure, including a missing file or
            // corrupt gzip, returns false.
            using var raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] probe = new byte[2];
            int n = raw.Read(probe, 0, 2);
            // 0x1F 0x8B is the gzip magic number. A file shorter than two bytes is gzip only by
            // extension.
            bool isGzip = HasGzipExtension(path) || (n == 2 && probe[0] == 0x1F && probe[1] == 0x8B);
            raw.Position = 0;
            Stream src = isGzip ? new GZipStream(raw, CompressionMode.Decompress) : raw;
            try
            {
                // leaveOpen keeps the reader from closing src; the using on raw and the finally
                // below handle disposal.
                using var sr = new StreamReader(src, Encoding.UTF8, true, 65536, leaveOpen: true);
                char[] buf = new char[65536];
                // A single Read call, so at most 64K characters are examined and possibly fewer.
                int read = sr.Read(buf, 0, buf.Length);
                return Hl7Parser.ContainsMessageStart(new string(buf, 0, read));
            }
            finally { if (isGzip) src.Dispose(); }
        }
        catch { return false; }
    }

    private static async Task<bool> HasGzipHeaderAsync(FileStream fs, CancellationToken ct)
    {
        // Rent may return a larger array, so only the first two slots are read.
        byte[] probe = System.Buffers.ArrayPool<byte>.Shared.Rent(2);
        try
        {
            // Position is reset both before and after the read, so the caller sees the stream at 0
            // whatever the prior state was.
            fs.Position = 0;
            int n = await fs.ReadAsync(probe.AsMemory(0, 2), ct);
            fs.Position = 0;
            bool match = n == 2 && probe[0] == 0x1F && probe[1] == 0x8B;
            return match;
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(probe);
        }
    }

    private static async Task<bool> ContainsByte(Stream s, byte target, int limit, CancellationToken ct)
    {
        // Scans at most limit bytes and returns at the first match. The stream is left partly
        // consumed, so callers must rewind. An empty stream returns false.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            int remaining = limit;
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Caps each read at the remaining budget even if the pool handed back a larger
                // array.
                int chunk = Math.Min(buffer.Length, remaining);
                int read = await s.ReadAsync(buffer.AsMemory(0, chunk), ct);
                if (read <= 0) break;
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] == target)
                        return true;
                }
                remaining -= read;
            }
            return false;
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// MLLP (binary start block) streaming — single pass that tracks byte offsets natively.
    /// Scans the pooled read buffer for the MLLP start block to extract message bounds,
    /// flushing incomplete buffers gracefully at end-of-file if no end block is encountered.
    /// </summary>
    private static async IAsyncEnumerable<Hl7Message> ReadMllpMessagesAsync(
        Stream stream, long baseOffset, [EnumeratorCancellation] CancellationToken ct)
    {
        // Rent a buffer from the shared pool instead of allocating 256KB+ on the Heap.
        byte[] readBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(MaxCap);
        // Bytes of the message being collected. It may be replaced while growing, so it is tracked
        // separately from readBuf.
        byte[] msgBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(InitCap);
        // True while msgBuf belongs to the pool. Only pooled arrays may be returned, both here and
        // in finally.
        bool msgBufFromPool = true;
        int msgLen = 0;

        try
        {
            bool inMessage = false;
            long msgStartByteOffset = 0;
            long totalBytesRead = 0;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // The buffer is refilled each pass. totalBytesRead is added only after the chunk
                // is scanned, so offsets combine it with i.
                int bytesRead = await stream.ReadAsync(readBuf.AsMemory(0, readBuf.Length), ct);
                if (bytesRead <= 0) break;

                DiskUsageTracker.ReportBytesRead(bytesRead);

                for (int i = 0; i < bytesRead; i++)
                {
                    byte b = readBuf[i];

                    // Bytes between messages, such as the carriage return that usually follows an
                    // end block, are dropped until the next start block.
                    if (!inMessage)
                    {
                        if (b == S_B) // MLLP start block
                        {
                            inMessage = true;
                            msgLen = 0;
                            // Example: a start block at index 10 of the second 256 KB chunk gives
                            // offset 262144 + 10 + 1.
                            msgStartByteOffset = baseOffset + totalBytesRead + i + 1;
                        }
                        continue;
                    }

                    // A start byte seen inside a message is not special and is stored as data;
                    // only the end byte closes the message.
                    if (b == E_B) 
                    {
                        inMessage = false;
                        // The text is copied out before yielding, so reusing or replacing msgBuf
                        // afterwards cannot change it.
                        string raw = Encoding.UTF8.GetString(msgBuf, 0, msgLen);
                        yield return new Hl7Message(raw, msgStartByteOffset);

                        // Shrinks a grown buffer back to InitCap so one large message does not
                        // hold a large pooled array for the rest of the file.
                        if (msgBufFromPool && msgBuf.Length > InitCap)
                        {
                            System.Buffers.ArrayPool<byte>.Shared.Return(msgBuf);
                            msgBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(InitCap);
                        }
                        else if (!msgBufFromPool)
                        {
                            msgBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(InitCap);
                            msgBufFromPool = true;
                        }
                        msgLen = 0;
                        continue;
                    }

                    // Append byte to message buffer; grow if needed
                    if (msgLen >= msgBuf.Length)
                    {
                        // Growth doubles the buffer: 64 KB to 128 KB to 256 KB from the pool, then
                        // 512 KB and larger as ordinary arrays. The long type avoids int overflow.
                        long doubleCapacity = msgBuf.Length * 2L;
                        if (doubleCapacity > MaxCap)
                        {
                            byte[] fresh = new byte[doubleCapacity];
                            Buffer.BlockCopy(msgBuf, 0, fresh, 0, msgLen);
                            if (msgBufFromPool) System.Buffers.ArrayPool<byte>.Shared.Return(msgBuf);
                            msgBuf = fresh;
                            msgBufFromPool = false;
                        }
                        else
                        {
                            byte[] fresh = System.Buffers.ArrayPool<byte>.Shared.Rent((int)doubleCapacity);
                            Buffer.BlockCopy(msgBuf, 0, fresh, 0, msgLen);
                            if (msgBufFromPool) System.Buffers.ArrayPool<byte>.Shared.Return(msgBuf);
                            msgBuf = fresh;
                            msgBufFromPool = true;
                        }
                    }
                    msgBuf[msgLen++] = b;
                }
                totalBytesRead += bytesRead;
            }

            // ── EOF FLUSH ──
            // Emit orphan or broken truncated messages gracefully instead of dropping them
            if (inMessage && msgLen > 0)
            {
                // A message with no end block at end of stream is still emitted with its start
                // offset; a bare start block with no data is dropped.
                string raw = Encoding.UTF8.GetString(msgBuf, 0, msgLen);
                yield return new Hl7Message(raw, msgStartByteOffset);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(readBuf);
            // An unpooled oversized buffer is left to the garbage collector.
            if (msgBufFromPool)
                System.Buffers.ArrayPool<byte>.Shared.Return(msgBuf);
        }
    }
}
