/*
 * Pairs a message row with the open document it came from, and exposes the document title, a row
 * label and the database path and document id used to load that message for side-by-side
 * comparison.
 */
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

/// <summary>
/// Represents a message that can be compared, including the document it belongs to.
/// </summary>
public sealed class CompareMessageItem
{
    private readonly DocumentViewModel? _document;
    private readonly MessageRow? _message;

    public required DocumentViewModel Document
    {
        get => _document!;
        init => _document = value;
    }

    public required MessageRow Message
    {
        get => _message!;
        init => _message = value;
    }

    public string TabTitle => Document.Title;
    /// <summary>
    /// Falls back to a fixed UiStrings text when the message type is null.
    /// </summary>
    public string MessageInfo => $"{UiStrings.aRZ()}{Message.RowNumber}{UiStrings.aJ()}{Message.MsgType ?? UiStrings.aQa()}{UiStrings.ai()}";
    public long MessageId => Message.Id;
    public string DatabasePath => Document.DatabasePath;
    public string DocumentId => Document.DocumentId;
}
