/*
 * Stores one saved remote file server connection: protocol, host and port, user name, the password
 * in encrypted form, start directory and certificate trust choices, defaulting to SFTP on port 22
 * at the root directory.
 */
namespace WelviRo;

/// <summary>
/// Saved profile for a remote HL7 source endpoint
/// </summary>
public sealed class RemoteConnectionProfile
{
    /// <summary>
    /// Each new profile gets its own GUID string as key.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public RemoteProtocol Protocol { get; set; } = RemoteProtocol.SFTP;
    public FtpEncryptionMode FtpEncryption { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 22;
    public string Username { get; set; } = string.Empty;
    public string EncryptedPassword { get; set; } = string.Empty;
    public bool RememberPassword { get; set; }
    public string DefaultDirectory { get; set; } = "/";
    public DateTime LastUsed { get; set; }
    public bool TrustServerCertificate { get; set; } = false;
    public string? TrustedCertificateThumbprint { get; set; }
}
