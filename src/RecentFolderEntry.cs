/*
 * Holds one recently opened remote folder together with the connection details needed to browse it
 * again. All members are plain settable properties, so a JSON serializer can fill them.
 */
using System.Diagnostics.CodeAnalysis;

namespace WelviRo;

/// <summary>
/// Represents a recently accessed remote folder.
/// Contains connection metadata needed to browse the folder.
/// </summary>
public sealed class RecentFolderEntry
{
    /// <summary>The remote path (e.g. "/exports/hl7/inbound").</summary>
    public string Path { get; set; } = "";

    /// <summary>User-facing display name (e.g. "prod-server:/exports/hl7/inbound").</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Timestamp when the folder was last accessed.</summary>
    public DateTime LastOpened { get; set; }

    /// <summary>Connection metadata for reconnecting to this folder.</summary>
    public bool IsRemote { get; set; }
    /// <summary>
    /// Host, Username and ProfileId default to null and Port to zero until they are set.
    /// </summary>
    public string? Host { get; set; }
    public int Port { get; set; }
    public RemoteProtocol Protocol { get; set; }
    public string? Username { get; set; }
    public FtpEncryptionMode FtpEncryption { get; set; }
    public string? ProfileId { get; set; }
}
