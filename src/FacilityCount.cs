namespace WelviRo;

/// <summary>
/// One facility with its message count and the two kinds of blank value (FacilityIndex.GetFacilityCountsAsync).
/// </summary>
public sealed record FacilityCount(string Facility, long Count, long BlankNotSent, long BlankEmptyComponents);
