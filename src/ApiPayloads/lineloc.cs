/*
 * Locates one addressed position in a raw message and works out which character ranges of each
 * line to highlight, and separately holds the counters behind a profile of message types.
 * ParseRows splits the message into display lines and reads the encoding characters from the
 * header line. It then records which lines are recognised segments, resolves each segment's key
 * through the structure index, and asks CollectSpans for ranges on every matching line.
 * CollectSpans descends from field to repetition, component and sub-component with FindFieldSpan,
 * SplitSpan and GetNthSpan, all working on offsets into the one line string rather than on
 * substrings. The result is a ParsedMessage made of MessageLine rows, a Presence verdict and the
 * first row of interest. StructureProfile is independent of this: a holder of totals and per-type
 * stats that is filled through its internal setters and dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Diagnostics;
namespace ApiPayloads
{
    internal static class MessageRows
    {
        /// <summary>
        /// Returns every non-empty display line in order, each with the ranges to highlight for
        /// position at the given level. Presence ends Absent when no line matched, NoValue when
        /// lines matched but none yielded a range, and Found when at least one range was collected.
        /// FirstLine follows the same cases and stays -1 when Absent. Passing a structure skips the
        /// lookup from the header's message type.
        /// </summary>
        internal static ParsedMessage ParseRows(string message, WelviRo.PositionPath position, WelviRo.RowLevel level, ReachabilityIndex structure = null)
        {
            // Null becomes the fallback string from UiStrings.al(). The text is split on
            // Environment.NewLine and empty lines are dropped, so row indexes here count only
            // non-empty lines.
            string[] lines = (WelviRo.DocumentViewModel.BuildRawDisplay(message ?? Resources2.UiStrings.al(), int.MaxValue).Text.Split(Environment.NewLine, StringSplitOptions.None).Where((string line) => line.Length > 0).ToArray<string>());
            // The header is the first line that starts with the UiStrings.GS() prefix and is at
            // least four characters long, so index 3 exists to hold the field separator. Without
            // such a line, the encoding is read from the fallback string instead.
            string header = lines.FirstOrDefault((string line) => line.StartsWith(Resources2.UiStrings.GS(), StringComparison.Ordinal)
                && line.Length >= 4) ?? Resources2.UiStrings.al();
            // Separators for every level are taken from the header, so all later splitting follows
            // whatever characters this message declares.
            WelviRo.Hl7EncodingCharacters encoding = WelviRo.Hl7EncodingCharacters.FromMessage(header);
            char fieldSeparator = encoding.FieldSeparator;
            VocabularyCache vocabulary = VocabularyCache.Shared;
            var segments = new List<WelviRo.SegmentCode>();
            var segmentIndexes = new int[lines.Length];
            // Flags lines shaped like a segment id whose first three characters do not parse as a
            // known code. Lines that fail IsSegmentId are neither segments nor unrecognised.
            var unrecognised = new bool[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                segmentIndexes[i] = -1;
                if (WelviRo.StructureProfiler.IsSegmentId(lines[i].AsSpan(), fieldSeparator))
                {
                    if (WelviRo.SegmentCode.TryParse(lines[i].AsSpan(0, 3), vocabulary, out var segmentCode))
                    {
                        segmentIndexes[i] = segments.Count;
                        segments.Add(segmentCode);
                    }
                    else
                    {
                        unrecognised[i] = true;
                    }
                }
            }
            // Only looked up when the caller gave none; the message type and structure code are
            // parsed from the header line.
            if (structure == null)
            {
                var (messageType, structureCode, _) = WelviRo.StructureProfiler.ParseMessageType(header.AsSpan(), fieldSeparator, encoding.ComponentSeparator, vocabulary);
                structure = MessageStructureCache.GetStructure(messageType, structureCode);
            }
            // Every line gets a row, matching or not, so row indexes equal line indexes and
            // FirstLine can index Lines directly.
            var rows = new List<MessageLine>(lines.Length);
            Presence presence = Presence.Absent;
            int firstLine = -1;
            for (int k = 0; k < lines.Length; k++)
            {
                string text = lines[k];
                var spans = new List<TextSpan>();
                bool isSegment = segmentIndexes[k] >= 0;
                bool matches;
                // In this mode position is ignored, and only the lines flagged as unrecognised
                // above match.
                if (level == WelviRo.RowLevel.UnrecognisedLines)
                {
                    matches = unrecognised[k];
                }
                else
                {
                    // Non-segment lines never match. A segment line matches when
                    // ResolveSegmentKey, given the full list of recognised codes and this line's
                    // slot in it, returns position.Segment, and MatchesVariant also agrees.
                    matches = isSegment && structure.ResolveSegmentKey(segments, segmentIndexes[k]) == position.Segment
                        && MatchesVariant(text, encoding, position, level, vocabulary);
                }
                if (matches)
                {
                    // The first match moves Absent to NoValue; it only rises to Found once some
                    // line yields a range.
                    if (presence == Presence.Absent)
                    {
                        presence = Presence.NoValue;
                    }
                    // Whole-line levels highlight the full text, so any matching line counts as
                    // Found.
                    if (level == WelviRo.RowLevel.Segment || level == WelviRo.RowLevel.UnrecognisedLines)
                    {
                        spans.Add(new TextSpan(0, text.Length));
                    }
                    else
                    {
                        // May add several spans for one line, one for each repetition that holds
                        // the asked part.
                        CollectSpans(text, encoding, position, spans);
                    }
                    if (spans.Count > 0)
                    {
                        presence = Presence.Found;
                        if (firstLine < 0)
                        {
                            firstLine = k;
                        }
                    }
                    else if (firstLine < 0 && presence == Presence.NoValue)
                    {
                        // While no range has been found, the first matching line becomes
                        // FirstLine, so a NoValue result still points at where the position exists
                        // without a value.
                        firstLine = k;
                    }
                }
                rows.Add(new MessageLine(text, isSegment, spans));
            }
            if (presence == Presence.Found)
            {
                firstLine = rows.FindIndex((MessageLine row) => row.Spans.Count > 0);
            }
            return new ParsedMessage(rows, fieldSeparator, presence, firstLine);
        }
        /// <summary>
        /// Returns true except at component or sub-component levels for field 5 of the segment
        /// whose code equals UiStrings.it(). There it requires field 2 of the line, counted with
        /// non-header numbering, to parse to position.Variant. When field 2 is missing or blank,
        /// variant stays default and only a position with the default variant matches.
        /// </summary>
        private static bool MatchesVariant(string line, WelviRo.Hl7EncodingCharacters encoding, WelviRo.PositionPath position, WelviRo.RowLevel level, VocabularyCache vocabulary)
        {
            WelviRo.DataTypeCode variant;
            if (!(position.Field == 5
                && level != WelviRo.RowLevel.Segment && level != WelviRo.RowLevel.Field
                && position.Segment.Code.Value == Resources2.UiStrings.it()))
            {
                return true;
            }
            variant = default(WelviRo.DataTypeCode);
            var typeField = FindFieldSpan(line, encoding.FieldSeparator, false, 2);
            if (typeField != null)
            {
                var span = typeField.GetValueOrDefault();
                // Surrounding whitespace is trimmed before parsing, so an all-blank field is
                // treated like an empty one.
                var value = line.AsSpan(span.Start, span.Length).Trim();
                if (!value.IsEmpty)
                {
                    WelviRo.DataTypeCode.TryParse(value, vocabulary, out variant);
                }
            }
            return variant == position.Variant;
        }
        /// <summary>
        /// Appends the ranges of line that hold position and adds nothing when any step of the
        /// descent is missing. A Component or SubComponent of zero or less means the whole
        /// enclosing level is highlighted. Each candidate is first classified by PositionParser,
        /// and parts classed None are never added.
        /// </summary>
        private static void CollectSpans(string line, WelviRo.Hl7EncodingCharacters encoding, WelviRo.PositionPath position, List<TextSpan> spans)
        {
            // The header numbers its fields one higher than other lines, because its field 1 is
            // the separator character at index 3.
            bool isHeader = line.StartsWith(Resources2.UiStrings.GS(), StringComparison.Ordinal);
            var found = FindFieldSpan(line, encoding.FieldSeparator, isHeader, position.Field);
            if (found == null)
            {
                return;
            }
            TextSpan field = (TextSpan)found;
            // Header fields 1 and 2 are highlighted whole and never split. Field 1 is the
            // separator itself, and field 2 holds the encoding characters, which would otherwise
            // be split on themselves. Empty ranges are skipped.
            if (isHeader && position.Field <= 2)
            {
                if (field.Length > 0)
                {
                    spans.Add(field);
                }
                return;
            }
            if (position.Component <= 0)
            {
                // Classified through all three separators, so the whole field is added unless it
                // is classed None.
                if (ClassifySpan(line, field, encoding.RepetitionSeparator, encoding.ComponentSeparator, encoding.SubComponentSeparator, 3) != WelviRo.PositionState.None)
                {
                    spans.Add(field);
                }
                return;
            }
            // Each repetition is searched separately, so one field can contribute one span per
            // repetition. Only repetitions classed Populated are split further.
            foreach (TextSpan repetition in SplitSpan(line, field, encoding.RepetitionSeparator))
            {
                if (ClassifySpan(line, repetition, encoding.ComponentSeparator, encoding.SubComponentSeparator, '\0', 2) == WelviRo.PositionState.Populated)
                {
                    // Component numbers are 1-based within the repetition. A number beyond the
                    // last component gives null, and this repetition is skipped.
                    found = GetNthSpan(line, repetition, encoding.ComponentSeparator, position.Component);
                    if (found != null)
                    {
                        TextSpan component = found.GetValueOrDefault();
                        WelviRo.PositionState positionState = ClassifySpan(line, component, encoding.SubComponentSeparator, '\0', '\0', 1);
                        // With no sub-component asked, the component is added unless classed None.
                        // Otherwise the component must be Populated before it is split on the
                        // sub-component separator.
                        if (position.SubComponent <= 0)
                        {
                            if (positionState != WelviRo.PositionState.None)
                            {
                                spans.Add(component);
                            }
                        }
                        else if (positionState == WelviRo.PositionState.Populated)
                        {
                            found = GetNthSpan(line, component, encoding.SubComponentSeparator, position.SubComponent);
                            if (found != null)
                            {
                                TextSpan subComponent = found.GetValueOrDefault();
                                // Depth 0 with no separators classifies the sub-component text
                                // alone.
                                if (ClassifySpan(line, subComponent, '\0', '\0', '\0', 0) != WelviRo.PositionState.None)
                                {
                                    spans.Add(subComponent);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Hands only the span's characters to PositionParser.Classify. In every call here, depth
        /// equals the number of real separators passed, and '\0' fills the unused slots.
        /// </summary>
        private static WelviRo.PositionState ClassifySpan(string line, TextSpan span, char first, char second, char third, int depth)
        {
            return PositionParser.Classify(line.AsSpan(span.Start, span.Length), first, second, third, depth);
        }
        /// <summary>
        /// Returns the range of a 1-based field after the three-character segment id and the
        /// separator at index 3. Returns null when field is not positive, the line is shorter than
        /// four characters, or there are too few separators. Example with '|' on "AAA|b|c": field 2
        /// moves start from 4 past the '|' at 5 to 6, finds no further separator and gives (6,1),
        /// which is "c". As a header line, field 2 is (4,1), which is "b".
        /// </summary>
        internal static TextSpan? FindFieldSpan(string line, char separator, bool isHeader, int field)
        {
            if (field <= 0 || line.Length < 4)
            {
                return null;
            }
            if (isHeader && field == 1)
            {
                return new TextSpan(3, 1);
            }
            int start = 4;
            int current = (isHeader ? 2 : 1);
            while (current < field)
            {
                // Each pass skips one field. Running out of separators means the line has fewer
                // fields than asked.
                int next = line.IndexOf(separator, start);
                if (next < 0)
                {
                    return null;
                }
                start = next + 1;
                current++;
            }
            int end = line.IndexOf(separator, start);
            // The last field runs to the end of the line. An empty field yields a zero-length
            // range rather than null.
            return new TextSpan(start, ((end < 0) ? line.Length : end) - start);
        }
        /// <summary>
        /// Lazily yields the parts of span between separators and always yields at least one part.
        /// Empty parts are kept: over "a~~b" it yields "a", an empty part and "b", and over an
        /// empty span it yields one empty part.
        /// </summary>
        private static IEnumerable<TextSpan> SplitSpan(string line, TextSpan span, char separator)
        {
            int end = span.Start + span.Length;
            int start = span.Start;
            while (true)
            {
                // The count confines IndexOf to the span, so separators beyond it in the same line
                // are not seen.
                int next = line.IndexOf(separator, start, end - start);
                if (next < 0)
                {
                    yield return new TextSpan(start, end - start);
                    yield break;
                }
                yield return new TextSpan(start, next - start);
                start = next + 1;
            }
        }
        /// <summary>
        /// Returns the 1-based index-th part of span, or null when there are fewer parts or index
        /// is not positive. Example on "x^y^z" with '^': index 2 gives "y", and index 4 gives null.
        /// </summary>
        private static TextSpan? GetNthSpan(string line, TextSpan span, char separator, int index)
        {
            int count = 0;
            foreach (TextSpan part in SplitSpan(line, span, separator))
            {
                int num = count + 1;
                count = num;
                if (num == index)
                {
                    return new TextSpan?(part);
                }
            }
            return null;
        }
        /// <summary>
        /// Start offset and length within one line's text, compared by value. A range only has
        /// meaning against the line it was taken from.
        /// </summary>
        internal readonly struct TextSpan : IEquatable<TextSpan>
        {
            private readonly int start;
            private readonly int length;
            public TextSpan(int Start, int Length)
            {
                start = Start;
                this.length = Length;
            }
            public int Start
            { get { return start; } init { start = value; } }
            public int Length
            { get { return this.length; } init { this.length = value; } }
            public override string ToString()
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(Resources2.UiStrings.BDM());
                stringBuilder.Append(Resources2.UiStrings.Bf());
                if (this.PrintMembers(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append(Resources2.UiStrings.BDm());
                builder.Append(Start.ToString());
                builder.Append(Resources2.UiStrings.aDA());
                builder.Append(Length.ToString());
                return true;
            }
            public static bool operator !=(TextSpan left, TextSpan right)
            {
                return !(left == right);
            }
            public static bool operator ==(TextSpan left, TextSpan right)
            {
                return left.Equals(right);
            }
            /// <summary>
            /// Built from both fields, so spans that are equal always hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return (EqualityComparer<int>.Default.GetHashCode(start) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.length));
            }
            public override bool Equals(object obj)
            {
                return obj is TextSpan && Equals((TextSpan)obj);
            }
            public bool Equals(TextSpan other)
            {
                return EqualityComparer<int>.Default.Equals(start, other.start) && EqualityComparer<int>.Default.Equals(this.length, other.length);
            }
            public void Deconstruct(out int spanStart, out int spanLength)
            {
                spanStart = Start;
                spanLength = Length;
            }
        }
        /// <summary>
        /// One display line, whether it is a recognised segment, and its highlight ranges, which
        /// are empty when nothing matched. Equality compares Spans with the list's own Equals. For
        /// the List&lt;TextSpan&gt; built in ParseRows that is reference equality, so rows with
        /// equal but separate span lists are not equal.
        /// </summary>
        internal sealed class MessageLine : IEquatable<MessageLine>
        {
            private readonly string text;
            private readonly bool isSegment;
            private readonly IReadOnlyList<TextSpan> spans;
            public MessageLine(string Text, bool IsSegment, IReadOnlyList<TextSpan> Spans)
            {
                text = Text;
                isSegment = IsSegment;
                spans = Spans;
            }
            /// <summary>
            /// Part of equality and hashing, so a MessageLine only equals another MessageLine.
            /// </summary>
            private Type EqualityContract
            {
                get
                {
                    return typeof(MessageLine);
                }
            }
            public string Text
            { get { return text; } init { text = value; } }
            public bool IsSegment
            { get { return isSegment; } init { isSegment = value; } }
            public IReadOnlyList<TextSpan> Spans
            { get { return spans; } init { spans = value; } }
            public override string ToString()
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(Resources2.UiStrings.BDN());
                stringBuilder.Append(Resources2.UiStrings.Bf());
                if (this.PrintMembers(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                // Throws InsufficientExecutionStackException instead of overflowing the stack if
                // printing nests too deeply.
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append(Resources2.UiStrings.aam());
                builder.Append(Text);
                builder.Append(Resources2.UiStrings.ape());
                builder.Append(IsSegment.ToString());
                builder.Append(Resources2.UiStrings.BDn());
                builder.Append((object)Spans);
                return true;
            }
            public static bool operator !=(MessageLine left, MessageLine right)
            {
                return !(left == right);
            }
            public static bool operator ==(MessageLine left, MessageLine right)
            {
                return (object)left == (object)right || ((object)left != null && left.Equals(right));
            }
            public override int GetHashCode()
            {
                return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(text)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isSegment)) * -1521134295 + EqualityComparer<IReadOnlyList<TextSpan>>.Default.GetHashCode(spans)));
            }
            public override bool Equals(object obj)
            {
                return this.Equals(obj as MessageLine);
            }
            public bool Equals(MessageLine other)
            {
                return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(text, other.text) && EqualityComparer<bool>.Default.Equals(isSegment, other.isSegment) && EqualityComparer<IReadOnlyList<TextSpan>>.Default.Equals(spans, other.spans));
            }
            /// <summary>
            /// Shallow copy: the clone shares the same text and the same Spans list.
            /// </summary>
            public MessageLine Clone()
            {
                return new MessageLine(this);
            }
            private MessageLine(MessageLine original)
            {
                text = original.text;
                isSegment = original.isSegment;
                spans = original.spans;
            }
            public void Deconstruct(out string lineText, out bool lineIsSegment, out IReadOnlyList<TextSpan> lineSpans)
            {
                lineText = Text;
                lineIsSegment = IsSegment;
                lineSpans = Spans;
            }
        }
        /// <summary>
        /// Result of ParseRows: the rows in line order, the header's field separator, the Presence
        /// verdict, and FirstLine, which is -1 when Presence is Absent. Lines are compared by the
        /// list's own Equals, as with MessageLine spans.
        /// </summary>
        internal sealed class ParsedMessage : IEquatable<ParsedMessage>
        {
            private readonly IReadOnlyList<MessageLine> lines;
            private readonly char fieldSeparator;
            private readonly Presence presence;
            private readonly int firstLine;
            public ParsedMessage(IReadOnlyList<MessageLine> Lines, char FieldSeparator, Presence Presence, int FirstLine)
            {
                lines = Lines;
                fieldSeparator = FieldSeparator;
                presence = Presence;
                firstLine = FirstLine;
            }
            private Type EqualityContract
            {
                get
                {
                    return typeof(ParsedMessage);
                }
            }
            public IReadOnlyList<MessageLine> Lines
            { get { return lines; } init { lines = value; } }
            public char FieldSeparator
            { get { return fieldSeparator; } init { fieldSeparator = value; } }
            public Presence Presence
            { get { return presence; } init { presence = value; } }
            public int FirstLine
            { get { return firstLine; } init { firstLine = value; } }
            public override string ToString()
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(Resources2.UiStrings.aLJ());
                stringBuilder.Append(Resources2.UiStrings.Bf());
                if (this.PrintMembers(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append(Resources2.UiStrings.BDO());
                builder.Append((object)Lines);
                builder.Append(Resources2.UiStrings.adF());
                builder.Append(FieldSeparator.ToString());
                builder.Append(Resources2.UiStrings.BDo());
                builder.Append(this.Presence.ToString());
                builder.Append(Resources2.UiStrings.BDP());
                builder.Append(FirstLine.ToString());
                return true;
            }
            public static bool operator !=(ParsedMessage left, ParsedMessage right)
            {
                return !(left == right);
            }
            public static bool operator ==(ParsedMessage left, ParsedMessage right)
            {
                return (object)left == (object)right || ((object)left != null && left.Equals(right));
            }
            public override int GetHashCode()
            {
                return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<IReadOnlyList<MessageLine>>.Default.GetHashCode(lines)) * -1521134295 + EqualityComparer<char>.Default.GetHashCode(fieldSeparator)) * -1521134295 + EqualityComparer<Presence>.Default.GetHashCode(presence)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(firstLine));
            }
            public override bool Equals(object obj)
            {
                return this.Equals(obj as ParsedMessage);
            }
            public bool Equals(ParsedMessage other)
            {
                return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<IReadOnlyList<MessageLine>>.Default.Equals(lines, other.lines) && EqualityComparer<char>.Default.Equals(fieldSeparator, other.fieldSeparator) && EqualityComparer<Presence>.Default.Equals(presence, other.presence) && EqualityComparer<int>.Default.Equals(firstLine, other.firstLine));
            }
            public ParsedMessage Clone()
            {
                return new ParsedMessage(this);
            }
            private ParsedMessage(ParsedMessage original)
            {
                lines = original.lines;
                fieldSeparator = original.fieldSeparator;
                presence = original.presence;
                firstLine = original.firstLine;
            }
            public void Deconstruct(out IReadOnlyList<MessageLine> messageLines, out char messageFieldSeparator, out Presence messagePresence, out int messageFirstLine)
            {
                messageLines = Lines;
                messageFieldSeparator = FieldSeparator;
                messagePresence = this.Presence;
                messageFirstLine = FirstLine;
            }
        }
        /// <summary>
        /// Found is the first member and so the default value; ParseRows sets Absent explicitly
        /// before scanning.
        /// </summary>
        internal enum Presence
        {
            Found,
            NoValue,
            Absent
        }
    }
}
namespace WelviRo
{
    /// <summary>
    /// Holds counts for a profile of many messages: MessageCount, MessagesWithoutMsh,
    /// MessagesUnreadable, a sample list of messages without MSH and per-type stats keyed by
    /// MessageTypeKey. The counters can only be set from inside the assembly.
    /// </summary>
    public sealed class StructureProfile
    {
        private int messageCount;
        private int messagesWithoutMsh;
        private int messagesUnreadable;
        public int MessageCount
        {
            get
            {
                return messageCount;
            }
            internal set
            {
                messageCount = value;
            }
        }
        public int MessagesWithoutMsh
        {
            get
            {
                return this.messagesWithoutMsh;
            }
            internal set
            {
                this.messagesWithoutMsh = value;
            }
        }
        public int MessagesUnreadable
        {
            get
            {
                return messagesUnreadable;
            }
            internal set
            {
                messagesUnreadable = value;
            }
        }
        internal ApiPayloads.SampleList WithoutMsh
        {
            get
            {
                return withoutMsh;
            }
        }
        internal Dictionary<MessageTypeKey, ApiPayloads.MessageTypeStats> Types
        {
            get
            {
                return types;
            }
        }
        /// <summary>
        /// Sorted anew from the live dictionary on each enumeration, with most messages first. Ties
        /// are broken by the ordinal text from StructureCompareWording.TypeDisplay, so the order
        /// does not depend on dictionary order.
        /// </summary>
        internal IEnumerable<ApiPayloads.MessageTypeStats> TypesByCount
        {
            get
            {
                return Types.Values.OrderByDescending((ApiPayloads.MessageTypeStats stats) => stats.MessageCount).ThenBy<ApiPayloads.MessageTypeStats, string>((ApiPayloads.MessageTypeStats stats) => StructureCompareWording.TypeDisplay(stats.Key), StringComparer.Ordinal);
            }
        }
        /// <summary>
        /// Created once and exposed without setters, so callers add to this same list and
        /// dictionary rather than replacing them.
        /// </summary>
        private readonly ApiPayloads.SampleList withoutMsh = new ApiPayloads.SampleList();
        private readonly Dictionary<MessageTypeKey, ApiPayloads.MessageTypeStats> types = new Dictionary<MessageTypeKey, ApiPayloads.MessageTypeStats>();
        public StructureProfile()
        {
        }
    }
}
