/*
 * Holds the result of comparing two message sets as init-only objects. A report carries the facts
 * for each side and one comparison per message type. Each comparison holds envelope facts, a
 * segment sequence, difference rows and counts. Collections default to empty and Counts to a new
 * instance, so readers need no null checks unless a builder assigns null. Flags such as group,
 * too-few and no-type-in-common are computed when read, from the stored counts and sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviRo;

/// <summary>
/// Pairs a value with the number of times it was counted, as in the version, encoding, structure
/// and message-type tallies below.
/// </summary>
public readonly record struct CountOf<T>(T Item, int Count);

public sealed class StructureCompareReport
{
    public required SideFacts Source { get; init; }

    public required SideFacts CompareTo { get; init; }

    /// <summary>
    /// With an empty list NoEventInCommon is false, because the count guard stops All from
    /// returning true over no elements.
    /// </summary>
    public required IReadOnlyList<TypeComparison> Types { get; init; }

    /// <summary>True when every message type was seen on one side only.</summary>
    public bool NoEventInCommon => Types.Count > 0 && Types.All(t => t.Sides != default);
}

public sealed class SideFacts
{
    public int Messages { get; init; }
    public int MessagesWithoutMsh { get; init; }
    public int MessagesUnreadable { get; init; }
    public IReadOnlyList<MessageRef> WithoutMshSamples { get; init; } = System.Array.Empty<MessageRef>();
    public IReadOnlyList<CountOf<MessageTypeKey>> Types { get; init; } = System.Array.Empty<CountOf<MessageTypeKey>>();
}

public sealed class TypeComparison
{
    public TypeSides Sides { get; init; }

    public MessageTypeKey SourceType { get; init; }

    public MessageTypeKey CompareToType { get; init; }

    public int SourceMessages { get; init; }

    public int CompareToMessages { get; init; }

    /// <summary>
    /// A side counts as a group only at two or more messages: 0 or 1 gives false, and 2 gives true.
    /// </summary>
    public bool SourceIsGroup => SourceMessages > 1;
    public bool CompareToIsGroup => CompareToMessages > 1;

    public VersionCode SourceReadAs { get; init; }

    public VersionCode CompareToReadAs { get; init; }

    /// <summary>
    /// Defaults to true, so a comparison built without setting this flag is treated as modelled.
    /// </summary>
    public bool Modelled { get; init; } = true;

    /// <summary>What the envelope said on the source side.</summary>
    public EnvelopeFacts SourceEnvelope { get; init; }

    /// <summary>What the envelope said on the compared side.</summary>
    public EnvelopeFacts CompareToEnvelope { get; init; }

    public EnvelopeDifference Envelope { get; init; }

    public IReadOnlyList<SequenceSlot> Sequence { get; init; } = [];

    public IReadOnlyList<StructureDiffRow> Rows { get; init; } = [];

    public DifferenceCounts Counts { get; init; } = new();

    /// <summary>
    /// TooFewToCompare reads this flag. With it set, Sides at default, 4 source messages and 100
    /// compared ones, the type is too few; 5 against 5 is not.
    /// </summary>
    public bool WholeLists { get; init; }

    /// <summary>A type seen on both whole lists, but with fewer than five messages on either side.</summary>
    public bool TooFewToCompare => WholeLists && Sides == default && (SourceMessages < 5 || CompareToMessages < 5);
}

public sealed class EnvelopeFacts
{
    public System.Collections.Generic.IReadOnlyList<CountOf<VersionCode>> DeclaredVersions { get; init; } = System.Array.Empty<CountOf<VersionCode>>();
    public int VersionNotDeclared { get; init; }
    public int VersionUnrecognised { get; init; }
    public System.Collections.Generic.IReadOnlyList<CountOf<VersionCode>> ReadAs { get; init; } = System.Array.Empty<CountOf<VersionCode>>();
    public System.Collections.Generic.IReadOnlyList<CountOf<EncodingCode>> Encodings { get; init; } = System.Array.Empty<CountOf<EncodingCode>>();
    public int EncodingUnrecognised { get; init; }
    public System.Collections.Generic.IReadOnlyList<CountOf<StructureCode>> Structures { get; init; } = System.Array.Empty<CountOf<StructureCode>>();
    public int StructureNotDeclared { get; init; }
    public int StructureUnrecognised { get; init; }
    public int MessagesWithUnrecognisedLines { get; init; }
    public int UnrecognisedLines { get; init; }
    public System.Collections.Generic.IReadOnlyList<MessageRef> UnrecognisedSamples { get; init; } = System.Array.Empty<MessageRef>();
}

public sealed class SequenceSlot
{
    public SegmentKey SourceKey { get; init; }

    public SegmentKey CompareToKey { get; init; }

    /// <summary>
    /// Each slot records separately whether its segment occurs in the source sequence and in the
    /// compared sequence.
    /// </summary>
    public bool InSource { get; init; }
    public bool InCompareTo { get; init; }

    public bool SourceOptional { get; init; }
    public bool CompareToOptional { get; init; }

    public bool SourceRepeats { get; init; }
    public bool CompareToRepeats { get; init; }
}

public readonly record struct OrderConflict(SegmentKey Other, OrderSeen Source, OrderSeen CompareTo);

/// <summary>
/// The optional members default to zero and a default order conflict. A value built with only Kind
/// and the rare counts therefore reports AnyTooFew as false.
/// </summary>
public readonly record struct NotCountedDifference(DifferenceKinds Kind, int SourceRare, int CompareToRare, OrderConflict Order = default, int SourceTooFew = 0, int CompareToTooFew = 0, int SourceOf = 0, int CompareToOf = 0)
{
    public bool AnyTooFew => SourceTooFew > 0 || CompareToTooFew > 0;

    public bool AnyRare => SourceRare > 0 || CompareToRare > 0;
}
