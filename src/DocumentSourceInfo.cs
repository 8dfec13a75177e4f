/*
 * Immutable record describing where a document comes from: its local path and save location, two
 * flags, and optional remote connection fields that are left null or zero for local sources.
 */
using System.IO;

namespace WelviRo;

public sealed record DocumentSourceInfo
{
    public string OriginalPath { get; init; } = "";
    public string SaveFileName { get; init; } = "";
    public string Directory { get; init; } = "";

    public bool IsRemote { get; init; }
    public bool WasGzipped { get; init; }

    public string? RemoteHost { get; init; }
    public int RemotePort { get; init; }
    public RemoteProtocol? RemoteProtocol { get; init; }
    public string? RemoteUsername { get; init; }
    public FtpEncryptionMode RemoteFtpEncryption { get; init; }
    public string? RemoteProfileId { get; init; }
    public string[]? RemoteFilePaths { get; init; }

    /// <summary>
    /// Recomputed on each read, so a copy made with a new Directory or SaveFileName gets a matching
    /// path; Path.Combine returns SaveFileName alone when it is rooted.
    /// </summary>
    public string FullSavePath => Path.Combine(Directory, SaveFileName);
}
