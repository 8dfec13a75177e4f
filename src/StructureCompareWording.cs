/*
 * Turns the outcome of a structure comparison into display and export text. Its inputs are a diff
 * row with one cell per side, a per-type comparison, or a whole report. Location, Name and
 * Definition say where an element sits and what the reference calls it. StateText,
 * CountedStateText and Found say how each side fills it. DifferenceText and NotCountedText say why
 * the row differs or why a difference went uncounted. The remaining methods word message types,
 * events, envelopes and message choices. Everything is static, so the only shared state is the
 * constants, and calls can come in any order.
 */
using System.Globalization;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

/// <summary>What the structure comparison says on screen and in a report or spreadsheet.</summary>
public static class StructureCompareWording
{
    #region Side names and the figures that cannot change

    /// <summary>
    /// Side names used inside built sentences, so every per-side phrase names its side with the
    /// same words.
    /// </summary>
    public const string SourceSide = "Source";
    public const string CompareToSide = "Compare To";

    public const string NotModelledLine = "No HL7 version models this message type, so segments are matched by name.";

    public const string NoEventInCommonText = "No events in common.";
    /// <summary>
    /// How many event labels a list may show. EventsLine and Events switch to a count, or to "N
    /// more", once a list passes this size.
    /// </summary>
    private const int ExampleCount = 6;
    public const string NoEventInCommonDetail =
        "Segments and fields are compared only within an event both sides have.";
    public const string MessageNumbersLine =
        "Msg # are the numbers each tab's list showed when the messages were compared.";
    public const string StructureOnlyLine =
        "Structure only: no value from any message is in this report.";
    public const string TooFewToCount = "Too few messages to count a difference.";
    /// <summary>The result of a message type that one side lacks.</summary>
    public const string Missing = "Missing";
    /// <summary>The rule under the segment order lines.</summary>
    public static readonly string SequenceUnderline = new('-', 96);

    /// <summary>
    /// DifferenceText walks this array rather than the flag values, so the parts of a difference
    /// always come out in this order. A flag missing from this array never produces words there.
    /// </summary>
    private static readonly DifferenceKinds[] Kinds =
    [
        DifferenceKinds.OnlyInSource,
        DifferenceKinds.OnlyInCompareTo,
        DifferenceKinds.Placement,
        DifferenceKinds.Presence,
        DifferenceKinds.States,
        DifferenceKinds.Repetitions,
        DifferenceKinds.DataType,
        DifferenceKinds.Format,
        DifferenceKinds.Order,
        DifferenceKinds.UnrecognisedLines,
    ];

    #endregion

    #region The location and name of a difference

    /// <summary>A segment's code, with the anchor it is told apart by where it has one.</summary>
    public static string SegmentLabel(SegmentKey key)
    {
        // A side without a segment code reads as nothing, so a one-sided row never shows a
        // dangling anchor separator.
        if (key.Code.IsEmpty)
        {
            return "";
        }
        // An anchored key joins code and anchor with the separator from UiStrings, so two
        // occurrences of the same code can be told apart.
        return key.HasAnchor ? key.Code.Value + UiStrings.AnchorSeparator() + key.Anchor.Value : key.Code.Value;
    }

    /// <summary>The words that name which element a difference belongs to.</summary>
    public static string Location(StructureDiffRow row)
    {
        // The code comes from the Source side when it has one, else from Compare To, so a row
        // present on only one side still gets a segment name.
        string segment = !row.SourceSegment.Code.IsEmpty ? row.SourceSegment.Code.Value : row.CompareToSegment.Code.Value;
        // For segment PID with field 3 and component 1, Field gives "PID-3", Component "PID-3.1"
        // and SubComponent "PID-3.1.2". A segment row uses the full anchored label, and any other
        // level, such as set-aside lines, gives "-".
        return row.Level switch
        {
            RowLevel.Segment => SegmentLabel(row.SourceSegment.Code.IsEmpty ? row.CompareToSegment : row.SourceSegment),
            RowLevel.Field => $"{segment}-{row.Field}",
            RowLevel.Variant => Location(segment, row.Field, row.Variant),
            RowLevel.Component => $"{segment}-{row.Field}.{row.Component}",
            RowLevel.SubComponent => $"{segment}-{row.Field}.{row.Component}.{row.SubComponent}",
            _ => "-",
        };
    }

    /// <summary>
    /// An empty variant marks the field as read as its own type through the suffix; otherwise the
    /// variant's data type code follows the field location.
    /// </summary>
    private static string Location(string segment, int field, DataTypeCode variant) =>
        variant.IsEmpty ? $"{segment}-{field}{UiStrings.OwnTypeSuffix()}" : $"{segment}-{field} ({variant.Value})";

    /// <summary>What a field, a variant, a component or a sub-component is called, where it can be said.</summary>
    public static string Name(StructureDiffRow row, VersionCode version)
    {
        string segment = !row.SourceSegment.Code.IsEmpty ? row.SourceSegment.Code.Value : row.CompareToSegment.Code.Value;
        // An undeclared version falls back to the default version, so every reference lookup below
        // asks for some version.
        string read = version.IsEmpty ? UiStrings.DefaultVersion() : version.Value;

        // Any exception from the reference lookups gives an empty name, so a failed lookup blanks
        // the column instead of breaking the row.
        try
        {
            // Segment names come straight from the reference segment table. Components and
            // sub-components are resolved against Code, which is either the row's variant or the
            // type the field resolves to.
            return row.Level switch
            {
                RowLevel.Segment => Hl7Reference.TryGet(read, out Hl7RefVersion? v) && v != null && v.Segments.TryGetValue(segment, out RefSegment? s)
                    ? s.Name ?? "" : "",
                RowLevel.Field => FieldName(segment, row.Field, read),
                RowLevel.Variant => row.Variant.IsEmpty ? "" : TypeName(row.Variant.Value, read),
                RowLevel.Component => Hl7FieldNames.ResolveComponentLabel(Code(segment, row.Field, row.Variant, read), row.Component, read) ?? "",
                RowLevel.SubComponent => Hl7FieldNames.ResolveSubComponentLabel(Code(segment, row.Field, row.Variant, read), row.Component, row.SubComponent, read) ?? "",
                _ => "",
            };
        }
        catch (Exception) { return ""; }
    }

    private static string FieldName(string segment, int field, string version)
    {
        string named = Hl7FieldNames.GetFieldName(segment, field, version);
        // A returned name that only repeats the "SEG-n" location, compared ignoring case, counts
        // as no name, so the column never echoes the location.
        return !string.Equals(named, $"{segment}-{field}", StringComparison.OrdinalIgnoreCase) ? named : "";
    }

    /// <summary>The description of a data type, where the reference records one.</summary>
    private static string TypeName(string type, string version)
    {
        // A version that cannot be loaded and a type the version lacks both leave dt null, and so
        // give an empty description.
        RefDataType? dt = Hl7Reference.TryGet(version, out Hl7RefVersion? v) ? v?.FindDataType(type) : null;
        return dt?.Name ?? "";
    }

    /// <summary>A variant where it stands in its own words, else the data type the element resolves to.</summary>
    private static string? Code(string segment, int field, DataTypeCode variant, string version)
    {
        // A stated variant wins, because the component labels must then come from that data type,
        // not the field's own.
        if (!variant.IsEmpty)
        {
            return variant.Value;
        }
        // Any missing link in the chain of version, segment, field and type key gives null, which
        // is handed on to the label resolvers as it is.
        return ApiPayloads.MessageStructureCache.GetVersion(version)?.GetSegment(segment)?.GetField(field)?.TypeKey;
    }

    /// <summary>The data types an element carries on each side.</summary>
    public static string TypeText(StructureDiffRow row)
    {
        string source = Types(row.Source);
        string compareTo = Types(row.CompareTo);
        // Source "CE" against Compare To "CWE" gives "CE ≠ CWE". An empty side shows the other
        // side's types alone, and equal lists show once.
        return source.Length == 0 ? compareTo : compareTo.Length == 0 || source == compareTo ? source : $"{source} ≠ {compareTo}";
    }

    /// <summary>
    /// A side without a cell contributes no types; otherwise its codes are joined with ", " in the
    /// order the cell lists them.
    /// </summary>
    private static string Types(SideCell? cell) => cell == null
        ? "" : string.Join(", ", cell.Types.Select(t => t.Item.Value!));

    #endregion

    #region How the two sides compare within the event

