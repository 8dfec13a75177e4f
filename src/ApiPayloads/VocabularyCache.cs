/*
 * Builds five lookup tables of HL7v2 codes from every reference version that resolves, once per
 * process, and answers span-based membership queries against them. Load walks the reference
 * versions and filters segment, data-type, message-type and trigger codes through Matches. It adds
 * structure names unfiltered, then hands the sets to the constructor, which wraps each in a span
 * alternate lookup. The TryGet methods probe those lookups and return the stored string. Segment,
 * message-type and trigger lookups also fall back to IsZCode and share one Z-code string cache.
 * All tables are built before the instance is published, and only the Z cache changes afterwards.
 */
using System.Collections.Concurrent;
using WelviRo;

namespace ApiPayloads;

/// <summary>
/// The loaded HL7v2 vocabulary: the set of known segment, data-type, message-type, trigger
/// and structure codes assembled from the embedded HL7 reference data.
/// </summary>
/// <remarks>
/// <para>Singleton; obtain via <see cref="Shared" />. Loaded once, lazily, on first use.</para>
///
/// <para><b>Strictness.</b> The segment, data-type, message-type and trigger tables use
/// ordinal comparison; the structure table uses ordinal-ignore-case comparison. Segment,
/// message-type and trigger lookups also accept a three-character <c>Z</c> code whose second
/// and third characters are uppercase <c>A-Z</c> or digits.</para>
///
/// <para><b>Zero-allocation lookup.</b> The input is the char span of a raw token. The
/// tables are alternate-lookup views that probe the span directly with no string
/// materialisation. A <c>Z</c> code is materialised into a string only the first time and
/// then kept in <see cref="ZPairCache"/>.</para>
/// </remarks>
internal sealed class VocabularyCache
{
    /// <summary>
    /// ExecutionAndPublication runs Load at most once, even when several threads read Shared first,
    /// so every caller sees the same fully built tables.
    /// </summary>
    private static readonly Lazy<VocabularyCache> Holder = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly HashSet<string> segments;
    private readonly HashSet<string> dataTypes;
    private readonly HashSet<string> messageTypes;
    private readonly HashSet<string> triggers;
    private readonly HashSet<string> structures;
    /// <summary>
    /// Each view probes its set with a span using that set's own comparer, so membership and casing
    /// rules are exactly the ones chosen in Load.
    /// </summary>
    private readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> segmentLookup;
    private readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> dataTypeLookup;
    private readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> messageTypeLookup;
    private readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> triggerLookup;
    private readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> structureLookup;
    /// <summary>
    /// Keyed by the packed pair of Z-code suffix characters, with one entry per distinct Z code. It
    /// is shared by segment, message-type and trigger lookups, so ZAB resolved as a segment and as
    /// a message type yields the same string instance.
    /// </summary>
    private readonly ConcurrentDictionary<int, string> ZPairCache = new();
    /// <summary>
    /// False when no reference version resolved; the tables are then empty and only Z codes are
    /// accepted.
    /// </summary>
    private readonly bool loaded;

    private VocabularyCache(
        bool loaded,
        HashSet<string> segments,
        HashSet<string> dataTypes,
        HashSet<string> messageTypes,
        HashSet<string> triggers,
        HashSet<string> structures)
    {
        this.loaded = loaded;
        this.segments = segments;
        this.dataTypes = dataTypes;
        this.messageTypes = messageTypes;
        this.triggers = triggers;
        this.structures = structures;
        // GetAlternateLookup needs a comparer that supports span keys; the Ordinal and
        // OrdinalIgnoreCase comparers chosen in Load do, and another comparer would make these
        // calls throw.
        segmentLookup = segments.GetAlternateLookup<ReadOnlySpan<char>>();
        dataTypeLookup = dataTypes.GetAlternateLookup<ReadOnlySpan<char>>();
        messageTypeLookup = messageTypes.GetAlternateLookup<ReadOnlySpan<char>>();
        triggerLookup = triggers.GetAlternateLookup<ReadOnlySpan<char>>();
        structureLookup = structures.GetAlternateLookup<ReadOnlySpan<char>>();
    }

    // Assembled once, on first use; every consumer shares the one instance.
    internal static VocabularyCache Shared => Holder.Value;

    internal bool IsLoaded => loaded;

