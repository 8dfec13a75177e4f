using System.Net;
using System.Net.Sockets;
using System.Text;
using ApiPayloads;
using WelviRo;

namespace WelviRo.Tests;

// MLLP receive over 127.0.0.1 through the program's frame reader.
public class MllpTests
{
    private const string Adt = "MSH|^~\\&|SND|SF|RCV|RF|20260101120000||ADT^A01|C1|P|2.5\rPID|1||123";

    private static byte[] Frame(string text) =>
        new byte[] { 0x0B }.Concat(Encoding.UTF8.GetBytes(text)).Concat(new byte[] { 0x1C, 0x0D }).ToArray();

    [Fact]
    public async Task ReaderJoinsFramesSplitAcrossReadsAndQueuesExtraFrames()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        async Task Serve()
        {
            using var peer = await listener.AcceptTcpClientAsync();
            listener.Stop();
            var reader = new MllpConnection(peer.GetStream());
            Assert.Equal(new MllpReadResult(Adt, true), await reader.A(5, MllpReadMode.Message, CancellationToken.None));
            Assert.Equal(1, reader.A());
            Assert.Equal("second", (await reader.A(5, MllpReadMode.Message, CancellationToken.None)).Text);
        }
        var served = Serve();
        using var client = new TcpClient { NoDelay = true };
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var s = client.GetStream();
        byte[] frame = Frame(Adt);
        foreach (var part in new[] { frame[..1], frame[1..20], frame[20..^2], frame[^2..].Concat(Frame("second")).ToArray() })
        {
            await s.WriteAsync(part);
            await Task.Delay(50);
        }
        await served;
    }
}
