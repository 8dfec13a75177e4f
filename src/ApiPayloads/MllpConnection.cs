/*
 * Reads MLLP frames (0x0B payload 0x1C 0x0D) from one stream for MllpTransport. Bytes outside a
 * frame are skipped. A read can bring in more than one frame; the extra frames wait in a queue,
 * and A() reports how many are waiting before the next message is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ApiPayloads;

/// <summary>
/// One received frame. Complete is false when the end bytes never came: the read timed out or the
/// peer closed while the frame was open, and Text holds what had arrived.
/// </summary>
internal readonly record struct MllpReadResult(string Text, bool Complete);

/// <summary>
/// The peer closed the connection before a reply arrived. It is an IOException, so the send loop
/// treats it as a lost connection.
/// </summary>
internal sealed class ExchangeAbortedException : IOException
{
    public ExchangeAbortedException(string message) : base(message) { }
}

internal class MllpConnection
{
    private readonly Stream _stream;
    private readonly byte[] _buffer = new byte[8192];
    private readonly Queue<string> _frames = new();
    private readonly MemoryStream _current = new();
    private bool _inFrame;

    internal MllpConnection(Stream stream) => _stream = stream;

    /// <summary>Frames already received that no read has taken yet.</summary>
    internal int A() => _frames.Count;

    /// <summary>
    /// Returns the next frame. When timeoutSeconds (Timeout.Infinite: no limit) pass without one, a TimeoutException is thrown;
    /// in Message mode a frame that had begun is returned incomplete instead. When the peer closes
    /// first, an ExchangeAbortedException is thrown; in Message mode a begun frame is returned
    /// incomplete. A cancel by the caller surfaces as OperationCanceledException.
    /// </summary>
    internal async Task<MllpReadResult> A(int timeoutSeconds, global::WelviRo.MllpReadMode mode, CancellationToken cancelToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        timeout.CancelAfter(timeoutSeconds == Timeout.Infinite ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(timeoutSeconds));
        while (_frames.Count == 0)
        {
            int read;
            try
            {
                read = await _stream.ReadAsync(_buffer, timeout.Token);
            }
            catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested)
            {
                if (mode == global::WelviRo.MllpReadMode.Message && _inFrame)
                    return TakePartial();
                throw new TimeoutException($"No MLLP reply within {timeoutSeconds} s.");
            }
            if (read == 0)
            {
                if (mode == global::WelviRo.MllpReadMode.Message && _inFrame)
                    return TakePartial();
                throw new ExchangeAbortedException("The peer closed the connection before replying.");
            }
            global::WelviRo.NetworkUsageTracker.ReportBytesReceived(read);
            Collect(_buffer.AsSpan(0, read));
        }
        return new MllpReadResult(_frames.Dequeue(), true);
    }

    private void Collect(ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
        {
            if (!_inFrame)
            {
                // The carriage return after the end byte, and anything else between frames, is skipped.
                if (b == MllpTransport.VerticalTab)
                {
                    _inFrame = true;
                    _current.SetLength(0);
                }
            }
            else if (b == MllpTransport.FileSeparator)
            {
                _inFrame = false;
                _frames.Enqueue(Encoding.UTF8.GetString(_current.GetBuffer(), 0, (int)_current.Length));
            }
            else
            {
                _current.WriteByte(b);
            }
        }
    }

    private MllpReadResult TakePartial()
    {
        _inFrame = false;
        return new MllpReadResult(Encoding.UTF8.GetString(_current.GetBuffer(), 0, (int)_current.Length), false);
    }
}