    /// <summary>A side's position among the event's messages, read with how many carry it and how often they did.</summary>
    public static string StateText(StructureDiffRow row, SideCell? cell)
    {
        // A null cell means the side has nothing at this element, shown as a dash rather than a
        // count.
        if (cell == null)
        {
            return "-";
        }
        // At segment level the counts are messages: Instances is how many messages the side
        // compared, and MessagesWith is how many of them carry the segment. For example, 3 of 10
        // gives "3 of 10", plus any repeat note from MaybeRepeats.
        if (row.Level == RowLevel.Segment)
        {
            if (cell.Instances == 1)
            {
                return cell.MessagesWith <= 0 ? "Blank" : MaybeRepeats(cell, "Filled");
            }
            return cell.MessagesWith == 0 ? "Blank in every message" : MaybeRepeats(cell, $"{Number(cell.MessagesWith)} of {Number(cell.Instances)}");
        }
        // Set-aside rows count lines across messages. SegmentInstances 4 in MessagesWith 2 of
        // Instances 10 gives "4 set-aside lines in 2 of 10".
        if (row.Level == RowLevel.UnrecognisedLines)
        {
            return cell.MessagesWith == 0
                ? "Nothing set aside"
                : $"{Count(cell.SegmentInstances, "set-aside line")} in {Number(cell.MessagesWith)} of {Number(cell.Instances)}";
        }
        // A variant row counts how many of the field's instances were read as that variant, so it
        // has no separate empty or blank wording.
        if (row.Level == RowLevel.Variant)
        {
            return $"{Number(cell.Populated)} of {Number(cell.Instances)}";
        }
        // With one instance, a populated count outranks an empty count, which outranks blank.
        if (cell.Instances == 1)
        {
            return cell.Populated > 0 ? "Populated" : cell.Null > 0 ? "Empty" : "Blank";
        }
        // Populated 7, Null 2 of Instances 10 gives "Populated 7 of 10, Empty 2". Instances not
        // populated or empty go unnamed. With neither count, 10 instances read "Blank 10 of 10".
        return cell.Populated > 0
            ? $"Populated {Number(cell.Populated)} of {Number(cell.Instances)}" + (cell.Null > 0 ? $", Empty {Number(cell.Null)}" : "")
            : cell.Null > 0
                ? $"Empty {Number(cell.Null)} of {Number(cell.Instances)}"
                : $"Blank {Number(cell.Instances)} of {Number(cell.Instances)}";
    }

    /// <summary>The wording of <see cref="StateText"/>, naming what the counts are counted within.</summary>
    public static string CountedStateText(StructureDiffRow row, SideCell? cell)
    {
        if (cell == null)
        {
            return "-";
        }
        // Makes the same choices as StateText, but names what was counted. Segment rows say
        // "messages" through Count, and rows below a segment add Parent. Populated 7 of 10 at
        // field PID-3 reads "Populated 7 of 10 PID". Single instances fall back to StateText.
        return row.Level switch
        {
            RowLevel.Segment => cell.Instances == 1
                ? StateText(row, cell)
                : cell.MessagesWith == 0
                    ? "Blank in every message"
                    : MaybeRepeats(cell, $"{Number(cell.MessagesWith)} of {Count(cell.Instances, "message")}"),
            RowLevel.UnrecognisedLines => cell.MessagesWith == 0
                ? "Nothing set aside"
                : $"{Count(cell.SegmentInstances, "set-aside line")} in {Number(cell.MessagesWith)} of {Count(cell.Instances, "message")}",
            RowLevel.Variant => $"{Number(cell.Populated)} of {Number(cell.Instances)} {Parent(row)}",
            _ => cell.Instances == 1 ? StateText(row, cell)
                : cell.Populated > 0
                    ? $"Populated {Number(cell.Populated)} of {Number(cell.Instances)} {Parent(row)}" + (cell.Null > 0 ? $", Empty {Number(cell.Null)}" : "")
                    : cell.Null > 0
                        ? $"Empty {Number(cell.Null)} of {Number(cell.Instances)} {Parent(row)}"
                        : $"Blank {Number(cell.Instances)} of {Number(cell.Instances)} {Parent(row)}",
        };
    }

    /// <summary>A side's state, with how many times the element came in a message where it came more than once.</summary>
    private static string MaybeRepeats(SideCell e, string f)
    {
        // Without per-message counts there is nothing to say about repeats, so the state stands as
        // given.
        if (e.CountPerMessage.Count == 0)
        {
            return f;
        }
        int most = e.CountPerMessage.Max(c => c.Item);
        // If no message held the element more than once, no repeat note is added.
        if (most <= 1)
        {
            return f;
        }
        int fewest = e.CountPerMessage.Min(c => c.Item);
        // Per-message counts {2, 2} add ", Twice", while {1, 3} add ", 1-3 times": the fewest as a
        // bare number, the most through Times.
        return fewest == most ? f + ", " + Times(most) : $"{f}, {Number(fewest)}-{Times(most)}";
    }

    #endregion

    #region Why a row is one

    /// <summary>Each way two sides differ at one element, each reading as what the two sides carry.</summary>
    public static string DifferenceText(StructureDiffRow row, TypeComparison comparison)
    {
        List<string> ways = [];
        foreach (DifferenceKinds kind in Kinds)
        {
            // Only flagged kinds are worded; the rest of the fixed order is skipped.
            if ((row.Differences & kind) == 0)
            {
                continue;
            }
            // Order is worded once per recorded conflict rather than once for the flag, so an
            // Order flag with no conflicts adds nothing.
            if (kind == DifferenceKinds.Order)
            {
                ways.AddRange(row.OrderConflicts.Select(Placed));
            }
            else
            {
                ways.Add(DifferenceWords(row, comparison, kind));
            }
        }
        // Separate ways join with "; ", because a single way can itself contain commas and
        // slashes.
        return string.Join("; ", ways);
    }

    /// <summary>
    /// Gives one phrase per kind. Placement shows both sides' segment labels. Presence and Format
    /// put the two sides around " / ". DataType adds a version note only when the envelope
    /// comparison flags the versions as different.
    /// </summary>
    private static string DifferenceWords(StructureDiffRow row, TypeComparison comparison, DifferenceKinds kind) => kind switch
    {
        DifferenceKinds.OnlyInSource => "in Source and not in Compare To",
        DifferenceKinds.OnlyInCompareTo => "in Compare To and not in Source",
        DifferenceKinds.Placement => UiStrings.PlacedPrefix() + SegmentLabel(row.SourceSegment) + " / " + SegmentLabel(row.CompareToSegment),
        DifferenceKinds.Presence => Sentence(Outcome(row.Source) + " / " + Outcome(row.CompareTo)),
        DifferenceKinds.States => Outcome(row.Source, row.CompareTo),
        DifferenceKinds.Repetitions => Repetitions(row, comparison),
        DifferenceKinds.DataType =>
            "Same sentence " + Types(row.Source) + " / " + Types(row.CompareTo)
            + (comparison.Envelope.HasFlag(EnvelopeDifference.Version) ? " at this version" : ""),
        DifferenceKinds.Format => Sentence(FormatList(row.Source) + " / " + FormatList(row.CompareTo)),
        DifferenceKinds.UnrecognisedLines => Lifted(row.Source, row.CompareTo),
        _ => "",
    };

    private static string Lifted(SideCell? source, SideCell? compareTo)
    {
        // A missing side counts as zero messages with set-aside lines.
        int sourceWith = source?.MessagesWith ?? 0;
        int compareWith = compareTo?.MessagesWith ?? 0;
        // When only one side set lines aside, the wording names that side alone. When both did, or
        // neither did, each side's Outcome is given instead.
        if (sourceWith > 0 && compareWith == 0)
        {
            return "message in Source only";
        }
        if (compareWith > 0 && sourceWith == 0)
        {
            return "message in Compare To only";
        }
        return $"Lifted: {Outcome(source)} / {Outcome(compareTo)}";
    }

    /// <summary>Why a difference was not counted: rare, or too few messages to count it.</summary>
    public static string NotCountedText(StructureDiffRow row, TypeComparison comparison)
    {
        // Rows with every difference counted give nothing, so callers can skip the column on an
        // empty string.
        if (row.NotCounted.Count == 0)
        {
            return "";
        }
        // Each entry is trimmed by Sharpened first, so the rare and too-few checks below see only
        // the counts that will actually be worded.
        List<NotCountedDifference> same = [.. row.NotCounted.Select(n => Sharpened(row, n))];
        bool anyRare = same.Any(n => n.AnyRare);
        bool anyTooFew = same.Any(n => n.AnyTooFew);
        // Mixed means some entries are rare and some too few. The lead then picks one of six
        // strings by that and by how many entries there are: two entries, both rare, use
        // NotCountedRareMany.
        bool mixed = anyRare && anyTooFew;
        // Mixed is passed on as unitNamed, so rare counts carry their own marker only when the
        // lead cannot say which kind every entry is.
        List<string> ways = [.. same.Select(n => NotCountedSentence(row, n, comparison, mixed))];
        bool one = ways.Count == 1;
        string lead = mixed ? one ? UiStrings.NotCountedMixedOne() : UiStrings.NotCountedMixedMany()
            : anyTooFew ? one ? UiStrings.NotCountedTooFewOne() : UiStrings.NotCountedTooFewMany()
            : one ? UiStrings.NotCountedRareOne() : UiStrings.NotCountedRareMany();
        return lead + ": " + string.Join("; ", ways);
    }

    /// <summary>
    /// Order entries use the conflict's own wording, and other kinds their difference phrase. The
    /// first letter is lowered because the phrase follows the lead's colon, and the note goes
    /// between the count brackets.
    /// </summary>
    private static string NotCountedSentence(StructureDiffRow row, NotCountedDifference n, TypeComparison comparison, bool mixed) =>
        Lowered(n.Kind == DifferenceKinds.Order ? Placed(n.Order) : DifferenceWords(row, comparison, n.Kind))
        + UiStrings.CountOpen() + Note(row, n, comparison, mixed) + UiStrings.CountClose();