    private static VocabularyCache Load()
    {
        HashSet<string> segmentCodes = new(StringComparer.Ordinal);
        HashSet<string> dataTypeCodes = new(StringComparer.Ordinal);
        HashSet<string> messageTypeCodes = new(StringComparer.Ordinal);
        HashSet<string> triggerCodes = new(StringComparer.Ordinal);
        // Structure names are the one case-insensitive table: a token that differs from a stored
        // name only in letter case still resolves, and the lookup returns the stored spelling.
        HashSet<string> structureCodes = new(StringComparer.OrdinalIgnoreCase);
        bool anyLoaded = false;

        foreach (string Version in Hl7Reference.Versions)
        {
            // A version that cannot be fetched is skipped rather than failing the load; anyLoaded
            // stays false only if every version is skipped.
            if (!Hl7Reference.TryGet(Version, out Hl7RefVersion RefVersion) || RefVersion is null)
            {
                continue;
            }
            anyLoaded = true;

            // Codes repeated across versions collapse in the sets, so each table is the union of
            // all versions.
            foreach (string Segment in RefVersion.Segments.Keys)
            {
                if (Matches(Segment))
                {
                    segmentCodes.Add(Segment);
                }
            }

            foreach (RefDataType DataType in RefVersion.DataTypes.Values)
            {
                if (Matches(DataType.Code))
                {
                    dataTypeCodes.Add(DataType.Code);
                }
            }

            // Structure names bypass Matches, so any name the reference data holds is accepted
            // whatever its length or characters.
            foreach (string Structure in RefVersion.Structures.Keys)
            {
                structureCodes.Add(Structure);
            }

            foreach (RefEvent Event in RefVersion.Events)
            {
                if (Matches(Event.MessageType))
                {
                    messageTypeCodes.Add(Event.MessageType);
                }

                if (Matches(Event.EventCode))
                {
                    triggerCodes.Add(Event.EventCode);
                }
            }

            // Message types are gathered both from events and from the name table, so a type with
            // a name but no event is still known.
            foreach (string MessageTypeName in RefVersion.MessageTypeNames.Keys)
            {
                if (Matches(MessageTypeName))
                {
                    messageTypeCodes.Add(MessageTypeName);
                }
            }
        }

        // Segments known to the field-name tables are accepted as well.
        foreach (string Segment in Hl7FieldNames.GetKnownSegments())
        {
            if (Matches(Segment))
            {
                segmentCodes.Add(Segment);
            }
        }

        return new VocabularyCache(
            anyLoaded,
            segmentCodes,
            dataTypeCodes,
            messageTypeCodes,
            triggerCodes,
            structureCodes);
    }

    // Accepts two- or three-character codes made of uppercase letters and digits.
    private static bool Matches(string code)
    {
        // Null, one-character and longer-than-three codes are rejected; e.g. PID and HD pass, Pid
        // fails on its lowercase letters and PID1 on its length.
        if (code is null || code.Length < 2 || code.Length > 3)
        {
            return false;
        }

        foreach (char Character in code)
        {
            if (!(Character is >= 'A' and <= 'Z') && !(Character is >= '0' and <= '9'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Example: ZPD and Z01 pass, while Zpd, ZP and Z-1 fail. Callers test the vocabulary first, so
    /// a listed code starting with Z comes from the table instead.
    /// </summary>
    internal static bool IsZCode(ReadOnlySpan<char> span) =>
        span.Length == 3 && span[0] == 'Z' && IsTwoCharacterZSuffix(span[1]) && IsTwoCharacterZSuffix(span[2]);

    private static bool IsTwoCharacterZSuffix(char c) => c is >= 'A' and <= 'Z' || c is >= '0' and <= '9';

    // Packs the two suffix characters into the int key; the first character is always 'Z'.
    private static int ZPairKey(ReadOnlySpan<char> span) => (span[1] << 8) | span[2];

    // Returns the cached string for a Z code, materialising it only on the first lookup.
    private string InternZSegment(ReadOnlySpan<char> span)
    {
        // Suffix characters are at most 'Z' (0x5A), so the two bytes never overlap and distinct
        // codes get distinct keys; e.g. Z01 packs to (48 << 8) | 49 = 12337. This holds only after
        // IsZCode has confirmed length and ranges, which every caller does first.
        int key = ZPairKey(span);
        // Checking first avoids allocating a string on every repeat hit. On a miss, racing threads
        // may each allocate, but GetOrAdd returns the single stored value to all of them.
        return ZPairCache.TryGetValue(key, out string? Cached)
            ? Cached
            : ZPairCache.GetOrAdd(key, span.ToString());
    }

    internal bool TryGetSegment(ReadOnlySpan<char> span, out string code)
    {
        // A hit returns the table's own string, so a known code costs no allocation.
        if (segmentLookup.TryGetValue(span, out string? Known))
        {
            code = Known!;
            return true;
        }

        // Reached only for tokens not in the table, so a Z code listed in the reference data keeps
        // its table instance.
        if (IsZCode(span))
        {
            code = InternZSegment(span);
            return true;
        }

        // On failure the out value is empty, never null.
        code = string.Empty;
        return false;
    }

    internal bool TryGetDataType(ReadOnlySpan<char> span, out string code)
    {
        // Data types get no Z fallback: a type absent from the reference data always fails.
        if (dataTypeLookup.TryGetValue(span, out string? Known))
        {
            code = Known!;
            return true;
        }

        code = string.Empty;
        return false;
    }

    internal bool TryGetMessageType(ReadOnlySpan<char> span, out string code)
    {
        if (messageTypeLookup.TryGetValue(span, out string? Known))
        {
            code = Known!;
            return true;
        }

        // Same Z rule and shared cache as segment lookup.
        if (IsZCode(span))
        {
            code = InternZSegment(span);
            return true;
        }

        code = string.Empty;
        return false;
    }

    internal bool TryGetEventCode(ReadOnlySpan<char> span, out string code)
    {
        if (triggerLookup.TryGetValue(span, out string? Known))
        {
            code = Known!;
            return true;
        }

        // Trigger codes accept the Z form as well, e.g. ZA1.
        if (IsZCode(span))
        {
            code = InternZSegment(span);
            return true;
        }

        code = string.Empty;
        return false;
    }

    internal bool TryGetStructure(ReadOnlySpan<char> span, out string id)
    {
        // The probe ignores case, and id receives the stored spelling, not the token's.
        if (structureLookup.TryGetValue(span, out string? Known))
        {
            id = Known!;
            return true;
        }

        id = string.Empty;
        return false;
    }
}
