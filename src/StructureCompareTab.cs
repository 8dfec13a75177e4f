namespace WelviRo;

// One side of a structure comparison.

/// <summary>One side's tab: its document, the messages selected in it and what its list shows.</summary>
public sealed class StructureCompareTab
{
    public DocumentViewModel Document { get; init; } = null!;
    public IReadOnlyList<MessageRef> Selected { get; init; } = Array.Empty<MessageRef>();
    public long ShownCount { get; init; }
    public ShownListKind ListKind { get; init; }
}
