/*
 * Turns raw message strings into counts on one shared StructureProfile. Add guards each message
 * against failure. ProcessMessage finds the header segment, reads its declared type, structure,
 * version and encoding, gives each segment line a key and updates per-type and per-segment
 * statistics. It then walks every segment down through fields, repetitions, components and
 * sub-components. At each level a position is classified as empty or populated, compared with the
 * reference definition when one exists, format-checked and stored as a first example. The scratch
 * lists on the instance are cleared and refilled for every message, so calls to Add must run one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ApiPayloads;
using App.Diagnostics;
namespace WelviRo
{
    /// <summary>
    /// Accumulates a StructureProfile from a stream of raw message strings.
    /// </summary>
    public sealed class StructureProfiler
    {
        /// <summary>
        /// Taken from VocabularyCache.Shared in the constructor and used to parse every code:
        /// segment, message, event, structure and data type.
        /// </summary>
        private readonly VocabularyCache vocabulary;
        /// <summary>
        /// Optional sink for first example values; when null, no example is stored at any level.
        /// </summary>
        private readonly ExampleValues examples;
        /// <summary>
        /// When set, it replaces the per-type rules that ProcessMessage would otherwise fetch and
        /// cache on MessageTypeStats.Rules; only the internal constructor can set it.
        /// </summary>
        private readonly ReachabilityIndex rules;
        /// <summary>
        /// Start and length of each non-empty line of the current message within its text;
        /// SplitLines refills it on every call.
        /// </summary>
        private readonly List<(int Start, int Length)> lines = new List<(int Start, int Length)>();
        /// <summary>
        /// segmentCodes and segmentSpans are filled together and stay index-aligned: entry i of
        /// each describes the same recognised segment line, in message order.
        /// </summary>
        private readonly List<SegmentCode> segmentCodes = new List<SegmentCode>();
        private readonly List<(int Start, int Length)> segmentSpans = new List<(int Start, int Length)>();
        /// <summary>
        /// Per-message occurrence count of each resolved segment key; segmentOrder holds the ids of
        /// the distinct keys in first-appearance order, and both are cleared before each message.
        /// </summary>
        private readonly Dictionary<SegmentKey, int> segmentCounts = new Dictionary<SegmentKey, int>();
        private readonly List<int> segmentOrder = new List<int>();
        /// <summary>
        /// The public constructor never supplies rules, so per-type rules always come from
        /// MessageStructureCache.
        /// </summary>
        public StructureProfiler(ExampleValues examples = null) : this(examples, null) { }
        internal StructureProfiler(ExampleValues examples, ReachabilityIndex rules)
        {
            vocabulary = VocabularyCache.Shared;
            this.examples = examples;
            this.rules = rules;
        }
        public StructureProfile Profile { get; } = new StructureProfile();
        /// <summary>
        /// Any exception other than OutOfMemoryException is counted in MessagesUnreadable instead
        /// of being thrown. Counts already updated for the message before the failure are not
        /// rolled back. A null raw string is replaced with the value of StringTable.al() before
        /// parsing.
        /// </summary>
        public void Add(string raw, MessageRef message)
        {
            try
            {
                ProcessMessage((raw ?? StringTable.al()).AsSpan(), message);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Profile.MessagesUnreadable++;
            }
        }
        /// <summary>
        /// Bundles what every level of the segment walk needs for one message, so the static
        /// profiling methods take one in parameter instead of seven; equality, hashing and ToString
        /// cover all seven members.
        /// </summary>
        private readonly struct ProfileContext : IEquatable<ProfileContext>
        {
            public ProfileContext(Hl7EncodingCharacters Enc, ReferenceVersion Schema, MessageTypeKey Type, MessageRef Message, int Stamp, VocabularyCache Vocabulary, ExampleValues Examples)
            {
                this.Enc = Enc;
                this.Schema = Schema;
                this.Type = Type;
                this.Message = Message;
                this.Stamp = Stamp;
                this.Vocabulary = Vocabulary;
                this.Examples = Examples;
            }
            public Hl7EncodingCharacters Enc { get; init; }
            public ReferenceVersion Schema { get; init; }
            public MessageTypeKey Type { get; init; }
            public MessageRef Message { get; init; }
            public int Stamp { get; init; }
            public VocabularyCache Vocabulary { get; init; }
            public ExampleValues Examples { get; init; }
            /// <summary>
            /// Record-style text form that lists all seven members between the strings returned by
            /// StringTable.
            /// </summary>
            public override string ToString()
            {
                var stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(StringTable.BDp());
                stringBuilder.Append(StringTable.Bf());
                if (PrintMembers(stringBuilder))
                    stringBuilder.Append(' ');
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append(StringTable.BcC());
                builder.Append(Enc);
                builder.Append(StringTable.BDQ());
                builder.Append(Schema);
                builder.Append(StringTable.aDM());
                builder.Append(Type.ToString());
                builder.Append(StringTable.agO());
                builder.Append(Message.ToString());
                builder.Append(StringTable.BDq());
                builder.Append(Stamp.ToString());
                builder.Append(StringTable.BDR());
                builder.Append(Vocabulary);
                builder.Append(StringTable.BDr());
                builder.Append(Examples);
                return true;
            }
            public static bool operator !=(ProfileContext left, ProfileContext right) => !(left == right);
            public static bool operator ==(ProfileContext left, ProfileContext right) => left.Equals(right);
            /// <summary>
            /// Combines the member hashes in declaration order by repeated multiply-and-add with a
            /// fixed constant, so contexts that are equal under Equals get the same hash.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = EqualityComparer<Hl7EncodingCharacters>.Default.GetHashCode(Enc);
                hashCode = hashCode * -1521134295 + EqualityComparer<ReferenceVersion>.Default.GetHashCode(Schema);
                hashCode = hashCode * -1521134295 + EqualityComparer<MessageTypeKey>.Default.GetHashCode(Type);
                hashCode = hashCode * -1521134295 + EqualityComparer<MessageRef>.Default.GetHashCode(Message);
                hashCode = hashCode * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Stamp);
                hashCode = hashCode * -1521134295 + EqualityComparer<VocabularyCache>.Default.GetHashCode(Vocabulary);
                return hashCode * -1521134295 + EqualityComparer<ExampleValues>.Default.GetHashCode(Examples);
            }
            public override bool Equals(object? obj) => obj is ProfileContext && Equals((ProfileContext)obj);
            public bool Equals(ProfileContext other) => EqualityComparer<Hl7EncodingCharacters>.Default.Equals(Enc, other.Enc) && EqualityComparer<ReferenceVersion>.Default.Equals(Schema, other.Schema) && EqualityComparer<MessageTypeKey>.Default.Equals(Type, other.Type) && EqualityComparer<MessageRef>.Default.Equals(Message, other.Message) && EqualityComparer<int>.Default.Equals(Stamp, other.Stamp) && EqualityComparer<VocabularyCache>.Default.Equals(Vocabulary, other.Vocabulary) && EqualityComparer<ExampleValues>.Default.Equals(Examples, other.Examples);
            public void Deconstruct(out Hl7EncodingCharacters Enc, out ReferenceVersion Schema, out MessageTypeKey Type, out MessageRef Message, out int Stamp, out VocabularyCache Vocabulary, out ExampleValues Examples)
            {
                Enc = this.Enc;
                Schema = this.Schema;
                Type = this.Type;
                Message = this.Message;
                Stamp = this.Stamp;
                Vocabulary = this.Vocabulary;
                Examples = this.Examples;
            }
        }
        /// <summary>
        /// True when the line starts with three ASCII letters or digits followed by either the end
        /// of the line or the field separator. With '|' as separator, AB1|x and AB1 pass, while AB|
        /// and AB12 fail.
        /// </summary>
        internal static bool IsSegmentId(ReadOnlySpan<char> line, char fieldSeparator) => line.Length >= 3 && char.IsAsciiLetterOrDigit(line[0]) && char.IsAsciiLetterOrDigit(line[1]) && char.IsAsciiLetterOrDigit(line[2]) && (line.Length == 3 || line[3] == fieldSeparator);
        /// <summary>
        /// Reads field 9 of the header segment and splits it on the component separator: component
        /// 1 is the message code, 2 the event and 3 the structure, each trimmed.
        /// </summary>
        internal static (MessageTypeKey Key, StructureCode Structure, bool Declared) ParseMessageType(ReadOnlySpan<char> mshSegment, char fieldSeparator, char componentSeparator, VocabularyCache vocabulary)
        {
            var messageType = GetComponentText(mshSegment, fieldSeparator, 9);
            var codeText = GetPart(messageType, componentSeparator, 1).Trim();
            var eventText = GetPart(messageType, componentSeparator, 2).Trim();
            var structureText = GetPart(messageType, componentSeparator, 3).Trim();
            StructureCode structure = default;
            // Declared is true whenever component 3 is non-empty, even if it then fails to parse;
            // in that case structure stays default, and ProcessMessage counts it as unrecognised.
            var declared = !structureText.IsEmpty;
            if (declared)
            {
                StructureCode.TryParse(structureText, vocabulary, out structure);
            }
            // An unparseable code, or an event that is present but unparseable, yields
            // MessageTypeKey.Unrecognised. A missing event is accepted and leaves eventCode
            // default. The parsed structure is returned in every case.
            if (!MessageCode.TryParse(codeText, vocabulary, out var code))
            {
                return (MessageTypeKey.Unrecognised, structure, declared);
            }
            MessageCode eventCode = default;
            if (!eventText.IsEmpty && !MessageCode.TryParseEvent(eventText, vocabulary, out eventCode))
            {
                return (MessageTypeKey.Unrecognised, structure, declared);
            }
            return (new MessageTypeKey(code, eventCode, true), structure, declared);
        }
        /// <summary>
        /// Processes one message in a fixed order. It finds the header, counts the type, structure,
        /// version and encoding, resolves segment keys and per-message segment counts, and only
        /// then profiles each segment's contents. Every sample recorded is tagged with this message
        /// and its per-type stamp.
        /// </summary>
        private void ProcessMessage(ReadOnlySpan<char> text, MessageRef message)
        {
            SplitLines(text, lines);
            var mshIndex = -1;
            for (var index = 0; index < lines.Count; index++)
            {
                var line = lines[index];
                // Only the first line of length at least 4 whose first three characters equal
                // StringTable.GS() is taken as the header; later matches are treated like any
                // other segment line.
                if (line.Length >= 4 && text.Slice(line.Start, 3).SequenceEqual(StringTable.GS().AsSpan()))
                {
                    mshIndex = index;
                    break;
                }
            }
            // A message with no header line is counted and sampled in WithoutMsh but adds nothing
            // to MessageCount or to any per-type statistics.
            if (mshIndex < 0)
            {
                Profile.MessagesWithoutMsh++;
                Profile.WithoutMsh.AddSample(message);
                return;
            }
            var mshSegment = text.Slice(lines[mshIndex].Start, lines[mshIndex].Length);
            // Separators are read from the header itself, so each message is split with its own
            // declared characters.
            Hl7EncodingCharacters encoding = Hl7EncodingCharacters.FromMessage(mshSegment.ToString());
            var fieldSeparator = encoding.FieldSeparator;
            var (key, structure, declared) = ParseMessageType(mshSegment, fieldSeparator, encoding.ComponentSeparator, vocabulary);
            // Statistics are kept per parsed message type; every unrecognised type shares the
            // single MessageTypeKey.Unrecognised bucket.
            if (!Profile.Types.TryGetValue(key, out var stats))
            {
                Profile.Types[key] = stats = new MessageTypeStats(key);
            }
            Profile.MessageCount++;
            // stamp is this message's 1-based number within its type (the first message of a type
            // gets 1); it tags every sample recorded for the message below.
            var stamp = ++stats.MessageCount;
            stats.FirstMessages.AddSample(stamp, message);
            // Three outcomes: no structure component at all, a structure component that failed to
            // parse (structure left empty), or a parsed structure, which is counted.
            if (!declared)
            {
                stats.StructureNotDeclared++;
            }
            else if (structure.IsEmpty)
            {
                stats.StructureUnrecognised++;
            }
            else
            {
                Increment(stats.Structures, structure);
            }
            // The version is component 1 of header field 12, trimmed; an empty value and an
            // unparseable value are counted separately.
            var versionText = GetPart(GetComponentText(mshSegment, fieldSeparator, 12), encoding.ComponentSeparator, 1).Trim();
            if (versionText.IsEmpty)
            {
                stats.VersionNotDeclared++;
            }
            else
            {
                if (VersionCode.TryParse(versionText, out VersionCode version))
                    Increment(stats.DeclaredVersions, version);
                else
                {
                    stats.VersionUnrecognised++;
                }
            }
            // The read-as version is resolved even when none is declared (null is passed then) and
            // is counted for every message that gets this far.
            var readAsVersion = Hl7Reference.ResolveVersion(versionText.IsEmpty ? null : versionText.ToString());
            Increment(stats.ReadAsVersions, readAsVersion);
            // Every later use of schema is null-conditional. Without a schema, no segment
            // definitions are found, so no reference comparisons, types or formats are recorded;
            // usage and examples still are.
            var schema = MessageStructureCache.GetVersion(readAsVersion);
            // The field separator is passed along with field 2, because the text returned for
            // field 2 does not include it.
            if (EncodingCode.TryParse(fieldSeparator, GetComponentText(mshSegment, fieldSeparator, 2), out var encodingCode))
            {
                Increment(stats.Encodings, encodingCode);
            }
            else
            {
                stats.EncodingUnrecognised++;
            }
            // Rules given to the constructor win. Otherwise the rules are fetched once per message
            // type and cached on stats, so the key and structure of the first message of a type
            // decide them for all later messages of that type.
            var reachability = rules ?? (stats.Rules ??= MessageStructureCache.GetStructure(key, structure));
            segmentCodes.Clear();
            segmentSpans.Clear();
            var unrecognisedLines = 0;
            // Lines that do not look like a segment id (see IsSegmentId) are skipped without being
            // counted. Lines that look like one but whose code the vocabulary rejects are counted
            // as unrecognised and also left out, so neither kind is profiled.
            foreach (var (start, length) in lines)
            {
                var line = text.Slice(start, length);
                if (!IsSegmentId(line, fieldSeparator))
                {
                    continue;
                }
                if (!SegmentCode.TryParse(line.Slice(0, 3), vocabulary, out var segmentCode))
                {
                    unrecognisedLines++;
                    continue;
                }
                segmentCodes.Add(segmentCode);
                segmentSpans.Add((start, length));
            }
            if (unrecognisedLines > 0)
            {
                stats.MessagesWithUnrecognisedLines++;
                stats.UnrecognisedLines += unrecognisedLines;
                stats.UnrecognisedSamples.AddSample(message);
            }
            // Each recognised segment gets a key from the reachability rules, which receive the
            // whole code list and the index, not just the code.
            var keys = new SegmentKey[segmentCodes.Count];
            for (var i = 0; i < keys.Length; i++)
            {
                keys[i] = reachability.ResolveSegmentKey((IReadOnlyList<SegmentCode>)segmentCodes, i);
            }
            segmentCounts.Clear();
            segmentOrder.Clear();
            // Counts occurrences per key and lists each distinct key once, in first-appearance
            // order; GetOrAddSegment runs only on a key's first occurrence in this message. For
            // keys A, B, A, C the counts are A=2, B=1, C=1, and segmentOrder holds the ids of A, B
            // and C.
            foreach (var segmentKey in keys)
            {
                if (segmentCounts.TryGetValue(segmentKey, out var count))
                {
                    segmentCounts[segmentKey] = count + 1;
                    continue;
                }
                segmentCounts[segmentKey] = 1;
                segmentOrder.Add(stats.GetOrAddSegment(segmentKey, stamp).Id);
            }
            // Every key in segmentCounts was registered by GetOrAddSegment above, so the Segments
            // lookup cannot miss. CountPerMessage is a histogram of occurrences per message: a
            // message with two A segments adds one to bucket 2 of A.
            foreach (var (segmentKey, count) in segmentCounts)
            {
                SegmentStats segmentStats = stats.Segments[segmentKey];
                segmentStats.MessagesWith++;
                Increment(segmentStats.CountPerMessage, count);
                segmentStats.With.AddSample(message);
            }
            // Segments seen in earlier messages of this type but absent here get this message as a
            // without-sample while room remains; segments first created by this message are in
            // segmentCounts and are skipped.
            foreach (var segmentStats in stats.Segments.Values)
            {
                if (!segmentCounts.ContainsKey(segmentStats.Key) && !segmentStats.Without.IsFull)
                {
                    segmentStats.Without.AddSample(message);
                }
            }
            stats.Order.AddSet((IReadOnlyList<int>)segmentOrder);
            // Built once per message, after all type-level counting. The walk pairs keys[i] with
            // segmentSpans[i] and visits segments in message order, so each repeated segment adds
            // its own instance.
            var ctx = new ProfileContext(encoding, schema, key, message, stamp, vocabulary, examples);
            for (var i = 0; i < keys.Length; i++)
            {
                var (start, length) = segmentSpans[i];
                ProfileSegment(stats.Segments[keys[i]], text.Slice(start, length), in ctx);
            }
        }
        /// <summary>
        /// Walks one segment's fields left to right, recording them under a new instance number
        /// from AddInstance. It tracks the last field that held any data, so MinLastField and
        /// MaxLastField show how far segments of this key extend. RecordMissingFields runs last,
        /// after every present field of the instance has been recorded.
        /// </summary>
        private static void ProfileSegment(SegmentStats segment, ReadOnlySpan<char> text, in ProfileContext ctx)
        {
            var instance = segment.AddInstance(ctx.Message, ctx.Stamp);
            SegmentKey key = segment.Key;
            SegmentCode code = key.Code;
            var segmentId = code.Value;
            var definition = ctx.Schema?.GetSegment(segmentId);
            var isMsh = segmentId == StringTable.GS();
            var fieldSeparator = ctx.Enc.FieldSeparator;
            DataTypeCode valueType = default;
            // For segments whose id equals StringTable.it(), field 2 names a data type. It is
            // parsed once here and applied to field 5 of the same segment; if it is empty or fails
            // to parse, valueType stays default.
            if (segmentId == StringTable.it())
            {
                var typeText = GetSegmentField(text, fieldSeparator, 2).Trim();
                if (!typeText.IsEmpty)
                {
                    DataTypeCode.TryParse(typeText, ctx.Vocabulary, out valueType);
                }
            }
            var lastField = 0;
            var field = 1;
            // Field text starts after the three-character id and the separator that follows it. A
            // bare three-character segment has no fields; a four-character one still yields one
            // empty field 1.
            var rest = (text.Length <= 4) ? ReadOnlySpan<char>.Empty : text.Slice(4);
            var hasFields = text.Length > 3;
            // In the header segment, the separator right after the id is itself field 1. It is
            // recorded as populated directly, and the first token after it is numbered field 2.
            if (isMsh)
            {
                RecordMshField(segment, 1, instance, definition, in ctx);
                lastField = 1;
                field = 2;
            }
            while (hasFields)
            {
                var separator = rest.IndexOf(fieldSeparator);
                var value = (separator >= 0) ? rest.Slice(0, separator) : rest;
                PositionState positionState;
                // Header field 2 holds the separator characters themselves, so it is only marked
                // populated when non-empty and is never split into repetitions or components.
                if (isMsh && field == 2)
                {
                    positionState = (value.IsEmpty ? PositionState.NoData : PositionState.Populated);
                    if (positionState == PositionState.Populated)
                    {
                        RecordMshField(segment, 2, instance, definition, in ctx);
                    }
                }
                else
                {
                    positionState = ProfileField(segment, field, value, instance, definition, segmentId == StringTable.it() && field == 5, valueType, in ctx);
                }
                // Any state other than NoData counts as presence for lastField, including
                // positions that are present but not populated.
                if (positionState != PositionState.NoData)
                {
                    lastField = field;
                }
                // The token after the last separator is processed before the loop ends, so a
                // trailing separator yields one more empty field, which leaves lastField
                // unchanged.
                if (separator < 0)
                {
                    break;
                }
                rest = rest.Slice(separator + 1);
                field++;
            }
            if (lastField < segment.MinLastField)
            {
                segment.MinLastField = lastField;
            }
            if (lastField > segment.MaxLastField)
            {
                segment.MaxLastField = lastField;
            }
            segment.RecordMissingFields(instance, ctx.Message, ctx.Stamp);
        }
        /// <summary>
        /// Records a header field that the walk does not parse: always populated, one repetition,
        /// and the data type from the reference definition when one exists and parses.
        /// </summary>
        private static void RecordMshField(SegmentStats segment, int field, int instance, SchemaSegment definition, in ProfileContext ctx)
        {
            FieldStats stats = segment.GetOrAddField(field, instance);
            stats.LastSeen = instance;
            stats.RecordPosition(PositionState.Populated, ctx.Message, ctx.Stamp);
            stats.RecordRepetition(1, ctx.Stamp);
            SchemaField fieldDefinition = definition?.GetField(field);
            if (fieldDefinition != null && DataTypeCode.TryParse(fieldDefinition.TypeCode.AsSpan(), ctx.Vocabulary, out DataTypeCode typeCode))
            {
                stats.RecordType(typeCode, ctx.Stamp);
            }
        }
        /// <summary>
        /// Returns the field's position state so ProfileSegment can track the last field with data.
        /// A NoData field creates no statistics, and a field that is present but not populated
        /// records only its position. Populated fields go on to repetition, length and type checks,
        /// then each populated repetition is profiled down to its components.
        /// </summary>
        private static PositionState ProfileField(SegmentStats segment, int field, ReadOnlySpan<char> value, int instance, SchemaSegment definition, bool isVariant, DataTypeCode variantType, in ProfileContext ctx)
        {
            var enc = ctx.Enc;
            // Classify gets the three nested separators here. At the lower levels '\0' fills the
            // unused slots, and the last argument drops to the number of real separators passed.
            var positionState = PositionParser.Classify(value, enc.RepetitionSeparator, enc.ComponentSeparator, enc.SubComponentSeparator, 3);
            if (positionState == PositionState.NoData)
            {
                return PositionState.NoData;
            }
            var stats = segment.GetOrAddField(field, instance);
            stats.LastSeen = instance;
            stats.RecordPosition(positionState, ctx.Message, ctx.Stamp);
            var fieldDefinition = definition?.GetField(field);
            // PastLastField counts uses of a field beyond the segment's definition, so it can only
            // rise when a definition exists.
            if (definition != null && fieldDefinition == null)
            {
                stats.PastLastField++;
            }
            if (positionState != PositionState.Populated)
            {
                return positionState;
            }
            // repetitions ends as the 1-based position of the last repetition with data, not the
            // number of non-empty ones. With '~' as repetition separator, a~~b~ splits into a,
            // empty, b, empty, which gives 3.
            var repetitions = 0;
            var tooLong = false;
            var repetition = 0;
            var parts = new SplitEnumerator(value, enc.RepetitionSeparator).GetEnumerator();
            while (parts.MoveNext())
            {
                var part = parts.Current;
                repetition++;
                if (PositionParser.Classify(part, enc.ComponentSeparator, enc.SubComponentSeparator, '\0', 2) != PositionState.NoData)
                {
                    repetitions = repetition;
                }
                // tooLong is set when any single repetition exceeds the defined length; a defined
                // length of zero or less turns the check off.
                if (fieldDefinition != null && fieldDefinition.Length > 0 && part.Length > fieldDefinition.Length)
                {
                    tooLong = true;
                }
            }
            stats.RecordRepetition(repetitions, ctx.Stamp);
            // Only a definition that explicitly allows one repetition triggers this count; a
            // missing definition never does.
            if (repetitions > 1 && fieldDefinition?.MaxRepetitions == 1)
            {
                stats.RepeatsWhereOneAllowed++;
            }
            if (tooLong)
            {
                stats.LongerThanDefined++;
            }
            SchemaDataType type;
            FieldStats target;
            bool isTimestamp;
            FormatKind formatKind;
            // For the variant field, the type named in field 2 is recorded on the field and on a
            // separate child FieldStats per named type. That child becomes target, so formats,
            // components and examples are kept apart per named type. With no named type,
            // GetOrAddVariant gets the default code and type stays null.
            if (isVariant)
            {
                if (!variantType.IsEmpty)
                {
                    stats.RecordType(variantType, ctx.Stamp);
                }
                type = (variantType.IsEmpty ? null : ctx.Schema?.GetDataTypeByName(variantType.Value));
                target = stats.GetOrAddVariant(variantType);
                target.LastSeen = instance;
                target.RecordPosition(PositionState.Populated, ctx.Message, ctx.Stamp);
                if (!variantType.IsEmpty)
                {
                    target.RecordType(variantType, ctx.Stamp);
                }
                // A timestamp, found by resolved type or by name, skips the general format lookup
                // because timestamps are classified separately below.
                isTimestamp = (type?.Code == StringTable.Kn() || variantType.Value == StringTable.Kn());
                formatKind = isTimestamp ? FormatKind.None : ReferenceVersion.GetFormatKind(variantType.Value, type);
            }
            else
            {
                // Ordinary fields take their type, timestamp flag and format from the reference
                // field definition; without one, no type is recorded and no format is checked.
                if (fieldDefinition != null && DataTypeCode.TryParse(fieldDefinition.TypeCode.AsSpan(), ctx.Vocabulary, out DataTypeCode typeCode))
                {
                    stats.RecordType(typeCode, ctx.Stamp);
                }
                type = fieldDefinition?.Type;
                target = stats;
                isTimestamp = fieldDefinition?.IsTs ?? false;
                formatKind = fieldDefinition?.Format ?? FormatKind.None;
            }
            // pathType is the variant type for the variant field and default otherwise, and it
            // becomes part of every example path built below.
            DataTypeCode pathType = isVariant ? variantType : default(DataTypeCode);
            // Second pass over the repetitions: each populated one gets its own child instance, a
            // format check, an example if target has none yet, and component profiling.
            var values = new SplitEnumerator(value, enc.RepetitionSeparator).GetEnumerator();
            while (values.MoveNext())
            {
                var part = values.Current;
                if (PositionParser.Classify(part, enc.ComponentSeparator, enc.SubComponentSeparator, '\0', 2) == PositionState.Populated)
                {
                    var child = target.AddChildInstance(ctx.Message, ctx.Stamp);
                    // For timestamp fields only the first component is classified, as a Timestamp;
                    // ProfileComponents then skips the format check on component 1 so it is not
                    // classified twice.
                    if (isTimestamp)
                    {
                        target.RecordFormat(ValueClassifier.ClassifyValue(FirstComponent(part, enc.ComponentSeparator), FormatKind.Timestamp), ctx.Stamp);
                    }
                    else if (formatKind != FormatKind.None)
                    {
                        target.RecordFormat(ValueClassifier.ClassifyValue(part, formatKind), ctx.Stamp);
                    }
                    // Only the first populated value seen for each target is stored; HasExample
                    // then blocks further stores for that position across all later messages.
                    if (ctx.Examples != null && !target.HasExample)
                    {
                        var examples = ctx.Examples;
                        var path = new PositionPath(ctx.Type, segment.Key, field, pathType, 0, 0);
                        examples.StoreValue(in path, part);
                        target.HasExample = true;
                    }
                    ProfileComponents(target, part, type, child, isTimestamp, new PositionPath(ctx.Type, segment.Key, field, pathType, 0, 0), in ctx);
                    target.RecordMissingChildren(child, ctx.Message, ctx.Stamp);
                }
            }
            return positionState;
        }
        /// <summary>
        /// Splits one repetition on the component separator and numbers components from 1, counting
        /// empty ones so positions match the message text. Each component with data gets statistics
        /// under the parent's child instance. Populated ones are typed and format-checked against
        /// the parent's data type, stored as examples and split into sub-components. The highest
        /// component with data raises parent.MaxLastChild, which only ever grows.
        /// </summary>
        private static void ProfileComponents(FieldStats parent, ReadOnlySpan<char> value, SchemaDataType type, int instance, bool isTimestamp, PositionPath path, in ProfileContext ctx)
        {
            var enc = ctx.Enc;
            var component = 0;
            var lastComponent = 0;
            var parts = new SplitEnumerator(value, enc.ComponentSeparator).GetEnumerator();
            while (parts.MoveNext())
            {
                var part = parts.Current;
                component++;
                PositionState positionState = PositionParser.Classify(part, enc.SubComponentSeparator, '\0', '\0', 1);
                if (positionState == PositionState.NoData)
                {
                    continue;
                }
                lastComponent = component;
                FieldStats stats = parent.GetOrAddChild(component, instance);
                stats.LastSeen = instance;
                stats.RecordPosition(positionState, ctx.Message, ctx.Stamp);
                // PastLastComponent counts components beyond the type's component count; types
                // whose Kind is 'G' are exempt from the check.
                if (type != null && type.Kind != 'G' && component > type.ComponentCount)
                {
                    stats.PastLastComponent++;
                }
                if (positionState != PositionState.Populated)
                {
                    continue;
                }
                // The component's type comes from the parent type's component list by 1-based
                // position; beyond the end of that list, no type is recorded.
                if (type != null && component <= type.Components.Length && DataTypeCode.TryParse(type.Components[component - 1].TypeCode.AsSpan(), ctx.Vocabulary, out DataTypeCode code))
                {
                    stats.RecordType(code, ctx.Stamp);
                }
                SchemaDataType componentType = ctx.Schema?.GetComponentDataType(type, component);
                // A component counts as a timestamp when either the schema's resolved component
                // type or the listed component type code equals StringTable.Kn().
                var componentIsTimestamp = componentType?.Code == StringTable.Kn() || (type != null && component <= type.Components.Length && type.Components[component - 1].TypeCode == StringTable.Kn());
                var child = stats.AddChildInstance(ctx.Message, ctx.Stamp);
                // Component 1 of a timestamp field was already classified by ProfileField, so it
                // is skipped here.
                if (!isTimestamp || component != 1)
                {
                    if (componentIsTimestamp)
                    {
                        // For timestamp components only the first sub-component is classified, as
                        // a Timestamp.
                        stats.RecordFormat(ValueClassifier.ClassifyValue(FirstComponent(part, enc.SubComponentSeparator), FormatKind.Timestamp), ctx.Stamp);
                    }
                    else
                    {
                        FormatKind? formatKind = ctx.Schema?.GetComponentFormat(type, component);
                        var valueOrDefault = formatKind.GetValueOrDefault();
                        if (formatKind.HasValue && valueOrDefault != FormatKind.None)
                        {
                            stats.RecordFormat(ValueClassifier.ClassifyValue(part, valueOrDefault), ctx.Stamp);
                        }
                    }
                }
                // The example path for this component is the field's path with Component set;
                // ProfileSubComponents adds its own index to it.
                var componentPath = path with { Component = component };
                if (ctx.Examples != null && !stats.HasExample)
                {
                    ctx.Examples.StoreValue(in componentPath, part);
                    stats.HasExample = true;
                }
                ProfileSubComponents(stats, part, componentType, child, componentIsTimestamp, componentPath, in ctx);
                stats.RecordMissingChildren(child, ctx.Message, ctx.Stamp);
            }
            if (lastComponent > parent.MaxLastChild)
            {
                parent.MaxLastChild = lastComponent;
            }
        }
        /// <summary>
        /// Lowest level of the walk: splits a component on the sub-component separator and records
        /// presence, type, format and a first example for each part, with no further splitting and
        /// no child instances. Numbering is 1-based and counts empty parts, and the highest
        /// sub-component with data raises parent.MaxLastChild.
        /// </summary>
        private static void ProfileSubComponents(FieldStats parent, ReadOnlySpan<char> value, SchemaDataType type, int instance, bool isTimestamp, PositionPath path, in ProfileContext ctx)
        {
            var subComponent = 0;
            var lastSubComponent = 0;
            var parts = new SplitEnumerator(value, ctx.Enc.SubComponentSeparator).GetEnumerator();
            while (parts.MoveNext())
            {
                var part = parts.Current;
                subComponent++;
                PositionState positionState = PositionParser.Classify(part);
                if (positionState == PositionState.NoData)
                {
                    continue;
                }
                lastSubComponent = subComponent;
                FieldStats stats = parent.GetOrAddChild(subComponent, instance);
                stats.LastSeen = instance;
                stats.RecordPosition(positionState, ctx.Message, ctx.Stamp);
                // Same check as for components: parts beyond the type's component count are
                // counted unless the type's Kind is 'G'.
                if (type != null && type.Kind != 'G' && subComponent > type.ComponentCount)
                {
                    stats.PastLastComponent++;
                }
                if (positionState != PositionState.Populated)
                {
                    continue;
                }
                DataTypeCode code;
                if (type != null && subComponent <= type.Components.Length && DataTypeCode.TryParse(type.Components[subComponent - 1].TypeCode.AsSpan(), ctx.Vocabulary, out code))
                {
                    stats.RecordType(code, ctx.Stamp);
                }
                // Sub-component 1 of a timestamp component was already classified by
                // ProfileComponents, so only later sub-components are format-checked.
                if (!isTimestamp || subComponent != 1)
                {
                    FormatKind? formatKind = ctx.Schema?.GetComponentFormat(type, subComponent);
                    var valueOrDefault = formatKind.GetValueOrDefault();
                    if (formatKind.HasValue && valueOrDefault != FormatKind.None)
                    {
                        stats.RecordFormat(ValueClassifier.ClassifyValue(part, valueOrDefault), ctx.Stamp);
                    }
                }
                if (ctx.Examples != null && !stats.HasExample)
                {
                    var subComponentPath = path with { SubComponent = subComponent };
                    ctx.Examples.StoreValue(in subComponentPath, part);
                    stats.HasExample = true;
                }
            }
            if (lastSubComponent > parent.MaxLastChild)
            {
                parent.MaxLastChild = lastSubComponent;
            }
        }
        /// <summary>
        /// Splits on every CR and every LF and drops empty lines, so CRLF endings and blank lines
        /// add no entries. Setting start to end and letting the loop add one steps past the
        /// line-break character. For A, CR, LF, B the entries are (0,1) and (3,1).
        /// </summary>
        private static void SplitLines(ReadOnlySpan<char> text, List<(int Start, int Length)> lines)
        {
            lines.Clear();
            for (var start = 0; start < text.Length; start++)
            {
                var end = text.Slice(start).IndexOfAny('\r', '\n');
                end = ((end >= 0) ? (start + end) : text.Length);
                if (end > start)
                {
                    lines.Add((start, end - start));
                }
                start = end;
            }
        }
        /// <summary>
        /// Returns the numbered field of a header segment, counting the separator after the id as
        /// field 1. After the first four characters are skipped, the first token is field 2, and
        /// each further separator moves one field on. Fields below 2, segments shorter than four
        /// characters and fields past the end give empty. With '|' as separator, field 3 of
        /// XYZ|a|b|c is b.
        /// </summary>
        internal static ReadOnlySpan<char> GetComponentText(ReadOnlySpan<char> mshSegment, char fieldSeparator, int field)
        {
            if (field < 2 || mshSegment.Length < 4)
            {
                return ReadOnlySpan<char>.Empty;
            }
            var rest = mshSegment.Slice(4);
            for (var i = 2; i < field; i++)
            {
                var separator = rest.IndexOf(fieldSeparator);
                if (separator < 0)
                {
                    return ReadOnlySpan<char>.Empty;
                }
                rest = rest.Slice(separator + 1);
            }
            var end = rest.IndexOf(fieldSeparator);
            return (end >= 0) ? rest.Slice(0, end) : rest;
        }
        /// <summary>
        /// Same walk as GetComponentText but for ordinary segments, where the first token after the
        /// id and separator is field 1; field 2 of XYZ|a|b|c is b.
        /// </summary>
        private static ReadOnlySpan<char> GetSegmentField(ReadOnlySpan<char> segment, char fieldSeparator, int field)
        {
            if (segment.Length < 4)
            {
                return ReadOnlySpan<char>.Empty;
            }
            var rest = segment.Slice(4);
            for (var i = 1; i < field; i++)
            {
                var separator = rest.IndexOf(fieldSeparator);
                if (separator < 0)
                {
                    return ReadOnlySpan<char>.Empty;
                }
                rest = rest.Slice(separator + 1);
            }
            var end = rest.IndexOf(fieldSeparator);
            return (end >= 0) ? rest.Slice(0, end) : rest;
        }
        /// <summary>
        /// Returns the 1-based part at position, or empty when there are fewer parts; a position of
        /// 0 or below always gives empty. For a^b^c split on '^', position 2 gives b and position 4
        /// gives empty.
        /// </summary>
        private static ReadOnlySpan<char> GetPart(ReadOnlySpan<char> value, char separator, int position)
        {
            var index = 0;
            var parts = new SplitEnumerator(value, separator).GetEnumerator();
            while (parts.MoveNext())
            {
                var current = parts.Current;
                if (++index == position)
                {
                    return current;
                }
            }
            return ReadOnlySpan<char>.Empty;
        }
        /// <summary>
        /// Text before the first separator, or the whole value when there is none.
        /// </summary>
        private static ReadOnlySpan<char> FirstComponent(ReadOnlySpan<char> value, char separator)
        {
            var end = value.IndexOf(separator);
            return (end >= 0) ? value.Slice(0, end) : value;
        }
        /// <summary>
        /// Adds one to the key's count, starting a missing key at 1.
        /// </summary>
        private static void Increment<TKey>(Dictionary<TKey, int> counts, TKey key)
        {
            if (counts.TryGetValue(key, out var value))
                counts[key] = value + 1;
            else
                counts[key] = 1;
        }
        /// <summary>
        /// Splits a span without allocating and works in foreach or with an explicit MoveNext loop.
        /// It always yields at least one part, and it yields the text after the last separator even
        /// when that is empty: a| split on '|' gives a and an empty part, and an empty input gives
        /// one empty part.
        /// </summary>
        internal ref struct SplitEnumerator
        {
            private ReadOnlySpan<char> rest;
            private readonly char separator;
            private bool done;
            internal SplitEnumerator(ReadOnlySpan<char> value, char sep)
            {
                rest = value;
                separator = sep;
                done = false;
                Current = default(ReadOnlySpan<char>);
            }
            /// <summary>
            /// Returns a copy of the current state; callers iterate that copy, so it starts from
            /// wherever this value stands.
            /// </summary>
            public readonly SplitEnumerator GetEnumerator() => this;
            public ReadOnlySpan<char> Current { readonly get; private set; }
            public bool MoveNext()
            {
                if (done)
                {
                    return false;
                }
                // The done flag makes the part found when no separator remains the last one
                // returned.
                var index = rest.IndexOf(separator);
                if (index < 0)
                {
                    Current = rest;
                    done = true;
                    return true;
                }
                Current = rest.Slice(0, index);
                rest = rest.Slice(index + 1);
                return true;
            }
        }
    }
}