    private static string Note(
        StructureDiffRow row, NotCountedDifference n, TypeComparison comparison, bool unitNamed)
    {
        // A zero SourceOf or CompareToOf means the count was taken over whole messages, so the
        // side's message count stands in.
        int sourceOf = n.SourceOf > 0 ? n.SourceOf : comparison.SourceMessages;
        int compareToOf = n.CompareToOf > 0 ? n.CompareToOf : comparison.CompareToMessages;
        string? valueNoun = NotCounted_ValueNoun(row, n.Kind);
        // The counted unit is named ("against" it) only when there is a noun and at least one side
        // counted something other than its whole message count.
        bool haveValues = valueNoun != null && (sourceOf != comparison.SourceMessages || compareToOf != comparison.CompareToMessages);

        List<string> sentences = [];
        // Source is worded before Compare To. Each side takes the noun LifeOf gives for that side,
        // or none.
        Side(n.SourceRare, n.SourceTooFew, SourceSide, comparison.SourceMessages, sourceOf, CompareToSide, compareToOf, LifeOf(row, n.Kind, false).Noun);
        Side(n.CompareToRare, n.CompareToTooFew, CompareToSide, comparison.CompareToMessages, compareToOf, SourceSide, sourceOf, LifeOf(row, n.Kind, true).Noun);
        // Too-few sentences are longer and contain commas, so they join with "; "; purely rare
        // notes join with ", ".
        return string.Join(n.AnyTooFew ? "; " : ", ", sentences);

        void Side(int rare, int tooFew, string side, int sideMessages, int sideOf, string otherSide, int otherOf, string? what)
        {
            string lead = what == null ? "" : what + " ";
            // A rare count reads like "3 of Source ... 10 messages", marked when unitNamed is set.
            if (rare > 0)
            {
                sentences.Add($"{lead}{Number(rare)} of {side}{UiStrings.NoteOfSide()}{Count(sideMessages, "message")}"
                    + (unitNamed ? UiStrings.NoteRareMarker() : ""));
            }
            if (tooFew <= 0)
            {
                return;
            }
            string part = haveValues ? UiStrings.Against() + valueNoun : "";
            // The same figure is compared with the other side's unit count and with this side's
            // too-few count, and is named in the sentence through SampleNoun.
            int needed = 5;
            // A side counted within a single message uses the single-message wording instead of "n
            // of 1 message".
            string sentence = sideOf != 1
                ? $"{Number(tooFew)} of {side}{UiStrings.NoteOfSide()}{Count(sideOf, "message")}{part}"
                : side + UiStrings.NoteSingleMessage() + part;
            string line;
            // When the other side holds at least the needed count, the wording depends on this
            // side. A too-few count that itself reaches it says there were enough samples against
            // the other side. A smaller count with several messages uses the prefix form. A single
            // message uses NoteTooFewLead unless a noun already leads. For example, tooFew 2 of 10
            // against 12 takes the prefix form.
            if (otherOf >= needed)
            {
                if (tooFew >= needed)
                {
                    line = $"{lead}{sentence}{UiStrings.NoteTooFewEnough()}{Count(needed, UiStrings.SampleNoun())}{UiStrings.NoteTooFewAgainst()}{otherSide}";
                }
                else if (sideOf != 1)
                {
                    line = $"{lead}{UiStrings.NoteTooFewPrefix()}{Number(tooFew)} of {side}{UiStrings.NoteOfSide()}{Count(sideOf, "message")}{part}";
                }
                else
                {
                    line = what == null ? UiStrings.NoteTooFewLead() + sentence : lead + sentence;
                }
            }
            else
            {
                // When the other side falls short, the sentence names that side and its count,
                // with the unit noun when haveValues is set.
                line = $"{lead}{sentence}{UiStrings.NoteOtherTooFew()}{otherSide}{UiStrings.NoteOtherTooFewMiddle()}"
                    + (haveValues ? valueNoun + " in " : "")
                    + UiStrings.NoteTooFewLead() + Number(otherOf);
            }
            sentences.Add(line);
        }
    }

    /// <summary>Keeps only one side of a difference both sides left uncounted, where the other side's unit is shared.</summary>
    private static NotCountedDifference Sharpened(StructureDiffRow row, NotCountedDifference n)
    {
        // A side takes part in the entry when it has any rare or too-few count.
        bool hasSource = n.SourceRare > 0 || n.SourceTooFew > 0;
        bool hasCompareTo = n.CompareToRare > 0 || n.CompareToTooFew > 0;
        // An entry with only one side already names one side and is returned unchanged.
        if (!hasSource || !hasCompareTo)
        {
            return n;
        }
        // Compare To is checked first, so when both units are shared the returned entry keeps
        // Source's counts and has Compare To's zeroed.
        if (LifeOf(row, n.Kind, compareTo: true).Shared)
        {
            var keepSource = n with { CompareToRare = 0, CompareToTooFew = 0 };
            return keepSource;
        }
        if (LifeOf(row, n.Kind, compareTo: false).Shared)
        {
            var keepCompareTo = n with { SourceRare = 0, SourceTooFew = 0 };
            return keepCompareTo;
        }
        return n;
    }

    /// <summary>What one side of a kind of difference is counted in, and whether that unit is shared with the other side.</summary>
    private static (string? Noun, bool Shared) LifeOf(StructureDiffRow row, DifferenceKinds kind, bool compareTo)
    {
        SideCell? side = compareTo ? row.CompareTo : row.Source;
        SideCell? other = compareTo ? row.Source : row.CompareTo;
        switch (kind)
        {
            case DifferenceKinds.OnlyInSource:
            case DifferenceKinds.OnlyInCompareTo:
                // The condition parses as (kind == OnlyInSource) != compareTo. The side that holds
                // the element gets no noun. The side that lacks it is counted in shared segment
                // occurrences, so Sharpened drops that side.
                return kind == DifferenceKinds.OnlyInSource != compareTo
                    ? (null, false) : ("segment occurrence", true);
            case DifferenceKinds.Presence:
                // Presence counts each side in its own segment occurrences, so neither side is
                // ever dropped for this kind.
                return ("segment occurrence", false);
            case DifferenceKinds.UnrecognisedLines:
                // A null side compares as not greater than zero, so a missing cell counts as
                // having no set-aside lines.
                bool hasKind = side?.MessagesWith > 0;
                // A side without lines is counted in set-aside lines, and that unit is shared. A
                // side with lines gets the same noun, unshared, only when the other side has lines
                // too; otherwise it gets no noun.
                return !hasKind || other?.MessagesWith > 0 ? ("set-aside line", !hasKind) : (null, false);
            case DifferenceKinds.States:
                // Lists the value states this side has that the other side never has.
                var missing = new List<string>();
                if (side?.Populated > 0)
                {
                    if (!(other?.Populated > 0))
                    {
                        missing.Add("populated value");
                    }
                }
                if (side?.Null > 0)
                {
                    if (!(other?.Null > 0))
                    {
                        missing.Add("empty value");
                    }
                }
                // A null cell counts as blank here, so a side missing the element is blank against
                // a present side that had no blanks.
                if (HasNoData(side) && !HasNoData(other))
                {
                    missing.Add("blank value");
                }
                // Nothing missing, or only populated values missing, gives no noun. For example,
                // side Null 3 against other Populated 5 gives "empty value". That is shared only
                // when the other side alone holds populated values.
                return missing.Count == 0 || missing.Count == 1 && missing[0] == "populated value"
                    ? (null, false) : (Listed(missing), AbsentVal(other, side));
        }
        return (null, false);
    }

    /// <summary>The element a value difference is counted in.</summary>
    private static string? NotCounted_ValueNoun(StructureDiffRow row, DifferenceKinds kind)
    {
        // Set-aside rows have no value noun, so Note never adds an "against" part for them.
        if (row.Level == RowLevel.UnrecognisedLines)
        {
            return null;
        }
        string segment = !row.SourceSegment.Code.IsEmpty ? row.SourceSegment.Code.Value : row.CompareToSegment.Code.Value;
        if (row.Level == RowLevel.Segment)
        {
            return NotCounted_SegmentOccurrence(row);
        }
        // A variant present on one side only is counted within its field, e.g. "PID-3", not within
        // the variant.
        if (row.Level == RowLevel.Variant && kind is DifferenceKinds.OnlyInSource or DifferenceKinds.OnlyInCompareTo)
        {
            return $"{segment}-{row.Field}";
        }
        // Kinds other than States are counted at the row's own location.
        if (kind != DifferenceKinds.States)
        {
            return Location(row);
        }
        // States at field level count segment occurrences. A component under a variant, or deeper
        // than two levels, counts in the variant's location. Anything else counts in its parent.
        return row.Level switch
        {
            RowLevel.Field => NotCounted_SegmentOccurrence(row),
            RowLevel.Component when !row.Variant.IsEmpty || row.Depth > 2 => Location(segment, row.Field, row.Variant),
            _ => Parent(row),
        };
    }

    /// <summary>The segment a segment-level difference is counted in.</summary>
    private static string NotCounted_SegmentOccurrence(StructureDiffRow row)
    {
        if (!row.SourceSegment.Code.IsEmpty)
        {
            // When both sides have codes but different keys, for example differently anchored, the
            // bare code is used, since neither anchor fits both sides.
            return !row.CompareToSegment.Code.IsEmpty && row.SourceSegment != row.CompareToSegment
                ? row.SourceSegment.Code.Value : SegmentLabel(row.SourceSegment);
        }
        return SegmentLabel(row.CompareToSegment);
    }

    /// <summary>Whether a side carries the element in none, some or every message.</summary>
    private static string Outcome(SideCell? cell)
    {
        // A missing cell and a cell with no messages both read as blank everywhere.
        if (cell == null || cell.MessagesWith == 0)
        {
            return "Blank in every message";
        }
        // A single instance with a message carrying the element needs no count.
        if (cell.Instances == 1)
        {
            return "Populated";
        }
        return cell.MessagesWith == cell.Instances
            ? "Populated in every message"
            : UiStrings.BlankInSomeMessages();
    }

