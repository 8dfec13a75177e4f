/*
 * Texts read as Strings.X: the licence window, the structure comparison windows, the message
 * list's copy, export, paging and delete commands and the document's status lines. The DataCol_*
 * names are the grid's sort member paths (MessageRow properties); *_Fmt texts take the arguments
 * their callers pass; prefixes and suffixes meet the count, name or path the caller inserts.
 */
namespace WelviRo;

public static class Strings
{
    // Licence window
    public const string Title_LicenseActivation = "License activation (version ";
    /// <summary>
    /// Closes the parenthesis that Title_LicenseActivation opens, with the version inserted between
    /// them.
    /// </summary>
    public const string Suffix_Close = ")";
    public const string Suffix_Excl = "!";
    public const string Status_Registered = "Registered";
    public const string Prefix_LicensedTo = "Licensed to: ";
    public const string Btn_Continue = "Continue";
    public const string Title_TrialExpired = "Trial expired";
    public const string Status_TrialExpired = "Your trial period has ended.";
    public const string Status_Trial = "Trial";
    /// <summary>
    /// The one-day case has its own full text, while the plural form is a suffix after the count,
    /// so 5 becomes "5 days remaining".
    /// </summary>
    public const string Status_TrialDayRemaining = "1 day remaining";
    public const string Status_TrialDaysRemaining = " days remaining";
    public const string Error_AdminEmailRequired = "Please enter your email address.";
    public const string Error_LicensePasswordRequired = "Please enter your password.";
    public const string Error_LicenseActivationFailed = "License activation failed.";
    public const string Error_LicenseImportFailed = "License import failed.";
    /// <summary>
    /// Both confirmation prefixes end in a space so the licensee name can be appended directly.
    /// </summary>
    public const string Msg_LicenseActivation = "License activated for ";
    public const string LicenseImportedSuccess = "License imported for ";
    public const string Msg_TrialExpiredContact = "Your trial has expired. Please contact us for a license.";
    public const string Msg_ExitAppConfirm = "The trial has expired. Exit the application?";
    public const string Title_ImportLicense = "Import license";
    /// <summary>
    /// File dialog filters alternate a description and a pattern separated by bars, so this one
    /// offers two choices; the extension constant below includes its leading dot.
    /// </summary>
    public const string LicenseFileFilter = "License files (*.lic)|*.lic|All files (*.*)|*.*";
    public const string LicenseFileExtension = ".lic";

    // Structure comparison
    public const string structurecompare_export_title = "Export comparison";
    /// <summary>
    /// Offers JSON and text; the cmn_ext_* constants carry the matching extensions with their dots.
    /// </summary>
    public const string structurecompare_export_filter = "JSON files (*.json)|*.json|Text files (*.txt)|*.txt";
    public const string structurecompare_exportfailed = "Export failed: ";
    public const string structurecompare_pdf_title = "Comparison PDF";
    public const string structurecompare_pdffailed = "PDF failed: ";
    public const string cmn_ext_json = ".json";
    public const string cmn_ext_txt = ".txt";
    public const string cmn_ext_pdf = ".pdf";
    public const string Compare_MarkerDiffers = "Differs";
    public const string Compare_MarkerOnlyInSource = "Only in source";
    public const string Compare_MarkerOnlyInCompareTo = "Only in compare-to";
    public const string Compare_MarkerNote = "Note";
    /// <summary>
    /// The trailing space separates the title from whatever the caller appends after it.
    /// </summary>
    public const string Compare_LoadedExampleTitle = "Example ";

