/*
 * Holds two data records for remote and recent files: a mutable recent-files entry and an
 * immutable remote-file record. The entry's remote fields are stored independently of IsRemote,
 * and nothing here checks them against it. The record's required init properties must all be
 * assigned in the object initializer, or construction fails to compile.
 */
namespace WelviRo;

/// <summary>An entry in the recent files list.</summary>
public sealed class RecentFileEntry
{
    /// <summary>
    /// Path and DisplayName start as empty strings, so an entry built without them still reads as
    /// non-null.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Stays at DateTime's default value until a caller assigns it.
    /// </summary>
    public DateTime LastOpened { get; set; }
    public bool IsRemote { get; set; }

    /// <summary>
    /// For merged/grouped recent-file entries, the full list of local files.
    /// Null for single-file entries.
    /// </summary>
    public List<string>? GroupFiles { get; set; }

    /// <summary>True when this entry represents a grouped/merged open (2+ files).</summary>
    public bool IsGroup => GroupFiles is { Count: > 1 };

    // -- Remote file metadata (populated when IsRemote is true) -------------
    /// <summary>Original remote path, e.g. "/var/reports/radiology_2025-06.txt".</summary>
    public string? RemotePath { get; set; }
    /// <summary>Remote host name or IP address.</summary>
    public string? Host { get; set; }
    /// <summary>Remote port number.</summary>
    public int Port { get; set; }
    /// <summary>Remote protocol used (SFTP or FTP).</summary>
    public RemoteProtocol Protocol { get; set; }
    /// <summary>Username used for authentication.</summary>
    public string? Username { get; set; }
    /// <summary>FTP encryption mode used (None for SFTP).</summary>
    public FtpEncryptionMode FtpEncryption { get; set; }
    /// <summary>Server profile ID that was used to open this file (null = ad-hoc/manual).</summary>
    public string? ProfileId { get; set; }
}

/// <summary>
/// Metadata about a remote file that was opened in the viewer.
/// Carried through from the Connect dialog to MainWindow so the viewer
/// can display the full remote path and clone the connection.
/// </summary>
public sealed class RemoteFileInfo2
{
    /// <summary>
    /// Because these are required, an initializer that omits any of them is a compile error.
    /// </summary>
    public required string LocalPath { get; init; }
    public required string RemotePath { get; init; }
    public required string Host { get; init; }
    /// <summary>
    /// Making the int required forces an explicit port rather than silently leaving zero.
    /// </summary>
    public required int Port { get; init; }
    public required RemoteProtocol Protocol { get; init; }
    public required string Username { get; init; }
    /// <summary>
    /// Not required, so it takes the enum's default value when omitted.
    /// </summary>
    public FtpEncryptionMode FtpEncryption { get; init; }
    /// <summary>
    /// Server profile ID that was used to open this file.
    /// Null when the file was opened via ad-hoc credentials from the Connect dialog.
    /// </summary>
    public string? ProfileId { get; init; }
}
