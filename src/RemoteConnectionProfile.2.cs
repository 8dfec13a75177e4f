namespace WelviRo;

/// <summary>
/// One saved SFTP/FTP/FTPS connection. Inherits from the user's
/// requirement that the app remembers prior host/port/username/password
/// combinations so re-connecting later doesn't require retyping.
///
/// <para>
/// <b>Why encrypted password is stored alongside plaintext fields:</b>
/// the plaintext host/port/username are needed to populate the connect
/// dialog quickly without decryption. The password is DPAPI-encrypted
/// per-OS-user and can only be unlocked by the same OS user that wrote
/// it. On Windows DPAPI uses the user's password to derive the key, so
/// even another account on the same machine cannot decrypt it.
/// </para>
///
/// <para>
/// <b>TLS-related fields</b> (<see cref="FtpEncryption"/>,
/// <see cref="TrustServerCertificate"/>,
/// <see cref="TrustedCertificateThumbprint"/>) only apply for FTP/FTPS;
/// SFTP has its own mandatory SSH transport.
/// </para>
/// </summary>
public sealed class RemoteConnectionProfile
{
    /// <summary>Stable identifier used by the per-profile secrets registry.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>Display name in the dropdown ("Production SFTP").</summary>
    public string Name { get; set; } = "";

    /// <summary>Wire protocol the profile uses.</summary>
    public RemoteProtocol Protocol { get; set; } = RemoteProtocol.SFTP;

    /// <summary>Hostname or IP.</summary>
    public string Host { get; set; } = "";

    /// <summary>TCP port. SFTP defaults to 22, FTP to 21, FTPS to 990 (implicit).</summary>
    public int Port { get; set; } = 22;

    /// <summary>Login username.</summary>
    public string Username { get; set; } = "";

    /// <summary>FTP(S)-only: which TLS handshake to attempt.</summary>
    public FtpEncryptionMode FtpEncryption { get; set; }

    /// <summary>Base64 DPAPI ciphertext. Empty or null when "Remember password" is off.</summary>
    public string EncryptedPassword { get; set; } = null!;

    /// <summary>True if the user wants the next connection to skip the password prompt.</summary>
    public bool RememberPassword { get; set; }

    /// <summary>UTC stamp of the last successful connect. Used to sort the dropdown.</summary>
    public DateTime LastUsed { get; set; }

    /// <summary>Initial working directory after connect.</summary>
    public string DefaultDirectory { get; set; } = "/";

    /// <summary>
    /// FTPS-only: skip certificate chain validation entirely. Used during
    /// development against self-signed servers; never set this in a
    /// profile that talks to a production endpoint.
    /// </summary>
    public bool TrustServerCertificate { get; set; }

    /// <summary>
    /// FTPS-only: SHA-256 thumbprint of a single certificate the user
    /// has trusted on first connect ("trust on first use"). When set,
    /// the connect dialog reuses it on subsequent handshakes without
    /// re-prompting.
    /// </summary>
    public string? TrustedCertificateThumbprint { get; set; }
}
