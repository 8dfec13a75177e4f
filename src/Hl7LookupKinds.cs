/*
 * The kinds the code lookup works with: the page a target opens, the group a search hit falls in,
 * the kind of a suggestion row, what one press of Escape did, and the status codes a table value
 * row may carry.
 */
namespace WelviRo;

/// <summary>The kind of page a <see cref="Hl7LookupTarget"/> opens.</summary>
public enum Hl7LookupKind
{
    Home,
    Segments,
    DataTypes,
    Tables,
    Events,
    Segment,
    Element,
    /// <summary>A whole field is the element page of its field: the same kind, so a field link and the
    /// element link of that field compare equal and open the same page.</summary>
    Field = Element,
    DataType,
    Table,
    MessageType,
    Event,
    Structure,
    Search,
}

/// <summary>The group a search hit is listed under; results are shown in this order.</summary>
public enum Hl7LookupGroup
{
    Segments,
    Fields,
    DataTypes,
    Tables,
    Events,
}

/// <summary>The kind of a row in the suggestion dropdown.</summary>
public enum Hl7LookupSuggestionKind
{
    Header,
    Item,
    Truncated,
    Listing,
}

/// <summary>What one press of Escape did in the lookup pane.</summary>
public enum Hl7LookupEscape
{
    ClosedSuggestions,
    ClearedSearch,
    CloseWindow,
}

/// <summary>The status codes a table value row carries.</summary>
public static class Hl7LookupPath
{
    public const string TableValueActive = "A";
    public const string TableValueWarning = "W";
    public const string TableValueDeprecated = "D";
}
