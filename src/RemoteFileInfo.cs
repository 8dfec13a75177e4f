namespace WelviRo;

/// <summary>
/// A normalized view of a file or directory on a remote server.
/// SSH.NET's <c>SftpFile</c>, FluentFTP's <c>FtpListItem</c>, and a
/// directory itself all get projected into this single shape so
/// the rest of the UI doesn't need to branch on protocol.
/// </summary>
public sealed record RemoteFileInfo(
    string Name,
    string FullPath,
    long Size,
    DateTime Modified,
    bool IsDirectory);
