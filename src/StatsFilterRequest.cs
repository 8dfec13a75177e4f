namespace WelviRo;

/// <summary>
/// What a clicked profile row asks the Statistics view model to filter on.
/// </summary>
public sealed record StatsFilterRequest(StatsFilterKind Kind, string Value);
