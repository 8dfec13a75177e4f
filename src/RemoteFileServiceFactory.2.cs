namespace WelviRo;

/// <summary>
/// Factory for creating IRemoteFileService instances based on protocol type.
/// </summary>
public static class RemoteFileServiceFactory
{
    public static IRemoteFileService Create(RemoteProtocol protocol)
    {
        return protocol switch
        {
            RemoteProtocol.FTP  => new FtpRemoteFileService(),
            RemoteProtocol.SFTP => new SftpRemoteFileService(),
            _ => throw new ArgumentException($"Unknown protocol: {protocol}")
        };
    }
}