    /// <summary>The two sides' outcomes as one line, reading a side that alone holds values as such.</summary>
    private static string Outcome(SideCell? source, SideCell? compareTo)
    {
        // Source is tested first. A side reads as the only one with values when it has populated
        // values and the other side has neither populated nor empty ones.
        if (AbsentVal(source, compareTo))
        {
            return UiStrings.ValuesOnlyInSource();
        }
        if (AbsentVal(compareTo, source))
        {
            return UiStrings.ValuesOnlyInCompareTo();
        }
        // When neither side alone holds values, both sides' held states are listed, and the first
        // letter is raised.
        return Sentence(Held(source) + " / " + Held(compareTo));
    }

    /// <summary>
    /// The other side's blank count is not consulted, so an other side with blanks only still lets
    /// this side count as the only one with values.
    /// </summary>
    private static bool AbsentVal(SideCell? side, SideCell? other) =>
        side?.Populated > 0 && (other == null || other.Populated == 0 && other.Null == 0);

    /// <summary>What a side has held at this level.</summary>
    private static string Held(SideCell? cell)
    {
        if (cell == null)
        {
            return "blank value";
        }

        // States are listed in a fixed order: populated, empty, blank.
        var parts = new List<string>();
        if (cell.Populated > 0)
        {
            parts.Add("populated value");
        }
        if (cell.Null > 0)
        {
            parts.Add("empty value");
        }
        if (cell.NoData > 0)
        {
            parts.Add("blank value");
        }
        // A cell with no counts at all reads as blank.
        if (parts.Count == 0)
        {
            return "blank value";
        }
        // Several instances that were only populated or blank get the longer sentence naming the
        // element as missing rather than blank.
        if (cell.Instances > 1 && parts.Count > 1 && parts[0] == "populated value" && parts.Count == 2 && parts[1] == "blank value")
        {
            return "Populated in some messages and never sent in the rest (the element is missing)";
        }
        return Listed(parts);
    }

    private static string Repetitions(StructureDiffRow row, TypeComparison comparison)
    {
        // Segment rows compare how many times the segment came per message; lower rows compare
        // repetitions of the element itself.
        IReadOnlyList<CountOf<int>>? ss = row.Level == RowLevel.Segment ? row.Source?.CountPerMessage : row.Source?.Repetitions;
        IReadOnlyList<CountOf<int>>? cc = row.Level == RowLevel.Segment ? row.CompareTo?.CountPerMessage : row.CompareTo?.Repetitions;
        // When neither side's type is a group, the actual counts are listed. Otherwise each side
        // is reduced to a repeat kind.
        if (!comparison.SourceIsGroup && !comparison.CompareToIsGroup)
        {
            return UiStrings.RepetitionsPrefix() + CountList(ss) + " / " + CountList(cc);
        }
        return Sentence(RepeatKind(ss) + " / " + RepeatKind(cc));
    }

    internal static bool HasNoData(SideCell? cell) => cell == null || cell.NoData > 0;

    internal static string CountList(IReadOnlyList<CountOf<int>>? counts)
    {
        // No counts reads as the no-repeats wording, not as an empty string.
        if (counts == null || counts.Count == 0)
        {
            return UiStrings.NoRepeats();
        }
        // Counts are sorted ascending and worded by Times, so {3, 2} lists "Twice" before "3
        // times", joined with the list conjunction.
        return Listed([.. counts.OrderBy(c => c.Item).Select(c => Times(c.Item))]);
    }

    internal static string RepeatKind(IReadOnlyList<CountOf<int>>? counts)
    {
        if (counts == null || counts.Count == 0)
        {
            return "Blank in every message";
        }
        // A side with both single and repeated occurrences reads as mixed, one with only repeated
        // ones as unbounded, and anything else falls to the last branch.
        bool single = counts.Any(c => c.Item == 1);
        bool repeated = counts.Any(c => c.Item > 1);
        if (single && repeated)
        {
            return UiStrings.RepeatsMixed();
        }
        return repeated ? UiStrings.RepeatsUnbounded() : "Does not repeat";
    }

    #endregion

    #region What each message does with it

    /// <summary>One message-order conflict, named by what it is placed against.</summary>
    private static string Placed(OrderConflict c) =>
        $"placed {SegmentLabel(c.Other)}: {OrderSeenText(c.Source)} in {SourceSide}, {OrderSeenText(c.CompareTo)} in {CompareToSide}";

    /// <summary>
    /// Any value other than Before or After reads as elsewhere.
    /// </summary>
    internal static string OrderSeenText(OrderSeen seen) => seen switch
    {
        OrderSeen.Before => UiStrings.OrderBefore(),
        OrderSeen.After => UiStrings.OrderAfter(),
        _ => UiStrings.OrderElsewhere(),
    };

    /// <summary>The words for a class of value format.</summary>
    public static string FormatWords(ValueFormatClass format) => format switch
    {
        ValueFormatClass.DateTimeToYear => UiStrings.FormatDateTimeToYear(),
        ValueFormatClass.DateTimeToMonth => UiStrings.FormatDateTimeToMonth(),
        ValueFormatClass.DateTimeToDay => UiStrings.FormatDateTimeToDay(),
        ValueFormatClass.DateTimeToHour => UiStrings.FormatDateTimeToHour(),
        ValueFormatClass.DateTimeToMinute => UiStrings.FormatDateTimeToMinute(),
        ValueFormatClass.DateTimeToSecond => UiStrings.FormatDateTimeToSecond(),
        ValueFormatClass.DateTimeToFraction => UiStrings.FormatDateTimeToFraction(),
        ValueFormatClass.DateTimeToYearWithOffset => UiStrings.FormatDateTimeToYearWithOffset(),
        ValueFormatClass.DateTimeToMonthWithOffset => UiStrings.FormatDateTimeToMonthWithOffset(),
        ValueFormatClass.DateTimeToDayWithOffset => UiStrings.FormatDateTimeToDayWithOffset(),
        ValueFormatClass.DateTimeToHourWithOffset => UiStrings.FormatDateTimeToHourWithOffset(),
        ValueFormatClass.DateTimeToMinuteWithOffset => UiStrings.FormatDateTimeToMinuteWithOffset(),
        ValueFormatClass.DateTimeToSecondWithOffset => UiStrings.FormatDateTimeToSecondWithOffset(),
        ValueFormatClass.DateTimeToFractionWithOffset => UiStrings.FormatDateTimeToFractionWithOffset(),
        ValueFormatClass.NotADateTime => UiStrings.FormatNotADateTime(),
        ValueFormatClass.WholeNumber => UiStrings.FormatWholeNumber(),
        ValueFormatClass.DecimalNumber => UiStrings.FormatDecimalNumber(),
        ValueFormatClass.NotANumber => UiStrings.FormatNotANumber(),
        ValueFormatClass.TextNumber => UiStrings.FormatTextNumber(),
        ValueFormatClass.Text => UiStrings.FormatText(),
        _ => "",
    };

    /// <summary>
    /// Formats keep the cell's order and are joined with the list conjunction; no formats reads as
    /// the no-formats wording.
    /// </summary>
    private static string FormatList(SideCell? cell)
    {
        if (cell != null && cell.Formats.Count != 0)
        {
            return Listed([.. cell.Formats.Select(f => FormatWords(f.Item))]);
        }
        return UiStrings.NoFormats();
    }

    /// <summary>What the reference defines for the element on one side, at the version that side was read as.</summary>
    public static string Definition(StructureDiffRow row, TypeComparison comparison, bool source)
    {
        // The element is taken from the asked-for side only, so a side without the segment, or a
        // set-aside row, has no definition.
        SegmentKey segment = source ? row.SourceSegment : row.CompareToSegment;
        if (segment.Code.IsEmpty || row.Level == RowLevel.UnrecognisedLines)
        {
            return "";
        }
        // Each side is looked up at the version it was read as, so the two columns can come from
        // different versions.
        string version = (source ? comparison.SourceReadAs : comparison.CompareToReadAs).Value;
        if (version.Length == 0)
        {
            version = UiStrings.DefaultVersion();
        }
        string code = segment.Code.Value;
        // Any exception in the reference lookups leaves the definition empty.
        try
        {
            if (!Hl7Reference.TryGet(version, out Hl7RefVersion? reference) || reference == null)
            {
                return "";
            }
            // A Z code is worded as a local segment on its own row and leaves every row beneath it
            // blank, without asking the reference.
            if (segment.Code.IsZ)
            {
                return row.Level == RowLevel.Segment ? UiStrings.LocalSegment() : "";
            }
            switch (row.Level)
            {
                case RowLevel.Segment:
                    if (!reference.Segments.ContainsKey(code))
                    {
                        return UiStrings.SegmentNotDefinedAt() + version;
                    }
                    // A defined segment is described by where the side's message structure places
                    // it; no placement gives an empty string.
                    return StructurePlacement(reference, source ? comparison.SourceType : comparison.CompareToType, segment) ?? "";
                case RowLevel.Field:
                    RefField? field = reference.GetField(code, row.Field);
                    // An undefined field names the version it was missing from, between the
                    // not-defined prefix and suffix.
                    return field != null ? FieldDefinition(field) : UiStrings.FieldNotDefinedAt() + version + UiStrings.NotDefinedSuffix();
                case RowLevel.Variant:
                    if (row.Variant.IsEmpty)
                    {
                        return UiStrings.NoVariantStated();
                    }
                    // The variant's description is added when the reference has the data type;
                    // otherwise only the code and suffix show.
                    string? name = reference.FindDataType(row.Variant.Value)?.Name;
                    return name != null
                        ? row.Variant.Value + ": " + name + UiStrings.VariantSuffix()
                        : row.Variant.Value + UiStrings.VariantSuffix();
                case RowLevel.Component:
                case RowLevel.SubComponent:
                    // Component rows pass sub-component 0, so one path shape serves both levels.
                    int sub = row.Level == RowLevel.SubComponent ? row.SubComponent : 0;
                    // Without a variant the path starts at the segment and field. With a variant
                    // it starts at that data type, with field 0.
                    Hl7ElementPath path = row.Variant.IsEmpty
                        ? new Hl7ElementPath(code, true, row.Field, row.Component, sub)
                        : new Hl7ElementPath(row.Variant.Value, false, 0, row.Component, sub);
                    RefElement? element = reference.ResolveElement(path);
                    return element != null
                        ? ElementDefinition(element)
                        : row.Level == RowLevel.Component
                            ? UiStrings.ComponentNotDefinedAt() + version + UiStrings.NotDefinedSuffix()
                            : UiStrings.SubComponentNotDefinedAt() + version + UiStrings.NotDefinedSuffix();
                default:
                    return "";
            }
        }
        catch (Exception) { return ""; }
    }

