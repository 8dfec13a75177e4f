namespace WelviRo;

/// <summary>
/// One advanced-search hit: the grid row, the message text it was matched on and a snippet.
/// </summary>
public sealed record SearchResultItem(MessageRow Row, string Content, string Snippet);
