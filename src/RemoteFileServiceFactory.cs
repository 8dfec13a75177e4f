/*
 * Maps a RemoteProtocol value to a new, not-yet-connected service instance. Any value other than
 * FTP or SFTP throws ArgumentException.
 */
using System;
using static WelviRo.LocalizedText;

namespace WelviRo;

/// <summary>
/// Creates the appropriate IRemoteFileService implementation based on the selected protocol.
/// </summary>
public static class RemoteFileServiceFactory
{
    public static IRemoteFileService Create(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.FTP => new FtpRemoteFileService(),
        RemoteProtocol.SFTP => new SftpRemoteFileService(),
        _ => throw new ArgumentException(Sl($"Unsupported remote protocol: {protocol}", $"Protocolo remoto não suportado: {protocol}"))
    };
}