    private static string FieldDefinition(RefField field)
    {
        // The type code and required flag always come first, in that order.
        List<string> parts = [field.TypeCode, field.Required ? "Required" : "Optional"];
        // One repetition, unbounded (int.MaxValue) and any other maximum each get their own
        // wording; 4 reads as "up to 4 times" after the UiStrings prefix.
        parts.Add(field.MaxRepetitions switch
        {
            1 => "Does not repeat",
            int.MaxValue => UiStrings.RepeatsUnbounded(),
            _ => UiStrings.RepeatsUpTo() + Number(field.MaxRepetitions) + " times",
        });
        // A zero or negative length is left out instead of shown.
        if (field.Length > 0)
        {
            parts.Add(UiStrings.LengthPrefix() + Number(field.Length));
        }
        if (field.Table != null)
        {
            parts.Add(UiStrings.TablePrefix() + field.Table);
        }
        // Empty parts are dropped, so an empty type code does not leave a doubled separator.
        return string.Join(UiStrings.PartSeparator(), parts.Where(p => p.Length > 0));
    }

    private static string ElementDefinition(RefElement element)
    {
        List<string> parts = [];
        if (element.TypeCode.Length > 0)
        {
            parts.Add(element.TypeCode);
        }
        if (element.Table != null)
        {
            parts.Add(UiStrings.TablePrefix() + element.Table);
        }
        // An element with neither a type nor a table still gets the no-detail wording rather than
        // an empty cell.
        return parts.Count != 0 ? string.Join(UiStrings.PartSeparator(), parts) : UiStrings.NoDefinitionDetail();
    }

    /// <summary>Where the message structure for the event places the segment, and whether it is required or repeats there.</summary>
    private static string? StructurePlacement(Hl7RefVersion version, MessageTypeKey type, SegmentKey segment)
    {
        // An unrecognised or typeless message has no structure to search, and the null gives an
        // empty definition.
        if (!type.Recognised || type.Type.IsEmpty)
        {
            return null;
        }
        // The event leads to its structure id, then to the structure itself; a missing link at
        // either step gives null.
        RefEvent? refEvent = version.GetEvent(type.Type.Value, type.Trigger.Value);
        RefStructure? structure = refEvent != null ? version.FindStructure(refEvent.StructureId) : null;
        if (structure == null)
        {
            return null;
        }
        // Each candidate is one place the segment appears. It carries the required and repeating
        // flags inherited from enclosing groups and the names known to come before it.
        List<(bool Required, bool Repeating, HashSet<string> After)> candidates = [];
        CollectCandidates(structure.Items, true, false, new HashSet<string>(StringComparer.Ordinal));
        // A structure that never names the segment says so, naming the structure id and version.
        if (candidates.Count == 0)
        {
            return UiStrings.NotInStructure() + structure.Id + UiStrings.AtVersion() + version.Version;
        }
        (bool Required, bool Repeating, HashSet<string> After) found = segment.HasAnchor
            ? candidates.FirstOrDefault(c => c.After.Contains(segment.Anchor.Value))
            : default;
        // With no anchor, or no candidate that follows the anchor, After stays null in the default
        // tuple, so the first place in the structure is used.
        if (found.After == null)
        {
            found = candidates[0];
        }
        return (found.Required ? UiStrings.RequiredIn() : UiStrings.OptionalIn())
            + (found.Repeating ? UiStrings.RepeatingMark() : "") + " in " + structure.Id;

        void CollectCandidates(IReadOnlyList<RefStructureItem> items, bool required, bool repeating, HashSet<string> after)
        {
            // Each level starts its own set from the incoming one. Names seen inside a group
            // therefore never reach the items after that group.
            HashSet<string> seen = new(after, StringComparer.Ordinal);
            for (int i = 0; i < items.Count; i++)
            {
                RefStructureItem item = items[i];
                if (item.IsGroup)
                {
                    // A group is required only if it and every enclosing group are required, and
                    // repeating if any of them repeats.
                    CollectCandidates(item.Children, required && item.Required, repeating || item.Repeating, seen);
                }
                else
                {
                    if (item.Name == segment.Code.Value)
                    {
                        // A candidate keeps the set as it stood before this item, so only earlier
                        // segments count as coming after.
                        candidates.Add((required && item.Required, repeating || item.Repeating, seen));
                    }
                    // Only a required segment, or the first item of a list, is added to what later
                    // items come after. A new set is built each time, so candidates already stored
                    // keep their own sets.
                    if (item.Required || i == 0)
                    {
                        seen = new HashSet<string>(seen, StringComparer.Ordinal) { item.Name };
                    }
                }
            }
        }
    }

    /// <summary>What a side was found to carry, counted within the element that holds it.</summary>
    public static string Found(StructureDiffRow row, SideCell? cell)
    {
        if (cell == null)
        {
            return "-";
        }
        switch (row.Level)
        {
            case RowLevel.Segment:
                if (cell.Instances == 1)
                {
                    // A single message reads simply as populated or blank.
                    return cell.MessagesWith <= 0 ? "Blank in every message" : "Populated";
                }
                // Several messages give, for example, "3 of 10 messages".
                return $"{Number(cell.MessagesWith)} of {Count(cell.Instances, "message")}";
            case RowLevel.UnrecognisedLines:
                return CountedStateText(row, cell);
            case RowLevel.Variant:
                return $"{Number(cell.Populated)} of {Number(cell.Instances)} {Parent(row)}";
            default:
                if (cell.Instances == 1)
                {
                    // A single instance names its one state, with populated winning over empty and
                    // empty over blank.
                    return cell.Populated > 0 ? "populated value" : cell.Null > 0 ? "empty value" : "blank value";
                }
                List<string> parts = [];
                if (cell.Populated > 0)
                {
                    parts.Add(UiStrings.PopulatedCountPrefix() + Number(cell.Populated));
                }
                if (cell.Null > 0)
                {
                    parts.Add(UiStrings.EmptyCountPrefix() + Number(cell.Null));
                }
                if (cell.NoData > 0)
                {
                    parts.Add(UiStrings.BlankCountPrefix() + Number(cell.NoData));
                }
                // Several instances list each non-zero count, then the total and parent in
                // brackets. For example, populated 7 and blank 3 of 10 in PID.
                return $"{string.Join(UiStrings.PartSeparator(), parts)}{UiStrings.FoundOfPrefix()}{Number(cell.Instances)} {Parent(row)}{UiStrings.CountClose()}";
        }
    }

    /// <summary>The element that holds a row's element.</summary>
    private static string Parent(StructureDiffRow row)
    {
        string segment = !row.SourceSegment.Code.IsEmpty ? row.SourceSegment.Code.Value : row.CompareToSegment.Code.Value;
        // A field's parent is its segment. A variant or component belongs to its field, a
        // sub-component to its component, and any other level falls back to the segment.
        return row.Level switch
        {
            RowLevel.Field => segment,
            RowLevel.Variant or RowLevel.Component => $"{segment}-{row.Field}",
            RowLevel.SubComponent => $"{segment}-{row.Field}.{row.Component}",
            _ => segment,
        };
    }

    /// <summary>The value formats a side carries, each with how many values had it.</summary>
    public static string Values(SideCell? cell)
    {
        if (cell != null && cell.Formats.Count != 0)
        {
            // Each format is followed by how many values had it, in the cell's order.
            return string.Join(UiStrings.PartSeparator(), cell.Formats.Select(f => FormatWords(f.Item) + UiStrings.CountOpen() + Number(f.Count) + UiStrings.CountClose()));
        }
        return "";
    }

    /// <summary>How many times the element came, each with how many messages it came that often in.</summary>
    public static string RepeatsText(StructureDiffRow row, SideCell? cell)
    {
        // Segment rows use per-message counts, and lower rows use repetitions. Both are sorted
        // ascending, each with its number of messages.
        IReadOnlyList<CountOf<int>>? counts = row.Level != RowLevel.Segment ? cell?.Repetitions : cell?.CountPerMessage;
        if (counts != null && counts.Count != 0)
        {
            return string.Join(UiStrings.PartSeparator(), counts.OrderBy(c => c.Item).Select(c => Times(c.Item) + UiStrings.CountOpen() + Number(c.Count) + UiStrings.CountClose()));
        }
        return "";
    }

