/*
 * Texts of the main window's export and remote save (MainWindow.Legacy.cs). Prefixes and
 * separators meet the counts, names, hosts and paths the callers insert.
 */
namespace WelviRo;

public partial class MainWindow
{
    private const string ExportDefaultFileName = "export";
    private const string ExportCommaDelimitedFileDialogDefaultExtension = ".csv";
    private const string ExportCommaDelimitedFileDialogFilter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
    private const string ExportTempRemoteSubdirectory = "RemoteExport";

    private const string Export_ConfirmLargeExport = "Confirm large export";
    private const string Export_Error = "Export error";
    private const string Export_Exported = "Exported";

    private const string Diag_ExportCountWarningPrefix = "You are about to export ";
    private const string Diag_ExportCountWarningSuffix = " messages.";
    private const string Diag_ExportCountWarningQuestion = " Do you want to continue?";
    private const string Diag_ExportErrorMessagePrefix = "Export failed: ";
    private const string Diag_ExportedBodyPrefix = "Exported ";
    private const string Diag_ExportedBodyToSingleFile = " to ";
    private const string Diag_ExportedBodyToMultipleFilesPrefix = " messages to ";
    private const string Diag_ExportedBodyToMultipleFilesListOpen = " files: ";
    private const string Diag_ExportedBodyToRemoteFilesListOpen = " remote files: ";
    private const string Diag_RemoteExportErrorMessagePrefix = "Remote export failed: ";
    private const string Diag_RemoteExportedToRemotePrefix = " to ";
    private const string Diag_ActivityEventTitle_ExportFilteredRemote = "Exported filtered messages to remote";
    private const string Diag_MessagesTo = " to ";
    private const string Diag_UploadFailedPrefix = "Upload failed: ";
    private const string Diag_RemoteSaveFailed = "Remote save failed";

    private const string Cmn_Exported = "Exported";
    private const string Cmn_Message = "message";
    private const string Cmn_CommaSep = ", ";

    private const string Act_FilesSuffix = " files";
    private const string Act_EventTitle_ExportCommaDelimitedPrefix = "Exported ";

    private const string RemoteSave_StatusConnecting = "Connecting...";
    private const string RemoteSave_StatusUploading = "Uploading...";

    private const string Sep_Slash = "/";
    private const string Sep_HostDirectory = ":";
}
