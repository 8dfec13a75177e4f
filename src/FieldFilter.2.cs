namespace WelviRo;

/// <summary>
/// Represents a single field filter with composable Segment.Field{.Component}^SubComponent = Value parsing.
/// - SubComponentIndex = 0 means match full Component (and its subcomponents)
/// - SubComponentIndex > 0 means match specific subcomponent only
/// </summary>
public record FieldFilter(string Segment, int FieldIndex, int ComponentIndex, string Value, bool Exclude = false, int SubComponentIndex = 0);
