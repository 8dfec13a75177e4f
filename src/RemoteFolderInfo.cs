/*
 * Describes one remote directory chosen for a batch transfer, together with its connection
 * details. Callers must set the path, host, port, protocol and username when creating it, and none
 * of the values can change afterwards.
 */
namespace WelviRo;

/// <summary>
/// Represents a remote directory selected for batch file transfer.
/// </summary>
public sealed class RemoteFolderInfo
{
    /// <summary>The remote directory path selected by the user.</summary>
    public required string RemotePath { get; init; }

    /// <summary>Connection metadata for connecting to the remote server.</summary>
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required RemoteProtocol Protocol { get; init; }
    public required string Username { get; init; }
    public FtpEncryptionMode FtpEncryption { get; init; }
    public string? ProfileId { get; init; }
}
