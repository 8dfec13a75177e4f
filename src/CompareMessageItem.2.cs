namespace WelviRo;

/// <summary>
/// Represents a message in the Compare dropdown list.
/// </summary>
public sealed class CompareMessageItem
{
    /// <summary>
    /// The source document containing this message.
    /// </summary>
    public required DocumentViewModel Document { get; init; }

    /// <summary>
    /// The message row data.
    /// </summary>
    public required MessageRow Message { get; init; }

    /// <summary>
    /// Gets the tab title from the source document.
    /// </summary>
    public string TabTitle => Document.Title;

    /// <summary>
    /// Gets the message info for display (row number and message type).
    /// </summary>
    public string MessageInfo => $"Msg #{Message.RowNumber} ({Message.MsgType ?? "Unknown"})";

    /// <summary>
    /// Gets the message ID for loading.
    /// </summary>
    public long MessageId => Message.Id;

    /// <summary>
    /// Gets the database path for loading.
    /// </summary>
    public string? DatabasePath => Document.DatabasePath;

    /// <summary>
    /// Gets the document ID for management.
    /// </summary>
    public string DocumentId => Document.DocumentId;
}
