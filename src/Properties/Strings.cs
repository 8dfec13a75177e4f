/*
 * Texts of the image viewer, the input dialog and the list converter, read through the alias
 * LangG = WelviRo.Properties.Strings. Prefixes end where the caller appends a name or message.
 */
namespace WelviRo.Properties;

public static class Strings
{
    /// <summary>Separator between joined list items.</summary>
    public const string AppSettingsJsonSourceFallback = ", ";
    public const string ImageViewerErrInvalidBase64 = "The image data is not valid base64.";
    public const string ImageViewerErrLoadFailed = "Could not load the image: ";
    public const string ImageViewerErrDisplayFailed_ = "Could not display the image: ";
    public const string ImageViewerTitleDefault = "Image";
    public const string ImageViewerTitlePrefix = "Image - ";
    public const string ImageViewerStatusSaved = "Saved: ";
    public const string ImageViewerDlgSaveMsgFailed = "Could not save the image: ";
    public const string SettingsDlgTitleConfirm = "Confirm";
    public const string InputDialogMsgEmpty = "Please enter a value.";
}
