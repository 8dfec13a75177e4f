/*
 * The main window's texts for opening recent and remote files, read as Properties.Resources.X.
 * Prefixes end where the caller appends a path, host or count.
 */
namespace WelviRo.Properties;

public static class Resources
{
    public const string MainCsFileNotFound = "File not found: ";
    public const string MainCsFileNotFoundTitle = "File not found";
    public const string MainCsNoFilesExist = "None of the files exist any more.";
    public const string MainCsOneFileNotFound = "One file was not found";
    public const string MainCsFilesNotFound = "Some files were not found";
    public const string MainCsSuchAs2 = ", such as:\n\n";
    public const string MainCsDoYouWantToOpen = "\n\nDo you want to open the ";
    public const string MainCsRemainingFile = " remaining file";
    public const string MainCsRemainingFiles = " remaining files";
    public const string MainCsQuestionMark = "?";
    public const string MainCsSomeFilesNotFound = "Some files not found";
    public const string MainCsConnectingTo = "Connecting to ";
    public const string MainCsDownloadingFiles = "Downloading files...";
    public const string MainCsRemoteOpenFailed = "Could not open the files on ";
    public const string MainCsRemoteOpenTitle = "Open remote files";
}