    // Message list: columns, sorting, copy and export
    public const string DataCol_Original = "RowNumber";
    /// <summary>
    /// Each DataCol_* value names a MessageRow property, so renaming a property without changing
    /// its value here breaks sorting on that column; the row number column maps to RowNumber and
    /// MSH-7 maps to Msh7.
    /// </summary>
    public const string DataCol_MsgType = "MsgType";
    public const string DataCol_ControlId = "ControlId";
    public const string DataCol_Name = "PatientName";
    public const string DataCol_PatientId = "PatientId";
    public const string DataCol_File = "File";
    public const string DataCol_Timestamp = "Msh7";
    /// <summary>
    /// Header texts shown to the user, in the same column order as the DataCol_* member paths.
    /// </summary>
    public const string Col_Hash = "#";
    public const string Col_MessageType = "Message type";
    public const string Col_ControlId = "Control ID";
    public const string Col_Name = "Name";
    public const string Col_PatientId = "Patient ID";
    public const string Col_File = "File";
    public const string Col_Msh7 = "MSH-7";
    public const string Csv_Separator = ",";
    public const string Common_RowsSeparator = "";
    /// <summary>
    /// Singular and plural suffixes start with a space, so "Copied " + 3 + " rows" + " to
    /// clipboard" gives "Copied 3 rows to clipboard".
    /// </summary>
    public const string Common_Row = " row";
    public const string Common_Rows = " rows";
    public const string Common_To = " to ";
    public const string Common_ToClipboardSuffix = " to clipboard";
    /// <summary>
    /// Closes the quote opened by DataCol_RemoveColumn_Named_Prefix, so a column called Name gives
    /// "Remove column 'Name'".
    /// </summary>
    public const string Common_QuoteCloseSuffix = "'";
    public const string DataCol_CopySelected_Copied_Prefix = "Copied ";
    public const string DataCol_CopySelected_Failed = "Copy failed";
    public const string DataCol_CopySelected_Log = "Copying the selected rows failed";
    public const string DataCol_Export_Title = "Export rows";
    /// <summary>
    /// The All files entry lets any file be chosen, and .csv is the default extension.
    /// </summary>
    public const string DataCol_Export_Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
    public const string DataCol_Export_DefaultExt = ".csv";
    public const string DataCol_Export_DefaultFileName = "messages.csv";
    public const string DataCol_Export_Exported_Prefix = "Exported ";
    public const string DataCol_Export_Log = "Exporting rows failed";
    public const string Export_CouldNotWriteFilePrefix = "Could not write the file: ";
    public const string DataCol_RemoveColumn_Generic = "Remove column";
    public const string DataCol_RemoveColumn_Named_Prefix = "Remove column '";
    public const string DataCol_Copy_Single = "Copy message";
    public const string DataCol_Copy_Multiple_Prefix = "Copy ";
    public const string DataCol_Paste_NoMessages = "The clipboard holds no HL7 messages.";

    // Paging, raw copy and delete
    public const string PageBoxBlank = "";
    /// <summary>
    /// Comma and space are two alternative separators for the page box text.
    /// </summary>
    public const string PageBoxSeparator = ",";
    public const string PageBoxAltSeparator = " ";
    public const string GoToPageFailed = "Go to page failed";
    public const string PageErrorStatus = "Page error: ";
    public const string ErrorStatus = "Error: ";
    public const string RawContentNotAvailable = "Raw content not available";
    public const string RawMessageContentCopiedToClipboard = "Raw message content copied to clipboard";
    /// <summary>
    /// Starts in lower case, so it is meant to follow text the caller puts before it.
    /// </summary>
    public const string RawMessagesCopiedToClipboard = "raw messages copied to clipboard";
    public const string ConfirmDelete = "Confirm delete";
    /// <summary>
    /// Lower-case phrases meant to sit inside a confirmation sentence built by the caller.
    /// </summary>
    public const string DeleteAllMessagesAboveThisOne = "delete all messages above this one";
    public const string DeleteAllMessagesBelowThisOne = "delete all messages below this one";
    public const string DeleteAllMessagesExcept = "Delete all messages except this one?";
    public const string DeleteAllMessagesExceptFiltered = "Delete all filtered messages except this one?";
    /// <summary>
    /// Ends in a space so the message id can follow.
    /// </summary>
    public const string QDeleteThisMessageId = "Delete message ";
    public const string DeleteMessageUpper = "Delete Message";

    // Document status lines
    public const string Status_Counting = "Counting...";
    public const string Status_Deleting = "Deleting";
    public const string MessagesCount_Empty = "No messages";
    public const string MessagesCount_NoMatches = "No matches";
    /// <summary>
    /// N0 formats with group separators and no decimals, so 12345 gives "12,345 messages" under a
    /// culture that groups with commas.
    /// </summary>
    public const string MessagesCount_Of = "{0:N0} messages";
    public const string Error_NoRowsSelected = "No rows selected.";
    public const string Error_NoValidSelected = "No valid messages selected.";
    /// <summary>
    /// The placeholders appear as {1} then {0}, so argument 0 is the selection size: arguments 10
    /// and 8 give "Deleted 8 of 10 selected messages."
    /// </summary>
    public const string Delete_Deleted_Fmt = "Deleted {1} of {0} selected messages.";
    /// <summary>
    /// Argument 0 is the kept count and argument 1 the deleted count, so 3 and 97 give "Kept 3
    /// messages, deleted 97."
    /// </summary>
    public const string DeleteInv_Operation_Done = "Kept {0} messages, deleted {1}.";
    public const string Delete_Progress = "Deleting: ";
    public const string EditField_Title = "Edit field";
    public const string EditField_Updating = "Updating field: ";
    /// <summary>
    /// Argument 0 is the number of messages changed; the (s) covers both singular and plural.
    /// </summary>
    public const string EditField_Updated_Fmt = "Field updated in {0} message(s).";
    public const string PhiRemove_Title = "Remove PHI";
    public const string PhiRemove_First = "Loading messages";
    public const string PhiRemove_Processing_Fmt = "Removing PHI:";
    public const string PhiRemove_Done = "Done";

    // Ribbon
    public const string ShowTheRibbon = "Show the ribbon";
    /// <summary>
    /// Pairs with ShowTheRibbon; the two texts describe opposite actions.
    /// </summary>
    public const string HideTheRibbon = "Hide the ribbon";
}
