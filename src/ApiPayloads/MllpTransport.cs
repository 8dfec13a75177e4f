/*
 * Frames text messages with start and end bytes, writes them to a stream, and reads the peer's
 * replies so that each send becomes a classified exchange. ConnectTcpClientAsync opens the socket.
 * SendAckAsync and ExchangeMessageAsync each log leftover frames on the MllpConnection, write
 * through WriteFramedAsync, then read through the connection's A call. Replies are sorted by
 * IsHl7Message, IsNegativeAck and ExtractFirstFields. Those helpers parse segment lines after line
 * endings are normalized to carriage returns, and they return false or nulls on empty text rather
 * than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ApiPayloads;

internal static class MllpTransport
{
    internal const byte VerticalTab = 11;

    internal const byte FileSeparator = 28;

    internal const byte CarriageReturn = 13;

    /// <summary>
    /// A null message is replaced by a resource string before encoding. The frame is the payload
    /// with one start byte and two end bytes, so a 5-byte payload gives an 8-byte array: 11 at
    /// index 0, the payload at 1 to 5, 28 at 6 and 13 at 7.
    /// </summary>
    internal static byte[] FrameMessage(string message)
    {
        byte[] payload = Encoding.UTF8.GetBytes(message ?? Resources2.UiStrings.al());
        byte[] framed = new byte[payload.Length + 3];
        framed[0] = (byte)11;
        Buffer.BlockCopy(payload, 0, framed, 1, payload.Length);
        framed[payload.Length + 1] = (byte)28;
        framed[payload.Length + 2] = (byte)13;
        return framed;
    }

    internal static async Task WriteFramedAsync(Stream stream, string text, global::System.Threading.CancellationToken cancelToken)
    {
        byte[] framed = FrameMessage(text);
        // Flushing before counting means sent bytes are reported only after the whole frame has
        // been handed to the stream.
        await stream.WriteAsync(framed, cancelToken);
        await stream.FlushAsync(cancelToken);
        global::WelviRo.NetworkUsageTracker.ReportBytesSent(framed.Length);
    }

    internal static async Task<TcpClient> ConnectTcpClientAsync(string host, int port, int timeoutSeconds, CancellationToken cancelToken)
    {
        TcpClient client = new TcpClient();
        try
        {
            // Both socket timeouts are set in milliseconds, so a timeoutSeconds of 30 gives 30000.
            client.SendTimeout = timeoutSeconds * 1000;
            client.ReceiveTimeout = timeoutSeconds * 1000;
            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            timeoutSource.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            // The linked source fires on either the caller's token or the timer. The filter turns
            // only a timer-driven cancellation into a SocketException, so a cancellation by the
            // caller still surfaces as OperationCanceledException.
            try
            {
                await client.ConnectAsync(host, port, timeoutSource.Token);
            }
            catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested)
            {
                throw new SocketException(10060);
            }
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    internal static async Task SendAckAsync(Stream stream, MllpConnection connection, int timeoutSeconds, string message, CancellationToken cancelToken)
    {
        WarnIfPendingFrames(connection);
        await WriteFramedAsync(stream, message, cancelToken);
        MllpReadResult reply = await connection.A(timeoutSeconds, global::WelviRo.MllpReadMode.Acknowledgement, cancelToken);
        // A negative reply becomes a NakException. Any other reply text is accepted without
        // further checks.
        if (IsNegativeAck(reply.Text))
        {
            throw new global::WelviRo.NakException(reply.Text);
        }
    }

    internal static async Task<ExchangeResult> ExchangeMessageAsync(Stream stream, MllpConnection connection, int timeoutSeconds, string message, bool awaitAck, CancellationToken cancelToken)
    {
        // The control id is parsed before sending. The stopwatch starts before the write, so the
        // elapsed time covers the send and both reads.
        string controlId = global::WelviRo.Hl7Msh.ParseMshFields(message).ControlId;
        Stopwatch stopwatch = Stopwatch.StartNew();
        WarnIfPendingFrames(connection);
        await WriteFramedAsync(stream, message, cancelToken);
        MllpReadResult first = await connection.A(timeoutSeconds, global::WelviRo.MllpReadMode.Message, cancelToken);
        string ackText = null;
        MllpReadResult? response;
        // When the first frame passes IsHl7Message, it is treated as the acknowledgement, and a
        // second read waits for the real response. Otherwise the first frame is itself the
        // response and ackText stays null.
        if (IsHl7Message(first.Text))
        {
            if (IsNegativeAck(first.Text))
            {
                throw new global::WelviRo.NakException(first.Text);
            }
            ackText = first.Text;
            try
            {
                response = await connection.A(timeoutSeconds, global::WelviRo.MllpReadMode.Message, cancelToken);
            }
            catch (TimeoutException)
            {
                response = null;
            }
            catch (ExchangeAbortedException)
            {
                response = null;
            }
        }
        else
        {
            response = first;
        }
        // Elapsed time is taken before any acknowledgement is written back, so that write is not
        // counted in the timing.
        TimeSpan elapsed = stopwatch.Elapsed;
        if (!response.HasValue)
        {
            ValueTuple<string, string> ackFields = ExtractFirstFields(ackText ?? Resources2.UiStrings.al());
            string item = ackFields.Item1;
            string item2 = ackFields.Item2;
            return new ExchangeResult(global::WelviRo.ExchangeOutcome.AcknowledgedOnly, ackText, null, elapsed, controlId, null, null, item, item2, true, true, false, null);
        }
        MllpReadResult valueOrDefault = response.GetValueOrDefault();
        bool isMessage = global::WelviRo.Hl7Parser.IsMessageStartLine(valueOrDefault.Text);
        bool ackSent = false;
        string hl7Issue = null;
        // The response is acknowledged only when the caller asked for it and the response starts
        // with a message start line.
        if (awaitAck && isMessage)
        {
            try
            {
                await WriteFramedAsync(stream, AckBuilder.CreateAck(valueOrDefault.Text), cancelToken);
                ackSent = true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                hl7Issue = ex.Message;
                global::WelviRo.AppLogger.Warn(Resources2.UiStrings.Bcj() + global::WelviRo.AppLogger.Describe(ex));
            }
        }
        global::WelviRo.MshFields mshFields4 = global::WelviRo.Hl7Msh.ParseMshFields(valueOrDefault.Text);
        ValueTuple<string, string> responseFields = ExtractFirstFields(valueOrDefault.Text);
        string item3 = responseFields.Item1;
        string item4 = responseFields.Item2;
        return new ExchangeResult(global::WelviRo.ExchangeOutcome.Responded, ackText, valueOrDefault.Text, elapsed, controlId, mshFields4.MsgType, mshFields4.ControlId, item3, item4, isMessage, valueOrDefault.Complete, ackSent, hl7Issue);
    }

    /// <summary>
    /// When the count from A() is above zero, a warning is logged. Its wording changes when the
    /// count is exactly one.
    /// </summary>
    private static void WarnIfPendingFrames(MllpConnection connection)
    {
        int pending = connection.A();
        if (pending > 0)
        {
            global::WelviRo.AppLogger.Warn($"{Resources2.UiStrings.aax()}{pending}{Resources2.UiStrings.aaY()}{(pending == 1 ? Resources2.UiStrings.aaZ() : Resources2.UiStrings.aay())}{Resources2.UiStrings.aaz()}");
        }
    }

    /// <summary>
    /// Only the first field of the matching segment decides, so text without such a segment is
    /// never negative.
    /// </summary>
    internal static bool IsNegativeAck(string text)
    {
        return IsNakCode(ExtractFirstFields(text).Item1);
    }

    internal static bool IsNakCode(string code)
    {
        // Null or empty codes are not negative. Otherwise the code must equal one of four resource
        // codes, ignoring case.
        if (string.IsNullOrEmpty(code))
        {
            return false;
        }
        return code.Equals(Resources2.UiStrings.hX(), global::System.StringComparison.OrdinalIgnoreCase) || code.Equals(Resources2.UiStrings.aBA(), global::System.StringComparison.OrdinalIgnoreCase) || code.Equals(Resources2.UiStrings.aBa(), global::System.StringComparison.OrdinalIgnoreCase) || code.Equals(Resources2.UiStrings.kL(), global::System.StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsHl7Message(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        global::WelviRo.MshFields mshFields = global::WelviRo.Hl7Msh.ParseMshFields(text);
        // When the header gives a message type, only its first component is compared, so a type
        // "X^Y" is checked as "X".
        if (!string.IsNullOrEmpty(mshFields.MsgType))
        {
            return mshFields.MsgType.Split('^')[0].Trim().Equals(Resources2.UiStrings.Ho(), global::System.StringComparison.OrdinalIgnoreCase);
        }
        bool result = false;
        // With no header type, every non-empty line must be at least three characters long and
        // start with one of five allowed prefixes. The result is true only if some line has the
        // hv() prefix, so input with no lines gives false.
        string[] array = global::WelviRo.Hl7LineEndings.Normalize(text).Split('\r', global::System.StringSplitOptions.RemoveEmptyEntries);
        string[] array2 = array;
        foreach (string line in array2)
        {
            if (line.Length < 3)
            {
                return false;
            }
            string value = line.Substring(0, 3);
            if (value.Equals(Resources2.UiStrings.hv(), global::System.StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            else if (!value.Equals(Resources2.UiStrings.GS(), global::System.StringComparison.OrdinalIgnoreCase) && !value.Equals(Resources2.UiStrings.hx(), global::System.StringComparison.OrdinalIgnoreCase) && !value.Equals(Resources2.UiStrings.iA(), global::System.StringComparison.OrdinalIgnoreCase) && !value.Equals(Resources2.UiStrings.aBB(), global::System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return result;
    }

    internal static ValueTuple<string, string> ExtractFirstFields(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new ValueTuple<string, string>(null, null);
        }
        // The field separator is read from the message itself rather than assumed.
        global::WelviRo.Hl7EncodingCharacters hl7EncodingCharacters = global::WelviRo.Hl7EncodingCharacters.FromMessage(text);
        string[] array = global::WelviRo.Hl7LineEndings.Normalize(text).Split('\r', global::System.StringSplitOptions.RemoveEmptyEntries);
        string[] array2 = array;
        foreach (string line in array2)
        {
            // Only the first line starting with the hv() prefix plus the separator is used. A
            // split of "seg", " X " and "" returns ("X", null), because trimmed empty fields and
            // missing fields become null.
            if (line.StartsWith(Resources2.UiStrings.hv() + hl7EncodingCharacters.FieldSeparator, global::System.StringComparison.OrdinalIgnoreCase))
            {
                string[] array3 = line.Split(hl7EncodingCharacters.FieldSeparator);
                string text2 = ((array3.Length > 1) ? array3[1].Trim() : Resources2.UiStrings.al());
                string text3 = ((array3.Length > 2) ? array3[2].Trim() : Resources2.UiStrings.al());
                return new ValueTuple<string, string>((text2.Length > 0) ? text2 : null, (text3.Length > 0) ? text3 : null);
            }
        }
        return new ValueTuple<string, string>(null, null);
    }
}
