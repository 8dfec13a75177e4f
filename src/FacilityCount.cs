namespace WelviRo;

/// <summary>
/// One sending facility with its message count and the counts of its two blank buckets.
/// </summary>
public sealed record FacilityCount(string Facility, long Total, long BlankNotSent, long BlankEmptyComponents);
