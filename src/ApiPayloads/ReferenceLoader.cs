/*
 * Parses several line-oriented, tab-separated reference texts into in-memory catalogs, then
 * projects them onto a single standard version. SpecCatalog, TableCatalog, TableLinks and
 * TypeIndex each load one text through the shared ReadRecords reader. Each catalog keeps every row
 * with a hex bit mask of the versions that row applies to. BuildVersion takes all four catalogs
 * and a version index, keeps only rows whose mask has that version's bit, fills in table links and
 * names, and returns one Hl7RefVersion. The catalogs must be fully loaded before BuildVersion or
 * the lazy lookups in SpecCatalog run, because those read the lists as they stand at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using WelviRo;

namespace ApiPayloads;

/// <summary>
/// Static helpers shared by the nested catalog loaders, plus the per-version builder. Every version
/// mask in the data is an int in which bit i means the version at index i. Index 0 is 1 and index 3
/// is 8, and a mask of 0x1F covers indexes 0 to 4.
/// </summary>
internal static class ReferenceLoader {

    internal const string FormatVersion = @"1";

    /// <summary>
    /// Canonicalises a table number so that lookups keyed by it match. The text is trimmed, and if
    /// what remains is only digits it is parsed and reformatted with the resource format string;
    /// NumberStyles.None rejects signs and separators. Otherwise the trimmed text is returned as
    /// is, so "-5" or "A1" pass through while " 12 " is parsed to 12 and reformatted.
    /// </summary>
    internal static string NormalizeNumber(string text) {

        int number;

        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number)) {

            return text.Trim();

        }

        return number.ToString(Resources2.UiStrings.aBN(), CultureInfo.InvariantCulture);

    }

    /// <summary>
    /// Yields the data rows of one text as string arrays. Because this is an iterator, the header
    /// check and every format error happen only when the caller enumerates, not when the method is
    /// called. The first line needs at least three space-separated words: the first two must equal
    /// fixed resource strings and the third must equal kind. So a text handed to the wrong loader
    /// fails at once.
    /// </summary>
    private static IEnumerable<string[]> ReadRecords(string text, string kind) {

        using var reader = new StringReader(text);
        string header = reader.ReadLine() ?? throw new FormatException(Resources2.UiStrings.acq() + kind + Resources2.UiStrings.BDE());
        var headerParts = header.Split(' ');

        if (headerParts.Length < 3 || headerParts[0] != Resources2.UiStrings.BDe() || headerParts[1] != Resources2.UiStrings.fx() || headerParts[2] != kind) {

            throw new FormatException(Resources2.UiStrings.acq() + kind + Resources2.UiStrings.BDF() + header + Resources2.UiStrings.acp());

        }

        int lineNumber = 1;

        while (reader.ReadLine() is { } line) {

            lineNumber++;

            // Blank lines and lines starting with '#' are skipped and never reach the loaders.
            if (line.Length == 0 || line[0] == '#') {

                continue;

            }

            // Columns are split on tabs only, so spaces inside a value are kept. Any column equal
            // to one resource token is replaced by another resource string before the row is
            // returned.
            var columns = line.Split('\t');

            for (int i = 0; i < columns.Length; i++) {

                if (columns[i] == Resources2.UiStrings.GQ()) {

                    columns[i] = Resources2.UiStrings.al();

                }

            }

            if (columns.Length == 0) {

                throw new FormatException(Resources2.UiStrings.acq() + kind + Resources2.UiStrings.BDf() + lineNumber + Resources2.UiStrings.BDG());

            }

            yield return columns;

        }

    }

    /// <summary>
    /// Parses a mask column. HexNumber allows surrounding whitespace but no sign or "0x" prefix, so
    /// "1F" gives 31, while "0x1F" throws with the label and raw text in the message.
    /// </summary>
    private static int ParseHex(string text, string label) {

        if (!int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value)) {

            throw new FormatException(label + Resources2.UiStrings.acP() + text + Resources2.UiStrings.acp());

        }

        return value;

    }

    /// <summary>
    /// Parses a decimal index, length or count. NumberStyles.Integer accepts surrounding whitespace
    /// and a leading sign, so "-1" parses; text that is not a number, or that overflows an int,
    /// throws a FormatException naming the label.
    /// </summary>
    private static int ParseInt(string text, string label) {

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) {

            throw new FormatException(label + Resources2.UiStrings.acQ() + text + Resources2.UiStrings.acp());

        }

        return value;

    }

    /// <summary>
    /// Turns an empty column into null so that optional text reads as absent rather than empty.
    /// </summary>
    private static string? NullIfEmpty(string text) {

        return text.Length == 0 ? null : text;

    }

    /// <summary>
    /// Guards the fixed column positions each row kind reads. A short row throws a FormatException
    /// naming the kind, the row's first column, and the found and needed column counts, instead of
    /// failing later with an index error.
    /// </summary>
    private static void RequireColumns(string[] columns, int count, string kind) {

        if (columns.Length < count) {

            throw new FormatException(

                Resources2.UiStrings.acq() + kind + Resources2.UiStrings.acR() + columns[0] + Resources2.UiStrings.acr()
              + Pluralizer.FormatWithCount(columns.Length, Resources2.UiStrings.acS(), null) + Resources2.UiStrings.acs()
              + count);

        }

    }

    /// <summary>
    /// Builds the model for one version by filtering every catalog with that version's bit. Data
    /// types come first, then segments with their fields, then structures, events and tables. The
    /// used-table set gathers every table referenced by fields and components, so those tables are
    /// always included even when their introduction is later or unknown. Keys are compared
    /// ordinally, so codes that differ only in case are distinct.
    /// </summary>
    internal static Hl7RefVersion BuildVersion(string version, int versionIndex, SpecCatalog spec, TableCatalog tables,

        TableLinks links, TypeIndex index) {

        int versionBit = 1 << versionIndex;

        // Chooses a display name for a key. The last entry whose mask contains this version's bit
        // wins; if none does, the entry with the numerically largest mask wins. With masks 0x03
        // and 0x0C and version index 1 (bit 2), the 0x03 entry is chosen. With index 4 (bit 16)
        // neither matches, and 0x0C, being larger, is chosen. No entry with the key gives null.
        string? PickName(IEnumerable<NamedEntry> entries, string key) {

            NamedEntry? current = null, latest = null;

            foreach (NamedEntry entry in entries) {

                if (entry.Key != key) {

                    continue;

                }

                if ((entry.Mask & versionBit) != 0) {

                    current = entry;

                }

                if (latest is null || entry.Mask > latest.Mask) {

                    latest = entry;

                }

            }

            return (current ?? latest)?.Name;

        }

        // Looks an event code up in one fixed table and keeps the trimmed text from three
        // characters past the first occurrence of the separator. Text without the separator is
        // trimmed whole, and a code that is not found gives null.
        string? LookupDisplay(string code) {

            string? display = tables.GetDisplayText(Resources2.UiStrings.BDd(), code);

            if (display is null) {

                return null;

            }

            int separator = display.IndexOf(Resources2.UiStrings.Wn(), StringComparison.Ordinal);

            return (separator >= 0 ? display[(separator + 3)..] : display).Trim();

        }

        // Type-index descriptions are reduced to one per key: the first row in file order that
        // carries this version's bit. Later duplicates are ignored.
        var segmentDescriptions = index.Segments.Where(s => (s.Mask & versionBit) != 0).GroupBy(s => s.Key, StringComparer.Ordinal)
             .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);

        var typeDescriptions = index.DataTypes.Where(t => (t.Mask & versionBit) != 0).GroupBy(t => t.Key, StringComparer.Ordinal)
             .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);

        var dataTypes = new Dictionary<string, RefDataType>(StringComparer.Ordinal);

        // Components are grouped by parent type and sorted by index, so each data type gets its
        // components in positional order whatever the row order in the text.
        var componentsByParent = spec.Components.Where(c => (c.Mask & versionBit) != 0).GroupBy(c => c.Parent, StringComparer.Ordinal)
             .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Idx).ToList(), StringComparer.Ordinal);

        foreach (var type in spec.Types.Where(t => (t.Mask & versionBit) != 0)) {

            var components = new List<RefComponent>();

            if (componentsByParent.TryGetValue(type.Key, out var parentComponents)) {

                foreach (var component in parentComponents) {

                    string? table = component.Table;

                    // The source character records where the table came from: 'N' when the
                    // definition row names one, 'T' when it is filled from the link catalog, and
                    // '\0' when there is none.
                    char tableSource = table is null ? '\0' : 'N';

                    IReadOnlyList<string>? extraTables = null;

                    // Links are consulted only when the definition row names no table. The linked
                    // tables valid in this version are deduplicated in file order; the first
                    // becomes the main table and the rest become extra tables. When only one
                    // remains, the extra list is null rather than empty.
                    if (table is null && links.ComponentTables.TryGetValue((component.Parent, component.Idx), out var linked)) {

                        var linkedTables = linked.Where(l => (l.Mask & versionBit) != 0).Select(l => l.Table)
                             .Distinct(StringComparer.Ordinal).ToList();

                        if (linkedTables.Count > 0) {

                            table = linkedTables[0];
                            tableSource = 'T';
                            extraTables = linkedTables.Count > 1 ? linkedTables.Skip(1).ToList() : null;

                        }

                    }

                    components.Add(new RefComponent(component.Parent, component.Idx, component.Name, component.Legacy,

                        component.TypeCode, component.TypeKey, table, tableSource, component.Withdrawn, extraTables));

                }

            }

            // The type name falls back in three steps: a name entry for the key, then one for the
            // code when the code differs from the key, then display text for the code from a fixed
            // table. All three can miss and leave the name null.
            string? typeName = PickName(spec.TypeNames, type.Key) ?? (type.Key == type.Code ? null : PickName(spec.TypeNames, type.Code))

                ?? tables.GetDisplayText(Resources2.UiStrings.acT(), type.Code);

            // A later type row with the same key overwrites the earlier one here. The description
            // likewise tries the key before the code.
            dataTypes[type.Key] = new RefDataType(type.Key, type.Code, type.Kind, typeName,

                typeDescriptions.GetValueOrDefault(type.Key) ?? typeDescriptions.GetValueOrDefault(type.Code), components);

        }

        // Fields are grouped by segment and ordered by index, as components are, so each segment
        // lists its fields positionally.
        var fieldsBySegment = spec.Fields.Where(f => (f.Mask & versionBit) != 0).GroupBy(f => f.Seg, StringComparer.Ordinal)
             .ToDictionary(g => g.Key, g => g.OrderBy(f => f.Idx).ToList(), StringComparer.Ordinal);

        var segments = new Dictionary<string, RefSegment>(StringComparer.Ordinal);

        var usedTables = new HashSet<string>(StringComparer.Ordinal);

        // Segment rows are tuples of code and mask. A segment whose mask lacks the bit is left out
        // together with all its fields, even when field rows exist for it.
        foreach (var segmentEntry in spec.Segments) {

            string segmentCode = segmentEntry.Item1;
            int segmentMask = segmentEntry.Item2;

            if ((segmentMask & versionBit) == 0) {

                continue;

            }

            var fields = new List<RefField>();

            if (fieldsBySegment.TryGetValue(segmentCode, out var segmentFields)) {

                foreach (var field in segmentFields) {

                    string? table = field.Table;
                    char tableSource = table is null ? '\0' : 'N';
                    IReadOnlyList<string>? extraTables = null;

                    // Same link fallback as for components: the first distinct linked table is
                    // primary and the others are extra.
                    if (table is null && links.FieldTables.TryGetValue((field.Seg, field.Idx), out var linked)) {

                        var linkedTables = linked.Where(l => (l.Mask & versionBit) != 0).Select(l => l.Table)
                             .Distinct(StringComparer.Ordinal).ToList();

                        if (linkedTables.Count > 0) {

                            table = linkedTables[0];
                            tableSource = 'T';
                            extraTables = linkedTables.Count > 1 ? linkedTables.Skip(1).ToList() : null;

                        }

                    }

                    if (table is not null) {

                        usedTables.Add(table);

                    }

                    if (extraTables is not null) {

                        usedTables.UnionWith(extraTables);

                    }

                    // Per-component tables for this field come only from the link catalog and are
                    // keyed by component number. When two valid rows name the same component, the
                    // later row wins.
                    var componentTables = new Dictionary<int, string>();

                    if (links.FieldComponentTables.TryGetValue((field.Seg, field.Idx), out var linkedComponents)) {

                        foreach (var linkedComponent in linkedComponents.Where(l => (l.Mask & versionBit) != 0)) {

                            componentTables[linkedComponent.Comp] = linkedComponent.Table;
                            usedTables.Add(linkedComponent.Table);

                        }

                    }

                    // The type index supplies an extra string for the field. FirstOrDefault over
                    // value tuples returns (0, null) when no row carries this version's bit, so
                    // fieldExtra stays null in that case as well.
                    string? fieldExtra = null;

                    if (index.Fields.TryGetValue((field.Seg, field.Idx), out var indexed)) {

                        fieldExtra = indexed.FirstOrDefault(i => (i.Mask & versionBit) != 0).Item2;

                    }

                    fields.Add(new RefField(field.Seg, field.Idx, field.Name, field.TypeCode, field.TypeKey, field.Length, field.Required,

                        field.MaxReps, table, tableSource, fieldExtra, componentTables, extraTables));

                }

            }

            // A later segment row with the same code replaces the earlier entry, including its
            // field list.
            segments[segmentCode] = new RefSegment(segmentCode, PickName(spec.SegmentNames, segmentCode), segmentDescriptions.GetValueOrDefault(segmentCode), fields);

        }

        // Tables reached through data type components are added only after all types exist,
        // through each component's AllTables.
        foreach (var dataType in dataTypes.Values) {

            foreach (var component in dataType.Components) {

                usedTables.UnionWith(component.AllTables);

            }

        }

        var structures = new Dictionary<string, RefStructure>(StringComparer.Ordinal);

        // Each structure definition is parsed from position 0 by the recursive parser. A malformed
        // definition throws and aborts the whole build.
        foreach (var structureEntry in spec.Structures) {

            string structureName = structureEntry.Item1;
            int structureMask = structureEntry.Item2;
            string definition = structureEntry.Item3;

            if ((structureMask & versionBit) == 0) {

                continue;

            }

            int position = 0;

            structures[structureName] = new RefStructure(structureName, ParseStructureItems(definition, ref position));

        }

        // Events from the spec and from the link catalog are merged, and for each (message type,
        // event) pair the first occurrence wins. Spec rows therefore take precedence, because they
        // come first in the concatenation. Display text is looked up only for non-empty event
        // codes. The list is sorted ordinally by message type, then by event code.
        var events = spec.Events.Where(e => (e.Mask & versionBit) != 0).Concat(links.Events.Where(e => (e.Mask & versionBit) != 0))
             .GroupBy(e => (e.Type, e.Event)).Select(g => g.First()).Select(e => new RefEvent(e.Type,
                 e.Event, e.Structure, e.Source, e.Event.Length > 0 ? LookupDisplay(e.Event) : null))
             .OrderBy(e => e.MessageType, StringComparer.Ordinal).ThenBy(e => e.EventCode, StringComparer.Ordinal)
             .ToList();

        var refTables = new Dictionary<string, RefTable>(StringComparer.Ordinal);

        // A table is included when its first version index lies between 0 and this version's
        // index. Unknown or undated tables give 0 and so appear in every version, while -1 keeps a
        // table out here.
        foreach (string tableNumber in tables.Tables.Keys) {

            int firstVersion = tables.GetFirstVersionIndex(tableNumber);

            if (firstVersion >= 0 && firstVersion <= versionIndex) {

                refTables[tableNumber] = tables.GetTable(tableNumber);

            }

        }

        // Referenced tables are then forced in even if they were excluded above. A number with no
        // definition row still gets a placeholder table from GetTable.
        foreach (string tableNumber in usedTables) {

            if (!refTables.ContainsKey(tableNumber)) {

                refTables[tableNumber] = tables.GetTable(tableNumber);

            }

        }

        // Event names come from one fixed value table, one per code, with the first value in file
        // order winning. The dictionary is empty when that table has no values.
        var eventNames = tables.Values.TryGetValue(Resources2.UiStrings.act(), out var eventValues)
             ? eventValues.GroupBy(v => v.Code, StringComparer.Ordinal)
                 .ToDictionary(g => g.Key, g => g.First().Display, StringComparer.Ordinal)
             : new Dictionary<string, string>(StringComparer.Ordinal);

        return new Hl7RefVersion(version, segments, dataTypes, structures, events, refTables, eventNames);

    }

    /// <summary>
    /// Recursive parser for a structure definition. Items are separated by ';'. Each item is a
    /// name, a space, 'R' or 'O' for required or optional, an optional '*' for repeating, and an
    /// optional '{' that opens a nested group closed by '}'. Position is shared by reference, so a
    /// nested call leaves the cursor just past its '}' and the caller continues from there. For
    /// "MSH R;GRP O*{PID R;NK1 O*}" it returns MSH as required and single, then GRP as an optional
    /// repeating group holding PID and NK1.
    /// </summary>
    internal static List<RefStructureItem> ParseStructureItems(string text, ref int position) {

        var items = new List<RefStructureItem>();

        while (position < text.Length) {

            char current = text[position];

            // A closing brace ends the current level and is consumed, returning to the caller that
            // opened the group. At the top level it simply stops parsing.
            if (current == '}') {

                position++;
                break;

            }

            if (current == ';') {

                position++;
                continue;

            }

            int start = position;

            // The name runs up to the next space. Reaching the end of the text first means the
            // required flag is missing, which throws.
            while (position < text.Length && text[position] != ' ') {

                position++;

            }

            string name = text[start..position];

            if (position >= text.Length) {

                throw new FormatException(Resources2.UiStrings.acU() + name + Resources2.UiStrings.acu());

            }

            position++;

            // Only 'R' and 'O' are accepted; any other character throws with the item name and the
            // character found.
            bool required = text[position] == 'R';

            if (text[position] != 'R' && text[position] != 'O') {

                throw new FormatException(Resources2.UiStrings.acU() + name + Resources2.UiStrings.acV() + text[position] + Resources2.UiStrings.acv());

            }

            position++;

            bool repeating = position < text.Length && text[position] == '*';

            if (repeating) {

                position++;

            }

            if (position < text.Length && text[position] == '{') {

                position++;
                items.Add(new RefStructureItem(name, true, required, repeating, ParseStructureItems(text, ref position)));

            } else {

                // Plain items get an empty child list, never null.
                items.Add(new RefStructureItem(name, false, required, repeating, []));

            }

        }

        return items;

    }

    /// <summary>
    /// One field row as read. MaxReps is int.MaxValue for unbounded repetition, and Table is a
    /// normalised table number or null; the mask is kept raw so filtering by version happens later.
    /// </summary>
    internal sealed record FieldDef(string Seg, int Idx, int Mask, string Name, string TypeCode, string TypeKey,

        int Length, bool Required, int MaxReps, string? Table);

    internal sealed record ComponentDef(string Parent, int Idx, int Mask, string Name, string? Legacy, string TypeCode,

        string TypeKey, string? Table, bool Withdrawn);

    internal sealed record DataTypeDef(string Key, int Mask, string Code, char Kind);

    internal sealed record NamedEntry(string Key, int Mask, string Name);

    internal sealed record EventDef(string Type, string Event, int Mask, string Structure, char Source);

    /// <summary>
    /// Holds every row of the spec text in file order. Rows with the same key are kept separately,
    /// each with its own mask, and queries choose among them by version bit.
    /// </summary>
    internal sealed class SpecCatalog {

        /// <summary>
        /// Dispatches on the first column. Single-letter kinds are matched by literal case labels,
        /// the two name kinds by resource strings in the default branch, and any other kind throws.
        /// Loading fails unless at least one segment, field and type row was read.
        /// </summary>
        internal static SpecCatalog Load(string text) {

            var catalog = new SpecCatalog();

            foreach (var row in ReferenceLoader.ReadRecords(text, Resources2.UiStrings.BcT())) {

                switch (row[0]) {

                    case "S": {

                        ReferenceLoader.RequireColumns(row, 3, Resources2.UiStrings.BcT());

                        catalog.Segments.Add((row[1], ReferenceLoader.ParseHex(row[2], Resources2.UiStrings.Bcu()

                             + row[1])));

                        break;

                    }

                    case "F": {

                        ReferenceLoader.RequireColumns(row, 11, Resources2.UiStrings.BcT());

                        // Required is set when column 8 equals a resource string. Column 9 equal
                        // to the marker string means unbounded repetition and becomes
                        // int.MaxValue. An empty table column becomes null; otherwise the table
                        // number is normalised so it matches link and table keys.
                        catalog.Fields.Add(new FieldDef(row[1], ReferenceLoader.ParseInt(row[2], Resources2.UiStrings.aBj()), ReferenceLoader.ParseHex(row[3],

                            Resources2.UiStrings.aBj()), row[4], row[5], row[6], ReferenceLoader.ParseInt(row[7], Resources2.UiStrings.aBj()), row[8] == Resources2.UiStrings.HG(),

                             row[9] == Resources2.UiStrings.aMF() ? int.MaxValue : ReferenceLoader.ParseInt(row[9], Resources2.UiStrings.aBj()), row[10].Length == 0

                            ? null : ReferenceLoader.NormalizeNumber(row[10])));

                        break;

                    }

                    case "T": {

                        ReferenceLoader.RequireColumns(row, 5, Resources2.UiStrings.BcT());

                        // An empty kind column makes the type kind 'P'.
                        catalog.Types.Add(new DataTypeDef(row[1], ReferenceLoader.ParseHex(row[2], Resources2.UiStrings.aCI()), row[3], row[4].Length > 0 ? row[4][0]

                            : 'P'));

                        break;

                    }

                    case "C": {

                        ReferenceLoader.RequireColumns(row, 10, Resources2.UiStrings.BcT());

                        catalog.Components.Add(new ComponentDef(row[1], ReferenceLoader.ParseInt(row[2], Resources2.UiStrings.HH()), ReferenceLoader.ParseHex(row[3], Resources2.UiStrings.HH()), row[4],

                            ReferenceLoader.NullIfEmpty(row[5]), row[6], row[7], row[8].Length == 0 ? null : ReferenceLoader.NormalizeNumber(row[8]), row[9] == Resources2.UiStrings.aCJ()));

                        break;

                    }

                    case "M": {

                        ReferenceLoader.RequireColumns(row, 4, Resources2.UiStrings.BcT());

                        catalog.Structures.Add((row[1], ReferenceLoader.ParseHex(row[2], Resources2.UiStrings.aBi()), row[3]));

                        break;

                    }

                    case "E": {

                        ReferenceLoader.RequireColumns(row, 6, Resources2.UiStrings.BcT());

                        // An empty source column gives 'N' here, whereas link event rows default
                        // to 'D'.
                        catalog.Events.Add(new EventDef(row[1], row[2], ReferenceLoader.ParseHex(row[3], Resources2.UiStrings.hz()), row[4],

                            row[5].Length > 0 ? row[5][0] : 'N'));

                        break;

                    }

                    default: {

                        if (row[0] == Resources2.UiStrings.Bct()) {

                            ReferenceLoader.RequireColumns(row, 4, Resources2.UiStrings.BcT());

                            catalog.SegmentNames.Add(new NamedEntry(row[1], ReferenceLoader.ParseHex(row[2], Resources2.UiStrings.Bct()),

                                row[3]));

                            break;

                        }

                        if (row[0] == Resources2.UiStrings.BcU()) {

                            ReferenceLoader.RequireColumns(row, 4, Resources2.UiStrings.BcT());

                            catalog.TypeNames.Add(new NamedEntry(row[1], ReferenceLoader.ParseHex(row[2], Resources2.UiStrings.BcU()),

                                row[3]));

                            break;

                        }

                        throw new FormatException(Resources2.UiStrings.BcV() + row[0] + Resources2.UiStrings.acp());

                    }

                }

            }

            if (catalog.Segments.Count == 0 || catalog.Fields.Count == 0 || catalog.Types.Count == 0) {

                throw new FormatException(Resources2.UiStrings.Bcv());

            }

            return catalog;

        }

        /// <summary>
        /// Lazy caches built from the lists on first use. Rows added to Components or Fields after
        /// that point are not seen by GetComponents or GetFieldTypeKey.
        /// </summary>
        private Dictionary<string, List<ComponentDef>>? componentsByParent;

        private Dictionary<(string, int), List<FieldDef>>? fieldsByKey;

        private readonly List<(string, int)> segments = [];

        public List<(string, int)> Segments {

            get {

                return this.segments;

            }

        }

        private readonly List<FieldDef> fields = [];

        public List<FieldDef> Fields {

            get {

                return this.fields;

            }

        }

        private readonly List<DataTypeDef> types = [];

        public List<DataTypeDef> Types {

            get {

                return this.types;

            }

        }

        private readonly List<ComponentDef> components = [];

        public List<ComponentDef> Components {

            get {

                return this.components;

            }

        }

        private readonly List<(string, int, string)> structures = [];

        public List<(string, int, string)> Structures {

            get {

                return this.structures;

            }

        }

        private readonly List<EventDef> events = [];

        public List<EventDef> Events {

            get {

                return this.events;

            }

        }

        private readonly List<NamedEntry> segmentNames = [];

        public List<NamedEntry> SegmentNames {

            get {

                return this.segmentNames;

            }

        }

        private readonly List<NamedEntry> typeNames = [];

        public List<NamedEntry> TypeNames {

            get {

                return this.typeNames;

            }

        }

        /// <summary>
        /// Returns a type's components in one version. It returns null when the type is absent in
        /// that version, is not of kind 'C', or has no components there. Unlike BuildVersion it
        /// does not consult table links, so tables come only from the component rows and extra
        /// tables are always null.
        /// </summary>
        internal IReadOnlyList<RefComponent>? GetComponents(string typeKey, int versionIndex) {

            var type = this.Types.FirstOrDefault(t => t.Key == typeKey && (t.Mask & 1 << versionIndex) != 0);

            if (type is null || type.Kind != 'C') {

                return null;

            }

            // EnsureInitialized publishes one dictionary even when threads race. The grouping
            // keeps file order, and the version filter and the sort by index are applied on each
            // call.
            var byParent = LazyInitializer.EnsureInitialized(ref this.componentsByParent, () => this.Components
                 .GroupBy(c => c.Parent, StringComparer.Ordinal)
                 .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal));

            if (!byParent.TryGetValue(typeKey, out var parentComponents)) {

                return null;

            }

            var result = parentComponents.Where(c => (c.Mask & 1 << versionIndex) != 0).OrderBy(c => c.Idx).Select(c => new RefComponent(

                c.Parent, c.Idx, c.Name, c.Legacy, c.TypeCode, c.TypeKey, c.Table, c.Table is null ? '\0'

                : 'N', c.Withdrawn, null)).ToList();

            return result.Count > 0 ? result : null;

        }

        /// <summary>
        /// Returns the type key of the first row in file order for that segment and field whose
        /// mask has the version bit. An empty key and no matching row both give null.
        /// </summary>
        internal string? GetFieldTypeKey(string segmentCode, int fieldIndex, int versionIndex) {

            var byKey = LazyInitializer.EnsureInitialized(ref this.fieldsByKey, this.BuildFieldIndex);

            if (!byKey.TryGetValue((segmentCode, fieldIndex), out var candidates)) {

                return null;

            }

            foreach (var field in candidates) {

                if ((field.Mask & 1 << versionIndex) != 0) {

                    return field.TypeKey.Length > 0 ? field.TypeKey : null;

                }

            }

            return null;

        }

        /// <summary>
        /// Kind of the first type row with that key in the version, or null when there is none.
        /// </summary>
        internal char? GetTypeKind(string typeKey, int versionIndex) {

            return this.Types.FirstOrDefault(t => t.Key == typeKey && (t.Mask & 1 << versionIndex) != 0)?.Kind;

        }

        /// <summary>
        /// The mask helpers OR together the masks of all matching rows, so a key spread over
        /// several rows reports every version any of them covers. For masks 0x03 and 0x0C the
        /// result is 0x0F; no match gives 0.
        /// </summary>
        internal int GetSegmentVersionMask(string segmentCode) {

            return this.Segments.Where(s => s.Item1 == segmentCode).Aggregate(0, (mask, s) => mask | s.Item2);

        }

        internal int GetFieldVersionMask(string segmentCode, int fieldIndex) {

            return this.Fields.Where(f => f.Seg == segmentCode && f.Idx == fieldIndex).Aggregate(0, (mask, f) => mask | f.Mask);

        }

        /// <summary>
        /// Matches on key or code, so asking for a code also covers every keyed variant of it.
        /// </summary>
        internal int GetTypeVersionMask(string typeCode) {

            return this.Types.Where(t => t.Key == typeCode || t.Code == typeCode).Aggregate(0, (mask, t) => mask | t.Mask);

        }

        /// <summary>
        /// Resolves the name to every type key whose key or code equals it, then ORs the masks of
        /// the components at that index under any of those parents.
        /// </summary>
        internal int GetComponentVersionMask(string typeName, int fieldIndex) {

            var parentNames = this.Types.Where(t => t.Key == typeName || t.Code == typeName).Select(t => t.Key)
                 .ToHashSet(StringComparer.Ordinal);

            return this.Components.Where(c => c.Idx == fieldIndex && parentNames.Contains(c.Parent)).Aggregate(0, (mask, c) => mask | c.Mask);

        }

        internal int GetStructureVersionMask(string structureName) {

            return this.Structures.Where(s => s.Item1 == structureName).Aggregate(0, (mask, s) => mask | s.Item2);

        }

        internal int GetEventVersionMask(string messageType, string eventCode) {

            return this.Events.Where(e => e.Type == messageType && e.Event == eventCode).Aggregate(0, (mask, e) => mask | e.Mask);

        }

        private Dictionary<(string, int), List<FieldDef>> BuildFieldIndex() {

            return this.Fields.GroupBy(f => (f.Seg, f.Idx)).ToDictionary(g => g.Key, g => g.ToList());

        }

    }

    internal sealed record TableDef(string Number, string Name, string Type, string? Introduced, string? WhereUsed,

        string? Comment);

    /// <summary>
    /// Holds table definitions and table values, each keyed by table number with ordinal
    /// comparison.
    /// </summary>
    internal sealed class TableCatalog {

        /// <summary>
        /// Accepts two row kinds, identified by resource strings. In definition rows a repeated
        /// number overwrites the earlier definition. Value rows are appended in file order under
        /// the number in column 1, and an empty column 6 takes a default resource string. Any other
        /// kind throws, as does a text with no definitions.
        /// </summary>
        internal static TableCatalog Load(string text) {

            var catalog = new TableCatalog();

            foreach (var row in ReferenceLoader.ReadRecords(text, Resources2.UiStrings.Bcw())) {

                string kind = row[0];

                if (kind == Resources2.UiStrings.WD()) {

                    ReferenceLoader.RequireColumns(row, 8, Resources2.UiStrings.Bcw());

                    catalog.Tables[row[1]] = new TableDef(row[1], row[2], row[3], ReferenceLoader.NullIfEmpty(row[4]), ReferenceLoader.NullIfEmpty(row[5]), ReferenceLoader.NullIfEmpty(row[6]));

                } else if (kind == Resources2.UiStrings.BcX()) {

                    ReferenceLoader.RequireColumns(row, 9, Resources2.UiStrings.Bcw());

                    if (!catalog.Values.TryGetValue(row[1], out var values)) {

                        catalog.Values[row[1]] = values = [];

                    }

                    values.Add(new RefTableValue(row[3], row[4], ReferenceLoader.NullIfEmpty(row[5]), row[6].Length == 0 ? Resources2.UiStrings.aPj()

                        : row[6], ReferenceLoader.NullIfEmpty(row[7]), ReferenceLoader.NullIfEmpty(row[8])));

                } else {

                    throw new FormatException(Resources2.UiStrings.Bcx() + row[0] + Resources2.UiStrings.acp());

                }

            }

            if (catalog.Tables.Count == 0) {

                throw new FormatException(Resources2.UiStrings.BcY());

            }

            return catalog;

        }

        private readonly Dictionary<string, TableDef> tables = new Dictionary<string, TableDef>(StringComparer.Ordinal);

        public Dictionary<string, TableDef> Tables {

            get {

                return this.tables;

            }

        }

        private readonly Dictionary<string, List<RefTableValue>> values = new Dictionary<string, List<RefTableValue>>(

            StringComparer.Ordinal);

        public Dictionary<string, List<RefTableValue>> Values {

            get {

                return this.values;

            }

        }

        /// <summary>
        /// Maps a table's introduced version to a version index. Unknown tables and tables with no
        /// introduced text give 0, meaning present from the first version, and a known version
        /// string gives its index. Otherwise, a parseable version above 2.8.1 gives -1, meaning no
        /// listed version; anything else, including unparseable text, gives 0.
        /// </summary>
        internal int GetFirstVersionIndex(string tableNumber) {

            if (!this.Tables.TryGetValue(tableNumber, out var table) || table.Introduced is null) {

                return 0;

            }

            int versionIndex = Hl7Reference.FindVersionIndex(table.Introduced.Trim());

            if (versionIndex >= 0) {

                return versionIndex;

            }

            return System.Version.TryParse(table.Introduced.Trim(), out var introduced) && introduced > new System.Version(2, 8, 1) ? -1 : 0;

        }

        /// <summary>
        /// Sets every bit from the first version index up to the last known version. With a first
        /// index of 2 and five versions the mask is 0b11100, which is 28. Unknown or excluded
        /// tables give 0. The number is normalised first, unlike GetFirstVersionIndex, which
        /// expects a key that is already normalised.
        /// </summary>
        internal int GetVersionMask(string tableNumber) {

            tableNumber = ReferenceLoader.NormalizeNumber(tableNumber);

            if (!this.Tables.ContainsKey(tableNumber)) {

                return 0;

            }

            int first = this.GetFirstVersionIndex(tableNumber);

            if (first < 0) {

                return 0;

            }

            int mask = 0;

            for (int i = first; i < Hl7Reference.Versions.Count; i++) {

                mask |= 1 << i;

            }

            return mask;

        }

        /// <summary>
        /// Always returns a table. With a definition it carries that definition's name, type and
        /// notes. Without one it gets a name built from a resource prefix and the number, plus a
        /// resource string as its type. Values come from the catalog's list, or an empty array when
        /// the table has none.
        /// </summary>
        internal RefTable GetTable(string tableNumber) {

            tableNumber = ReferenceLoader.NormalizeNumber(tableNumber);

            IReadOnlyList<RefTableValue> tableValues = this.Values.TryGetValue(tableNumber, out var list) ? list : Array.Empty<RefTableValue>();

            return this.Tables.TryGetValue(tableNumber, out var table) ? new RefTable(tableNumber, table.Name, table.Type, table.Introduced,

                table.WhereUsed, table.Comment, tableValues) : new RefTable(tableNumber, Resources2.UiStrings.apb() + tableNumber, Resources2.UiStrings.al(),

                null, null, null, tableValues);

        }

        /// <summary>
        /// Uses the table number as given, without normalising it. Returns the display text of the
        /// first value with an equal code, or null when the table or the code is missing.
        /// </summary>
        internal string? GetDisplayText(string tableNumber, string code) {

            return this.Values.TryGetValue(tableNumber, out var list) ? list.FirstOrDefault(v => v.Code == code)?.Display : null;

        }

    }

    /// <summary>
    /// Holds table assignments the spec rows leave open, plus extra event rows. Assignments are
    /// keyed by segment and field or by parent type and component, and each carries its own version
    /// mask.
    /// </summary>
    internal sealed class TableLinks {

        /// <summary>
        /// Accepts four row kinds, identified by resource strings. Table numbers are normalised so
        /// they match TableCatalog keys. Rows that share a key build up in file order, and that
        /// order decides which linked table becomes primary in BuildVersion.
        /// </summary>
        internal static TableLinks Load(string text) {

            var links = new TableLinks();

            foreach (var row in ReferenceLoader.ReadRecords(text, Resources2.UiStrings.Bcy())) {

                string kind = row[0];

                if (kind == Resources2.UiStrings.BcZ()) {

                    ReferenceLoader.RequireColumns(row, 5, Resources2.UiStrings.Bcy());

                    AddToList(links.FieldTables, (row[1], ReferenceLoader.ParseInt(row[2], Resources2.UiStrings.BcZ())),

                        (ReferenceLoader.ParseHex(row[3], Resources2.UiStrings.BcZ()), ReferenceLoader.NormalizeNumber(row[4])));

                } else if (kind == Resources2.UiStrings.aKX()) {

                    ReferenceLoader.RequireColumns(row, 6, Resources2.UiStrings.Bcy());

                    AddToList(links.FieldComponentTables, (row[1], ReferenceLoader.ParseInt(row[2], Resources2.UiStrings.aKX())),

                        (ReferenceLoader.ParseInt(row[3], Resources2.UiStrings.aKX()), ReferenceLoader.ParseHex(row[4], Resources2.UiStrings.aKX()),

                        ReferenceLoader.NormalizeNumber(row[5])));

                } else if (kind == Resources2.UiStrings.Bcz()) {

                    ReferenceLoader.RequireColumns(row, 5, Resources2.UiStrings.Bcy());

                    AddToList(links.ComponentTables, (row[1], ReferenceLoader.ParseInt(row[2], Resources2.UiStrings.Bcz())),

                        (ReferenceLoader.ParseHex(row[3], Resources2.UiStrings.Bcz()), ReferenceLoader.NormalizeNumber(row[4])));

                } else if (kind == Resources2.UiStrings.BDA()) {

                    ReferenceLoader.RequireColumns(row, 6, Resources2.UiStrings.Bcy());

                    // An empty source column gives 'D' for link events.
                    links.Events.Add(new EventDef(row[1], row[2], ReferenceLoader.ParseHex(row[3], Resources2.UiStrings.BDA()), row[4], row[5].Length > 0

                        ? row[5][0] : 'D'));

                } else {

                    throw new FormatException(Resources2.UiStrings.BDa() + row[0] + Resources2.UiStrings.acp());

                }

            }

            return links;

        }

        private readonly Dictionary<(string Seg, int Idx), List<(int Mask, string Table)>> fieldTables = [];

        public Dictionary<(string Seg, int Idx), List<(int Mask, string Table)>> FieldTables {

            get {

                return this.fieldTables;

            }

        }

        private readonly Dictionary<(string Seg, int Idx), List<(int Comp, int Mask, string Table)>> fieldComponentTables = [];

        public Dictionary<(string Seg, int Idx), List<(int Comp, int Mask, string Table)>> FieldComponentTables {

            get {

                return this.fieldComponentTables;

            }

        }

        private readonly Dictionary<(string Parent, int Idx), List<(int Mask, string Table)>> componentTables = [];

        public Dictionary<(string Parent, int Idx), List<(int Mask, string Table)>> ComponentTables {

            get {

                return this.componentTables;

            }

        }

        private readonly List<EventDef> events = [];

        public List<EventDef> Events {

            get {

                return this.events;

            }

        }

        /// <summary>
        /// ORs the masks of all matching link event rows; 0 when none match.
        /// </summary>
        internal int GetEventVersionMask(string messageType, string eventCode) {

            return this.Events.Where(e => e.Type == messageType && e.Event == eventCode).Aggregate(0, (mask, e) => mask | e.Mask);

        }

        /// <summary>
        /// Creates the list for a key on first use and appends to it, keeping duplicates.
        /// </summary>
        private static void AddToList<TKey, TValue>(Dictionary<TKey, List<TValue>> map, TKey key, TValue value) where TKey : notnull {

            if (!map.TryGetValue(key, out var list)) {

                map[key] = list = [];

            }

            list.Add(value);

        }

    }

    /// <summary>
    /// Holds names and extra field text from the type index, each row with a version mask.
    /// BuildVersion takes the first matching row per key.
    /// </summary>
    internal sealed class TypeIndex {

        internal static TypeIndex Load(string text) {

            var typeIndex = new TypeIndex();

            foreach (var row in ReferenceLoader.ReadRecords(text, Resources2.UiStrings.BDB())) {

                string kind = row[0];

                if (kind == Resources2.UiStrings.BDb()) {

                    ReferenceLoader.RequireColumns(row, 4, Resources2.UiStrings.BDB());

                    typeIndex.Segments.Add(new NamedEntry(row[1], ReferenceLoader.ParseHex(row[2], Resources2.UiStrings.BDb()),

                        row[3]));

                } else if (kind == Resources2.UiStrings.BDC()) {

                    ReferenceLoader.RequireColumns(row, 4, Resources2.UiStrings.BDB());

                    typeIndex.DataTypes.Add(new NamedEntry(row[1], ReferenceLoader.ParseHex(row[2],

                        Resources2.UiStrings.BDC()), row[3]));

                } else if (kind == Resources2.UiStrings.BDc()) {

                    // Field rows are keyed by segment and index and keep every (mask, text) pair
                    // in file order.
                    ReferenceLoader.RequireColumns(row, 5, Resources2.UiStrings.BDB());

                    var key = (row[1], ReferenceLoader.ParseInt(row[2], Resources2.UiStrings.BDc()));

                    if (!typeIndex.Fields.TryGetValue(key, out var entries)) {

                        typeIndex.Fields[key] = entries = [];

                    }

                    entries.Add((ReferenceLoader.ParseHex(row[3], Resources2.UiStrings.BDc()), row[4]));

                } else {

                    throw new FormatException(Resources2.UiStrings.BDD() + row[0] + Resources2.UiStrings.acp());

                }

            }

            return typeIndex;

        }

        private readonly List<NamedEntry> segments = [];

        public List<NamedEntry> Segments {

            get {

                return this.segments;

            }

        }

        private readonly List<NamedEntry> dataTypes = [];

        public List<NamedEntry> DataTypes {

            get {

                return this.dataTypes;

            }

        }

        private readonly Dictionary<(string Seg, int Idx), List<(int Mask, string Table)>> fields = [];

        public Dictionary<(string Seg, int Idx), List<(int Mask, string Table)>> Fields {

            get {

                return this.fields;

            }

        }

    }

}