    /// <summary>
    /// True only when some count is above one; a missing cell or no counts gives false.
    /// </summary>
    public static bool AnyRepeat(StructureDiffRow row, SideCell? cell)
    {
        IReadOnlyList<CountOf<int>>? counts = row.Level != RowLevel.Segment ? cell?.Repetitions : cell?.CountPerMessage;
        return counts != null && counts.Any(c => c.Item > 1);
    }

    /// <summary>
    /// Gives the same lines as NoteLines, on one line.
    /// </summary>
    public static string NotesText(SideCell? cell, VersionCode version) =>
        string.Join("; ", NoteLines(cell, version));

    /// <summary>A side's sample messages, grouped by what they did with the element.</summary>
    public static IReadOnlyList<MessageGroup> MessageGroups(StructureDiffRow row, SideCell? cell)
    {
        List<MessageGroup> groups = [];
        if (cell == null)
        {
            // A side without a cell has no samples, so an empty list is returned, not null.
            return groups;
        }
        // Segment and set-aside rows split messages into those with and without the element. The
        // absent total is Instances minus MessagesWith.
        if (row.Level is RowLevel.Segment or RowLevel.UnrecognisedLines)
        {
            Add(row.Level == RowLevel.Segment ? UiStrings.SegmentPresentState() : UiStrings.SetAsidePresentState(), cell.PopulatedSamples, cell.MessagesWith);
            Add(row.Level == RowLevel.Segment ? UiStrings.SegmentAbsentState() : "Nothing set aside", cell.NoDataSamples, cell.Instances - cell.MessagesWith);
        }
        else
        {
            // Value rows pass no total, since their samples come from instances, not messages.
            Add("populated value", cell.PopulatedSamples, null);
            Add("empty value", cell.NullSamples, null);
            Add("blank value", cell.NoDataSamples, null);
        }
        return groups;

        void Add(string state, IReadOnlyList<MessageRef> samples, int? total)
        {
            // A state with no samples adds no group.
            if (samples.Count == 0)
            {
                return;
            }
            // With a known total, "N more" counts the messages not sampled. Without one, twenty or
            // more samples are marked as capped.
            string more = total.HasValue
                ? total.Value > samples.Count ? UiStrings.MoreSamplesPrefix() + Number(total.Value - samples.Count) + " more" : ""
                : samples.Count < 20 ? "" : UiStrings.SamplesCapped();
            // Samples are sorted by message number, whatever order they were collected in.
            groups.Add(new MessageGroup(state, samples.OrderBy(m => m.MessageNumber).ToList(), more));
        }
    }

    /// <summary>A side's selected messages, by number.</summary>
    public static string SelectionChoice(IReadOnlyList<MessageRef> selected) => selected.Count switch
    {
        0 => UiStrings.NoSelection(),
        1 => UiStrings.SelectionOnePrefix() + MessageNumber(selected[0]) + UiStrings.CountClose(),
        _ => UiStrings.SelectionManyPrefix() + Number(selected.Count) + UiStrings.SelectionManySuffix(),
    };

    /// <summary>A side's whole list, with how many messages it showed and what narrowed it.</summary>
    public static string WholeListChoice(long count, ShownListKind kind)
    {
        // Only a search or a filter adds a suffix; the default kind means the list was not
        // narrowed.
        string narrowed = kind == ShownListKind.Search ? UiStrings.SearchSuffix()
            : kind == ShownListKind.Filter ? UiStrings.FilterSuffix()
            : "";
        // Zero or negative counts both read as empty; narrowed lists use the prefix form, so the
        // suffix can follow.
        if (count <= 0L)
        {
            return kind != default ? UiStrings.WholeListEmptyPrefix() + narrowed : UiStrings.WholeListEmpty();
        }
        if (count == 1L)
        {
            return kind != default ? UiStrings.WholeListOnePrefix() + narrowed : UiStrings.WholeListOne();
        }
        // Two or more messages give the count between the prefix and suffix, then any narrowing.
        return UiStrings.WholeListPrefix() + Number(count) + UiStrings.WholeListCountSuffix() + narrowed;
    }

    /// <summary>
    /// Invariant culture with no format string, unlike Number, so a message number reads the same
    /// whatever culture the screen uses.
    /// </summary>
    public static string MessageNumber(MessageRef message) =>
        message.MessageNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>One side's messages, their types, and the versions and encodings they declared.</summary>
    public static string SideFactsLine(StructureCompareReport report, bool compareToSide)
    {
        SideFacts facts = compareToSide ? report.CompareTo : report.Source;
        List<string> parts = [];
        string head = Count(facts.Messages, "message");
        // One type is named outright. Two or three are each named with a count. More than three
        // are only counted.
        if (facts.Types.Count == 1)
        {
            head = head + ": " + TypeName(facts.Types[0].Item);
        }
        else if (facts.Types.Count > 1 && facts.Types.Count <= 3)
        {
            head = head + ": " + string.Join(", ", facts.Types.Select(t => TypeName(t.Item) + UiStrings.CountOpen() + Number(t.Count) + UiStrings.CountClose()));
        }
        else if (facts.Types.Count > 3)
        {
            head = head + " of " + Number(facts.Types.Count) + UiStrings.TypesSuffix();
        }
        parts.Add(head);
        // Messages without an MSH and unreadable messages get their own parts, with singular
        // wording for one.
        if (facts.MessagesWithoutMsh > 0)
        {
            parts.Add(facts.MessagesWithoutMsh == 1 ? UiStrings.OneWithoutMsh() : Number(facts.MessagesWithoutMsh) + UiStrings.WithoutMshSuffix());
        }
        if (facts.MessagesUnreadable > 0)
        {
            parts.Add(facts.MessagesUnreadable == 1 ? UiStrings.OneUnreadable() : Number(facts.MessagesUnreadable) + UiStrings.UnreadableSuffix());
        }
        // Envelopes come from every type comparison for this side; a type the side lacks has none
        // and is skipped.
        List<EnvelopeFacts> envelopes = [.. report.Types
            .Select(t => compareToSide ? t.CompareToEnvelope : t.SourceEnvelope)
            .Where(e => e != null)
            .Select(e => e!)];
        if (envelopes.Count > 0)
        {
            // Versions are ranked by total count across envelopes, most common first, then by
            // text.
            List<string> versions = GroupCountsByText(envelopes.SelectMany(e => e.DeclaredVersions), v => v.Value);
            bool undeclared = envelopes.Any(e => e.VersionNotDeclared > 0);
            bool unrecognised = envelopes.Any(e => e.VersionUnrecognised > 0);
            // A side where versions were only undeclared, or only unrecognised, gets a single
            // sentence. Any other mix lists the declared versions with those markers after them.
            if (versions.Count == 0 && !unrecognised && undeclared)
            {
                parts.Add(UiStrings.VersionNotDeclaredLine());
            }
            else if (versions.Count == 0 && unrecognised && !undeclared)
            {
                parts.Add(UiStrings.VersionNotRecognisedLine());
            }
            else if (versions.Count > 0 || undeclared || unrecognised)
            {
                if (undeclared)
                {
                    versions.Add("not declared");
                }
                if (unrecognised)
                {
                    versions.Add("not recognised");
                }
                parts.Add(UiStrings.VersionsPrefix() + Listed(versions));
            }
            // Encodings are ranked the same way, with a not-recognised marker at the end when any
            // envelope had one.
            List<string> encodings = GroupCountsByText(envelopes.SelectMany(e => e.Encodings), e => e.Value);
            if (envelopes.Any(e => e.EncodingUnrecognised > 0))
            {
                encodings.Add(UiStrings.EncodingNotRecognised());
            }
            if (encodings.Count > 0)
            {
                parts.Add(Listed(encodings));
            }
        }
        return string.Join(UiStrings.PartSeparator(), parts);
    }

    /// <summary>A message type as offered for choosing, with how many messages each side holds of it.</summary>
    public static string TypeChoice(TypeComparison comparison) => comparison.Sides switch
    {
        TypeSides.SourceOnly =>
            $"{Sentence(TypeName(comparison.SourceType))}{UiStrings.TypeChoiceJoin()}{Number(comparison.SourceMessages)} in {SourceSide}{UiStrings.TypeChoiceOnly()}",
        TypeSides.CompareToOnly =>
            $"{Sentence(TypeName(comparison.CompareToType))}{UiStrings.TypeChoiceJoin()}{Number(comparison.CompareToMessages)} in {CompareToSide}{UiStrings.TypeChoiceOnly()}",
        _ =>
            $"{Sentence(TypeName(comparison.SourceType))}{UiStrings.TypeChoiceJoin()}{Number(comparison.SourceMessages)} in {SourceSide}, {Number(comparison.CompareToMessages)} in {CompareToSide}",
    };

    /// <summary>What was compared for one message type.</summary>
    public static string ComparedLine(TypeComparison comparison) => comparison.Sides switch
    {
        TypeSides.SourceOnly =>
            $"{UiStrings.ComparedNone()}{CompareToSide}{UiStrings.ComparedNoneType()}{TypeName(comparison.SourceType)}{UiStrings.ComparedNoneEnd()}",
        TypeSides.CompareToOnly =>
            $"{UiStrings.ComparedNone()}{SourceSide}{UiStrings.ComparedNoneType()}{TypeName(comparison.CompareToType)}{UiStrings.ComparedNoneEnd()}",
        _ =>
            $"{UiStrings.ComparedPrefix()}{Count(comparison.SourceMessages, "message")} in {SourceSide}{UiStrings.Against()}{Number(comparison.CompareToMessages)} in {CompareToSide}.",
    };

