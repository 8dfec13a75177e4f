namespace WelviRo;

/// <summary>
/// Represents an entry in the filter order, identifying a filter by its type and index.
/// </summary>
public record FilterOrderEntry(string FilterType, int Order, int Index = -1);
