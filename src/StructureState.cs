namespace WelviRo;

// The states a structure comparison records for each side and for the message headers.

/// <summary>A tab's state when it was read; a later state is compared with it to see what changed.</summary>
public sealed class StructureState
{
    public long Generation { get; init; }
    public string? ListKey { get; init; }
    public string? SelectionKey { get; init; }
}

/// <summary>The comparison of the two sides, once both are read.</summary>
public sealed class StructureOutcome
{
}

/// <summary>The message-header values on which two sides differ.</summary>
[Flags]
public enum EnvelopeDifference
{
    None = 0,
    Version = 1,
    EncodingCharacters = 2,
    MessageStructure = 4
}

/// <summary>Named envelope states.</summary>
public static class EnvelopeState
{
    /// <summary>Both sides agree on every header value.</summary>
    public const EnvelopeDifference Same = EnvelopeDifference.None;
}