    /// <summary>How many elements differ for one message type.</summary>
    public static string Summary(TypeComparison comparison)
    {
        // A type only one side holds is summed up by its name, that side, and its message count.
        if (comparison.Sides == TypeSides.SourceOnly)
        {
            return $"{TypeName(comparison.SourceType)}{UiStrings.SummaryOnlyIn()}{SourceSide}{UiStrings.CountOpen()}{Count(comparison.SourceMessages, "message")}{UiStrings.SummaryOnlyInEnd()}";
        }
        if (comparison.Sides == TypeSides.CompareToOnly)
        {
            return $"{TypeName(comparison.CompareToType)}{UiStrings.SummaryOnlyIn()}{CompareToSide}{UiStrings.CountOpen()}{Count(comparison.CompareToMessages, "message")}{UiStrings.SummaryOnlyInEnd()}";
        }
        DifferenceCounts counts = comparison.Counts;
        List<string> parts = [];
        if (counts.Segments > 0)
        {
            // Counts are listed from segment down to sub-component, each only when non-zero and
            // pluralised by Count.
            parts.Add(Count(counts.Segments, UiStrings.SegmentNoun()));
        }
        if (counts.Fields > 0)
        {
            parts.Add(Count(counts.Fields, UiStrings.FieldNoun()));
        }
        if (counts.Components > 0)
        {
            parts.Add(Count(counts.Components, UiStrings.ComponentNoun()));
        }
        if (counts.SubComponents > 0)
        {
            parts.Add(Count(counts.SubComponents, UiStrings.SubComponentNoun()));
        }
        // No counted difference plus too few messages gives both sides' counts and the figure
        // needed. The lead depends on whether the envelopes differ.
        if (parts.Count == 0 && comparison.TooFewToCompare)
        {
            string tooFew = $"{Number(comparison.SourceMessages)} in {SourceSide}, {Number(comparison.CompareToMessages)} in {CompareToSide}"
                + UiStrings.TooFewJoin() + UiStrings.TooFewNeeded() + Number(5) + ".";
            return comparison.Envelope != default ? UiStrings.TooFewEnvelope() + tooFew : UiStrings.TooFewNoEnvelope() + tooFew;
        }
        if (parts.Count == 0)
        {
            // No differences at all still mentions differing envelopes when there are any.
            return comparison.Envelope != default ? UiStrings.SameButEnvelope() : UiStrings.SameStructure();
        }
        // The verb is singular only when the total is one. For example, 2 fields and 1 component
        // read "2 fields and 1 component", then the plural verb.
        string differ = counts.Total == 1 ? UiStrings.DiffersOne() : UiStrings.DiffersMany();
        return Oxford(parts) + " " + differ + ".";
    }

    public static IReadOnlyList<string> EnvelopeLines(TypeComparison comparison)
    {
        List<string> lines = [.. EnvelopeItems(comparison).Select(i => i.Sentence)];
        // Unmodelled types add their note after any envelope sentences.
        if (!comparison.Modelled)
        {
            lines.Add(UiStrings.NotModelledNote());
        }
        return lines;
    }

    /// <summary>The header facts in which the two sides differ: version, encoding characters and message structure.</summary>
    public static IReadOnlyList<EnvelopeItem> EnvelopeItems(TypeComparison comparison)
    {
        List<EnvelopeItem> items = [];
        EnvelopeFacts? source = comparison.SourceEnvelope;
        EnvelopeFacts? compareTo = comparison.CompareToEnvelope;
        // Version, encoding and structure items are added in that order, each only when its
        // envelope flag is set. Each item carries a key, a label, both sides' declarations and a
        // full sentence.
        if (comparison.Envelope.HasFlag(EnvelopeDifference.Version))
        {
            string s = VersionDeclaration(source);
            string c = VersionDeclaration(compareTo);
            items.Add(new EnvelopeItem(UiStrings.VersionKey(), UiStrings.VersionLabel(), s, c,
                $"{UiStrings.VersionSentence()}{s} / {c}{UiStrings.VersionSentenceEnd()}"));
        }
        if (comparison.Envelope.HasFlag(EnvelopeDifference.EncodingCharacters))
        {
            string s = EncodingDeclaration(source);
            string c = EncodingDeclaration(compareTo);
            items.Add(new EnvelopeItem(UiStrings.EncodingKey(), UiStrings.EncodingLabel(), s, c,
                $"{UiStrings.EncodingSentence()}{s} / {c}."));
        }
        if (comparison.Envelope.HasFlag(EnvelopeDifference.MessageStructure))
        {
            string s = StructureDeclaration(source);
            string c = StructureDeclaration(compareTo);
            items.Add(new EnvelopeItem(UiStrings.StructureKey(), UiStrings.StructureLabel(), s, c,
                $"{UiStrings.StructureSentence()}{s} / {c}."));
        }
        return items;
    }

    /// <summary>How many notes each side's messages drew against the version they were read as.</summary>
    public static string NotesLine(TypeComparison comparison)
    {
        // A side is mentioned only when it drew notes, naming the version it was read as.
        List<string> parts = [];
        if (comparison.Counts.SourceNotes > 0)
        {
            parts.Add($"{Count(comparison.Counts.SourceNotes, UiStrings.NoteNoun())}{UiStrings.NotesAgainst()}{comparison.SourceReadAs.Value} in {SourceSide}");
        }
        if (comparison.Counts.CompareToNotes > 0)
        {
            parts.Add($"{Count(comparison.Counts.CompareToNotes, UiStrings.NoteNoun())}{UiStrings.NotesAgainst()}{comparison.CompareToReadAs.Value} in {CompareToSide}");
        }
        return string.Join(", ", parts);
    }

    /// <summary>Each way a side's messages went beyond what the version defines.</summary>
    public static IReadOnlyList<string> NoteLines(SideCell? cell, VersionCode version)
    {
        List<string> lines = [];
        // A missing cell or one without notes gives an empty list.
        if (cell == null || !cell.Notes.Any)
        {
            return lines;
        }
        string v = version.Value;
        // Each kind of note adds one line naming the version and, for several instances, how many
        // of them drew it.
        if (cell.Notes.PastLastField > 0)
        {
            lines.Add(UiStrings.FieldNotDefinedAt() + v + UiStrings.PastLastFieldNote() + OfInstances(cell.Notes.PastLastField));
        }
        if (cell.Notes.PastLastComponent > 0)
        {
            lines.Add(UiStrings.ComponentNotDefinedAt() + v + UiStrings.PastLastComponentNote() + OfInstances(cell.Notes.PastLastComponent));
        }
        if (cell.Notes.RepeatsWhereOneAllowed > 0)
        {
            lines.Add(UiStrings.RepeatsNotAllowedPrefix() + v + UiStrings.RepeatsNotAllowedNote() + OfInstances(cell.Notes.RepeatsWhereOneAllowed));
        }
        if (cell.Notes.LongerThanDefined > 0)
        {
            lines.Add(UiStrings.LongerPrefix() + v + UiStrings.LongerNote() + OfInstances(cell.Notes.LongerThanDefined));
        }
        return lines;

        // A single instance gets no "n of m", since the line already says it happened.
        string OfInstances(int count) => cell.Instances <= 1
            ? ""
            : $"{UiStrings.NoteCountPrefix()}{Number(count)} of {Number(cell.Instances)}{UiStrings.CountClose()}";
    }

    /// <summary>One side's segment order as a line of labels.</summary>
    public static string Notation(TypeComparison comparison, bool source)
    {
        List<string> slots = [];
        // Slots are walked in the comparison's sequence, and those absent on this side are
        // skipped, so each side's line keeps the shared order.
        foreach (SequenceSlot slot in comparison.Sequence)
        {
            if (source ? slot.InSource : slot.InCompareTo)
            {
                slots.Add(SlotText(slot, source));
            }
        }
        return string.Join(" ", slots);
    }

    public static string SlotText(SequenceSlot slot, bool source)
    {
        // A slot the side lacks gives an empty string when SlotText is called directly.
        if (source ? !slot.InSource : !slot.InCompareTo)
        {
            return "";
        }
        string text = SegmentLabel(source ? slot.SourceKey : slot.CompareToKey);
        // Repeat brackets go on first and optional brackets around them, so a repeating optional
        // segment shows its repeat marks inside the optional ones.
        if (source ? slot.SourceRepeats : slot.CompareToRepeats)
        {
            text = UiStrings.RepeatOpen() + text + UiStrings.RepeatClose();
        }
        if (source ? slot.SourceOptional : slot.CompareToOptional)
        {
            text = UiStrings.OptionalOpen() + text + UiStrings.OptionalClose();
        }
        return text;
    }

    /// <summary>A message type by name, or that no version names it.</summary>
    public static string TypeName(MessageTypeKey key)
    {
        // An unrecognised type reads as unnamed by any held version instead of as an empty label.
        if (!key.Recognised)
        {
            return "not named in any version we hold";
        }
        return TypeDisplay(key);
    }

    /// <summary>
    /// A recognised type reads "ADT^A01", or the type alone when there is no trigger; an
    /// unrecognised type gives "".
    /// </summary>
    public static string TypeDisplay(MessageTypeKey key) =>
        key.Recognised ? key.Trigger.IsEmpty ? key.Type.Value! : key.Type.Value + "^" + key.Trigger.Value : "";

