namespace WelviRo;

// The kinds a feed definition and its comparison report use.

/// <summary>
/// What a definition expects of a segment or field. Stored as the member name.
/// </summary>
public enum DefinitionExpectation
{
    Required,
    Optional,
    Ignore
}

/// <summary>What a comparison finding is about.</summary>
public enum ComparisonItemKind
{
    MessageType,
    Segment,
    Field
}

/// <summary>How much a finding matters.</summary>
public enum ComparisonSeverity
{
    Info,
    Fail
}

/// <summary>What a comparison of a feed with its definition found.</summary>
public enum ComparisonFindingKind
{
    MissingMessageType,
    NewMessageType,
    MissingSegment,
    NewSegment,
    MissingField,
    NewField,
    PresenceRateDrop,
    PresenceRateIncrease,
    PopulationDropped,
    PopulationIncreased,
    CardinalityChanged,
    CardinalityShift
}

/// <summary>Which header value a statistics filter narrows on.</summary>
public enum StatsFilterKind
{
    None,
    MessageType,
    SendingFacility
}
