/*
 * The frame reader SendWindow keeps per connection; the reading is done by ApiPayloads.MllpConnection.
 */
using System.Net.Sockets;

namespace WelviRo;

/// <summary>What MllpTransport waits for: the acknowledgement of a send, or any message of an exchange.</summary>
internal enum MllpReadMode
{
    Acknowledgement,
    Message,
}

internal sealed class MessageReader : ApiPayloads.MllpConnection
{
    public MessageReader(NetworkStream stream) : base(stream) { }
}