    private static string VersionDeclaration(EnvelopeFacts? facts)
    {
        // A side with no envelope shows a dash.
        if (facts == null)
        {
            return "-";
        }
        // Declared values come first, then the not-declared and not-recognised markers. A side
        // with none of these shows a dash, not an empty cell; the encoding and structure
        // declarations below follow the same pattern.
        List<string> words = [.. facts.DeclaredVersions.Select(v => v.Item.Value!)];
        if (facts.VersionNotDeclared > 0)
        {
            words.Add("not declared");
        }
        if (facts.VersionUnrecognised > 0)
        {
            words.Add("not recognised");
        }
        return words.Count > 0 ? Listed(words) : "-";
    }

    private static string EncodingDeclaration(EnvelopeFacts? facts)
    {
        if (facts == null)
        {
            return "-";
        }
        List<string> words = [.. facts.Encodings.Select(e => e.Item.Value!)];
        if (facts.EncodingUnrecognised > 0)
        {
            words.Add("not recognised");
        }
        return words.Count > 0 ? Listed(words) : "-";
    }

    private static string StructureDeclaration(EnvelopeFacts? facts)
    {
        if (facts == null)
        {
            return "-";
        }
        List<string> words = [.. facts.Structures.Select(s => s.Item.Value!)];
        if (facts.StructureNotDeclared > 0)
        {
            words.Add("not declared");
        }
        if (facts.StructureUnrecognised > 0)
        {
            words.Add("not recognised");
        }
        return words.Count > 0 ? Listed(words) : "-";
    }

    #endregion

    #region Group, type and version choices on the folder-choice panel

    /// <summary>The messages a compare side reads, as named on the folder-choice panel.</summary>
    public static string SideChoice(StructureExportSide side) => side.Choice switch
    {
        ExportChoice.Selected => SelectionChoice(side.Selected),
        _ => WholeListChoice(side.ShownCount, side.ListKind),
    };

    /// <summary>The heading for a message type's own tab.</summary>
    public static string TypeHeading(TypeComparison comparison) => Sentence(TypeName(comparison.Sides == TypeSides.CompareToOnly
        ? comparison.CompareToType : comparison.SourceType));

    #endregion

    #region Book-keeping sentences

    /// <summary>The event line: which events the two sides share, and which only one side holds.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="report"/> is <see langword="null"/>.</exception>
    public static string EventsLine(StructureCompareReport report)
    {
        // Unlike the other methods here, a null report throws instead of giving empty wording.
        ArgumentNullException.ThrowIfNull(report);
        // Shared types and Source-only types are named by their Source type key, and Compare
        // To-only types by theirs.
        List<MessageTypeKey> shared = [.. report.Types.Where(v => v.Sides == TypeSides.Both).Select(v => v.SourceType)];
        List<MessageTypeKey> onlySource = [.. report.Types.Where(v => v.Sides == TypeSides.SourceOnly).Select(v => v.SourceType)];
        List<MessageTypeKey> onlyCompareTo = [.. report.Types.Where(v => v.Sides == TypeSides.CompareToOnly).Select(v => v.CompareToType)];
        // A report with no types gives an empty line.
        if (shared.Count + onlySource.Count + onlyCompareTo.Count == 0)
        {
            return "";
        }
        // When every event is shared, up to six are named and more are only counted.
        if (onlySource.Count == 0 && onlyCompareTo.Count == 0)
        {
            return shared.Count <= ExampleCount
                ? "The same events in both: " + Events(shared) + "."
                : $"The same {Number(shared.Count)} events in both lists.";
        }
        // The shared clause always leads, even as "No events in common". The one-side clauses
        // follow, and Sentence raises the first letter.
        List<string> extras = [
            shared.Count == 0 ? "No events in common"
                : shared.Count > ExampleCount ? Number(shared.Count) + " events in common"
                : Events(shared) + " events in common",
        ];
        if (onlySource.Count > 0)
        {
            extras.Add(Events(onlySource) + UiStrings.OnlyInSourceSuffix());
        }
        if (onlyCompareTo.Count > 0)
        {
            extras.Add(Events(onlyCompareTo) + UiStrings.OnlyInCompareToSuffix());
        }
        return Sentence(string.Join("; ", extras)) + ".";
    }

    /// <summary>Up to six event labels, joined in a list.</summary>
    private static string Events(IReadOnlyList<MessageTypeKey> e)
    {
        // Nine events give five names and "4 more", so the list never goes past six entries.
        List<string> labels = [.. e.Select(TypeName)];
        if (labels.Count > ExampleCount)
        {
            return Oxford([.. labels.Take(ExampleCount - 1), Number(labels.Count - (ExampleCount - 1)) + " more"]);
        }
        return Oxford(labels);
    }

    /// <summary>The level of an element, in words.</summary>
    public static string LevelWords(RowLevel level) => level switch
    {
        RowLevel.Segment => "a segment",
        RowLevel.Field => "a field",
        RowLevel.Variant => "a field that is sometimes solved as another data type",
        RowLevel.Component => "a component",
        RowLevel.SubComponent => "a sub-component",
        _ => "-",
    };

    /// <summary>The one answer each row's badge gives.</summary>
    public static string ResultWords(StructureDiffRow row)
    {
        // OnlyInSource is checked first, so a row flagged both ways reads as Source-only.
        if (row.Differences.HasFlag(DifferenceKinds.OnlyInSource))
        {
            return "in Source and not in Compare To";
        }
        if (row.Differences.HasFlag(DifferenceKinds.OnlyInCompareTo))
        {
            return "in Compare To and not in Source";
        }
        // Rows differing only through their children read as the same; only a row's own difference
        // reads as different.
        return !row.HasOwnDifference ? "Same for every event both messages share" : "Different for a message type";
    }

    /// <summary>A side's sample messages, group by group.</summary>
    public static string MessagesLine(StructureDiffRow row, SideCell? cell) =>
        string.Join("; ", MessageGroups(row, cell).Select(MessageGroupLine));

    /// <summary>
    /// For example, the state, then each sample's prefixed number separated by commas, then any
    /// more-note after a space.
    /// </summary>
    private static string MessageGroupLine(MessageGroup group) =>
        group.State + " " + string.Join(", ", group.Messages.Select(m => UiStrings.MessageNumberPrefix() + MessageNumber(m)))
        + (group.More.Length > 0 ? " " + group.More : "");

    /// <summary>How many rows the screen is showing, and of how many.</summary>
    public static string RowsLine(int shown, int total, bool differencesOnly)
    {
        // When all rows are shown, only the total is given.
        if (!differencesOnly)
        {
            return "Every element of " + Count(total, "element") + ".";
        }
        return $"{Number(shown)} of {Count(total, "element")}; the rest are the same in both.";
    }

    /// <summary>How the figures above were worked out.</summary>
    public static IReadOnlyList<string> HowItWasMade() =>
    [
        "A message is read only through its MSH, by its x.x version, its encoding characters and its first segment.",
        "Each message is assigned to the segments the segment definitions name plainly at that version, with its segment repeats and its fields as each of those segments defines them at that version, from what the message actually puts in its fields.",
        "Each message is then assigned to the message fields the message definitions name plainly at that version, with its repeats and its components from what the message actually puts in it.",
        "An element only one event carries is still compared by position along the range of events the two sides share, in the order they first appear.",
    ];

    #endregion

    #region Shared formatting

    /// <summary>
    /// Plurals are made by adding "s", so every noun passed here must plural that way. Zero takes
    /// the plural, e.g. "0 messages".
    /// </summary>
    public static string Count(int n, string noun) =>
        Number(n) + " " + (n == 1 ? noun : noun + "s");

    /// <summary>
    /// One and two have their own words, and anything higher reads "n times".
    /// </summary>
    private static string Times(int n) => n switch { 1 => "Once", 2 => "Twice", _ => Number(n) + " times" };

    /// <summary>A number with its thousands separated.</summary>
    private static string Number(int number) => number.ToString(UiStrings.NumberFormat(), CultureInfo.CurrentCulture);

    /// <summary>
    /// Uses the same format and current culture as the int overload, for long counts such as list
    /// sizes.
    /// </summary>
    private static string Number(long n) => n.ToString(UiStrings.NumberFormat(), CultureInfo.CurrentCulture);

    /// <summary>"a, b and c".</summary>
    private static string Oxford(IReadOnlyList<string> items) => Oxford(items, "and");

    /// <summary>
    /// Uses the UiStrings conjunction, where Oxford uses a plain "and".
    /// </summary>
    private static string Listed(IReadOnlyList<string> items) => Oxford(items, UiStrings.ListConjunction());

    /// <summary>
    /// No items give "", one gives itself, and more give "a, b and c" with no comma before the
    /// conjunction.
    /// </summary>
    private static string Oxford(IReadOnlyList<string> items, string and) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " " + and + " " + items[^1],
    };

    /// <summary>The texts of a set of counted items, most common first.</summary>
    internal static List<string> GroupCountsByText<T>(IEnumerable<CountOf<T>> counts, Func<T, string> text) =>
        [.. counts
            .GroupBy(c => text(c.Item), StringComparer.Ordinal)
            .OrderByDescending(g => g.Sum(c => c.Count))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)];

    /// <summary>
    /// Only the first character is raised, with the invariant culture, and the rest is left as is;
    /// empty text stays empty.
    /// </summary>
    private static string Sentence(string words) =>
        words.Length == 0 ? words : char.ToUpperInvariant(words[0]) + words[1..];

    /// <summary>
    /// The counterpart of Sentence, used where a phrase follows a colon.
    /// </summary>
    private static string Lowered(string words) =>
        words.Length == 0 ? words : char.ToLowerInvariant(words[0]) + words[1..];

    #endregion
}
