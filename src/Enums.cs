/*
 * Declares the small value sets shared across the app, each member given an explicit integer
 * starting at zero.
 */
namespace WelviRo;

public enum AppTheme
{
    Light = 0,
    Dark = 1
}

public enum ChangeType
{
    Added = 0,
    Improved = 1,
    Fixed = 2,
    Changed = 3,
    Removed = 4
}

/// <summary>
/// Same is 0, so an unset or default DiffType value means no difference.
/// </summary>
public enum DiffType
{
    Same = 0,
    Modified = 1,
    Added = 2,
    Removed = 3
}

public enum FtpEncryptionMode
{
    None = 0,
    Explicit = 1,
    Implicit = 2
}

public enum Hl7ViewMode
{
    TreeView = 0,
    TableView = 1
}

public enum LicenseType
{
    Trial = 0,
    Registered = 1,
    /// <summary>No licence at all; the start-up gate shows the licence window for it.</summary>
    None = 2
}

public enum MessageDialogIcon
{
    Information = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}

public enum RemoteProtocol
{
    FTP = 0,
    SFTP = 1
}
