/*
 * Tests MLLP framing, sending, acknowledgement and request-response exchange over loopback TCP.
 * Peer starts a listener on a free port, serves one accepted connection with the given callback
 * and stops listening when that callback ends. It returns the port together with a task that each
 * test awaits after disposing its client, so assertions and exceptions raised on the peer side
 * fail the test. Connect opens the client through MllpTransport and wraps its stream in a
 * MessageReader. The same stream and reader then go to every send or exchange call on that
 * connection. A frame is 0x0B, the UTF-8 message, then 0x1C 0x0D.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ApiPayloads;
using WelviRo;

namespace WelviRo.Tests;

// MLLP send, exchange and receive over 127.0.0.1. The peer in each test reads frames with the
// program's reader and answers through MllpTransport. AckBuilder cannot run here (its control id
// format is a hidden text), so replies are built from the same members it uses.
public class MllpTests
{
    /// <summary>
    /// C1 in MSH-10 is the control id that the replies built below name as acknowledged.
    /// </summary>
    private const string Adt = "MSH|^~\\&|SND|SF|RCV|RF|20260101120000||ADT^A01|C1|P|2.5\rPID|1||123";

    /// <summary>
    /// Built once and shared; it acknowledges C1, matching Adt.
    /// </summary>
    private static readonly string Ack = Reply(UiStrings.Ho() + "^A01", UiStrings.hW(), "C1");

    // A reply whose type and acknowledgement code come from the program's own members.
    private static string Reply(string type, string code, string ackedId) =>
        "MSH|^~\\&|RCV|RF|SND|SF|20260101120001||" + type + "|R9|P|2.5\r"
        + UiStrings.hv() + "|" + code + "|" + ackedId;

    /// <summary>
    /// Port 0 lets the system pick a free port. The listener is started before Run, so a client can
    /// connect even before AcceptTcpClientAsync is reached.
    /// </summary>
    private static (int Port, Task Served) Peer(Func<NetworkStream, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        async Task Run()
        {
            try
            {
                // Only one client is accepted, so any reconnect by the code under test would fail
                // the test.
                using var client = await listener.AcceptTcpClientAsync();
                await serve(client.GetStream());
            }
            finally { listener.Stop(); }
        }
        return (port, Run());
    }

    private static async Task<(TcpClient Client, NetworkStream Stream, MessageReader Reader)> Connect(int port)
    {
        var client = await MllpTransport.ConnectTcpClientAsync("127.0.0.1", port, 5, CancellationToken.None);
        var stream = client.GetStream();
        return (client, stream, new MessageReader(stream));
    }

    [Fact]
    public async Task SentMessageArrivesFramedAndTheAckIsRead()
    {
        byte[]? received = null;
        var (port, served) = Peer(async s =>
        {
            var bytes = new List<byte>();
            var buf = new byte[1];
            // Reads one byte at a time until the last two bytes are 0x1C 0x0D, so exactly one
            // frame is captured and nothing past it. If the client closes first, the loop ends
            // with whatever arrived.
            while (bytes.Count < 2 || bytes[^2] != 0x1C || bytes[^1] != 0x0D)
            {
                if (await s.ReadAsync(buf) == 0) break;
                bytes.Add(buf[0]);
            }
            received = bytes.ToArray();
            // The reply is needed, because SendAckAsync waits for it before returning.
            await MllpTransport.WriteFramedAsync(s, Ack, CancellationToken.None);
        });
        var (client, stream, reader) = await Connect(port);
        // Disposing the client before awaiting served lets the peer's reads end if the exchange
        // fails.
        using (client)
            await MllpTransport.SendAckAsync(stream, reader, 5, Adt, CancellationToken.None);
        await served;
        // Expected bytes are 0x0B, then the UTF-8 of Adt, then 0x1C 0x0D, with nothing extra.
        Assert.Equal(new byte[] { 0x0B }.Concat(Encoding.UTF8.GetBytes(Adt)).Concat(new byte[] { 0x1C, 0x0D }), received);
    }

    [Fact]
    public async Task BatchKeepsOneConnection()
    {
        var seen = new List<string>();
        var (port, served) = Peer(async s =>
        {
            var reader = new MllpConnection(s);
            for (int i = 0; i < 2; i++)
            {
                var msg = await reader.A(5, MllpReadMode.Message, CancellationToken.None);
                seen.Add(msg.Text);
                await MllpTransport.WriteFramedAsync(s, Ack, CancellationToken.None);
            }
        });
        var (client, stream, reader) = await Connect(port);
        using (client)
        {
            await MllpTransport.SendAckAsync(stream, reader, 5, Adt, CancellationToken.None);
            // The second message (control id C2) reuses the stream and reader; Peer accepts only
            // one client, so both messages must travel on that one connection.
            await MllpTransport.SendAckAsync(stream, reader, 5, Adt.Replace("|C1|", "|C2|"), CancellationToken.None);
        }
        await served;
        Assert.Equal(new[] { Adt, Adt.Replace("|C1|", "|C2|") }, seen);
    }

    [Fact]
    public async Task NegativeAckRaisesNakException()
    {
        // Same shape as Ack but with a different acknowledgement code.
        string nak = Reply(UiStrings.Ho() + "^A01", UiStrings.hX(), "C1");
        var (port, served) = Peer(async s =>
        {
            await new MllpConnection(s).A(5, MllpReadMode.Message, CancellationToken.None);
            await MllpTransport.WriteFramedAsync(s, nak, CancellationToken.None);
        });
        var (client, stream, reader) = await Connect(port);
        using (client)
        {
            var ex = await Assert.ThrowsAsync<NakException>(
                () => MllpTransport.SendAckAsync(stream, reader, 5, Adt, CancellationToken.None));
            // NakDetails carries the whole reply text, not just its code.
            Assert.Equal(nak, ex.NakDetails);
        }
        await served;
        // The positive code makes IsNegativeAck false even when the type has no trigger event.
        Assert.False(MllpTransport.IsNegativeAck(Reply(UiStrings.Ho(), UiStrings.hW(), "C1")));
    }

    [Fact]
    public async Task ExchangeReturnsTheResponseThatFollowsTheAck()
    {
        // ACK and response arrive in one write; the response carries an error code for another id.
        string ack = Ack;
        string response = Reply("ORU^R01", UiStrings.aBA(), "X7");
        var (port, served) = Peer(async s =>
        {
            var reader = new MllpConnection(s);
            await reader.A(5, MllpReadMode.Message, CancellationToken.None);
            // Both frames go out in one write, so the client has to split them itself.
            byte[] both = MllpTransport.FrameMessage(ack).Concat(MllpTransport.FrameMessage(response)).ToArray();
            await s.WriteAsync(both);
        });
        var (client, stream, reader) = await Connect(port);
        ExchangeResult result;
        using (client)
            result = await MllpTransport.ExchangeMessageAsync(stream, reader, 5, Adt, false, CancellationToken.None);
        await served;

        Assert.Equal(ExchangeOutcome.Responded, result.Outcome);
        Assert.Equal(ack, result.Acknowledgement);
        Assert.Equal(response, result.Response);
        // SentControlId is read from Adt's MSH-10 (C1), and ResponseControlId from the reply's
        // MSH-10, which Reply always sets to R9.
        Assert.Equal(("C1", "ORU^R01", "R9"), (result.SentControlId, result.ResponseMessageType, result.ResponseControlId));
        Assert.True(result.ResponseComplete && result.LooksLikeHl7);
        // The mismatch is X7, named by the response, against the sent C1.
        Assert.True(result.ResponseIsError && result.ControlIdMismatch);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExchangeWhenThePeerClosesAfterTheAck(bool partialResponse)
    {
        string ack = Ack;
        var (port, served) = Peer(async s =>
        {
            await new MllpConnection(s).A(5, MllpReadMode.Message, CancellationToken.None);
            await MllpTransport.WriteFramedAsync(s, ack, CancellationToken.None);
            if (partialResponse)
                await s.WriteAsync(new byte[] { 0x0B }.Concat(Encoding.UTF8.GetBytes("MSH|^~\\&|half")).ToArray());
        });
        var (client, stream, reader) = await Connect(port);
        using (client)
        {
            var result = await MllpTransport.ExchangeMessageAsync(stream, reader, 5, Adt, false, CancellationToken.None);
            Assert.Equal(ack, result.Acknowledgement);
            // Partial text still counts as Responded, with ResponseComplete false. Without it the
            // outcome is AcknowledgedOnly and ResponseComplete is true.
            Assert.Equal(partialResponse ? ExchangeOutcome.Responded : ExchangeOutcome.AcknowledgedOnly, result.Outcome);
            Assert.Equal(partialResponse ? "MSH|^~\\&|half" : null, result.Response);
            Assert.Equal(!partialResponse, result.ResponseComplete);
        }
        await served;
    }

    [Fact]
    public async Task PeerClosingBeforeTheAckIsALostConnection()
    {
        // The peer never writes a reply; when its callback returns, the connection closes.
        var (port, served) = Peer(s => new MllpConnection(s).A(5, MllpReadMode.Message, CancellationToken.None));
        var (client, stream, reader) = await Connect(port);
        // ThrowsAnyAsync also accepts subclasses of IOException.
        using (client)
            await Assert.ThrowsAnyAsync<IOException>(
                () => MllpTransport.SendAckAsync(stream, reader, 5, Adt, CancellationToken.None));
        await served;
    }

    [Fact]
    public async Task ReaderJoinsFramesSplitAcrossReadsAndQueuesExtraFrames()
    {
        var (port, served) = Peer(async s =>
        {
            var reader = new MllpConnection(s);
            Assert.Equal(new MllpReadResult(Adt, true), await reader.A(5, MllpReadMode.Message, CancellationToken.None));
            Assert.Equal(1, reader.A());
            Assert.Equal("second", (await reader.A(5, MllpReadMode.Message, CancellationToken.None)).Text);
        });
        // A raw client with NoDelay, plus the pauses below, sends each piece as its own write so
        // the reader sees split frames.
        using var client = new TcpClient { NoDelay = true };
        await client.ConnectAsync(IPAddress.Loopback, port);
        var s = client.GetStream();
        byte[] frame = MllpTransport.FrameMessage(Adt);
        // Pieces: the start byte alone, part of the message, the rest without end bytes, then the
        // end bytes joined to a whole second frame.
        foreach (var part in new[] { frame[..1], frame[1..20], frame[20..^2], frame[^2..].Concat(MllpTransport.FrameMessage("second")).ToArray() })
        {
            await s.WriteAsync(part);
            await Task.Delay(50);
        }
        await served;
    }

    [Fact]
    public async Task ConnectingToAClosedPortFails()
    {
        // Takes a free port and stops listening right away, so nothing accepts connections on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await Assert.ThrowsAnyAsync<SocketException>(
            () => MllpTransport.ConnectTcpClientAsync("127.0.0.1", port, 5, CancellationToken.None));
    }
}
