/*
 * Resolves a typed query against every loaded HL7 reference version and returns hits grouped by
 * kind. Search first asks Direct, which recognises field paths, data-type components, message-type
 * and event pairs (or their structure) and table numbers by pattern, and builds each hit through
 * Hit. It then scans the index held in corpusIndex, whose IndexEntry objects merge one segment, type,
 * table, field, message type or event across all versions. Versions are bits of an int mask,
 * numbered like Hl7Reference.Versions, and both paths choose the version to display with
 * FindNearestVersion.
 */
namespace WelviRo;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Looks one query up across all HL7 reference versions. Field and
/// component paths, events, structures and table numbers are resolved
/// directly; segments, data types, tables, fields, message types and
/// events are matched through an index built once. Results come grouped
/// by kind.
/// </summary>
public static class Hl7LookupSearch
{
    // Builds the search index in the background so the first search does
    // not have to.
    public static Task WarmAsync() => Task.Run(() =>
    {
        // Reading Value builds the index. Lazy's default thread-safe mode means a Search that
        // starts during warm-up waits for this same build instead of starting a second one.
        try { _ = corpusIndex.Value; }
        catch (Exception ex) { AppLogger.Warn("lookup warm failed " + AppLogger.Describe(ex)); }
    });

    /// <summary>
    /// Forwards the version id, so both overloads share one path.
    /// </summary>
    public static Hl7LookupResults Search(string? query, Hl7RefVersion selected)
    {
        return Search(query, selected.Version);
    }

    public static Hl7LookupResults Search(string? query, string? selectedVersion)
    {
        // A null, empty or whitespace-only query returns the empty result before any work is done.
        string target = (query ?? "").Trim();
        if (target.Length == 0)
            return Hl7LookupResults.None;

        int selectedBit = Hl7Reference.FindVersionIndex(selectedVersion);
        // An unknown or null version falls back to the default. The returned results then report
        // that default and not the id that was passed.
        if (selectedBit < 0)
        {
            selectedVersion = Hl7Reference.DefaultVersion;
            selectedBit = Hl7Reference.FindVersionIndex(selectedVersion);
        }

        // One candidate list, ranked once. Direct hits lead, then the index
        // answers every other query.
        var all = new List<(Hl7LookupHit Hit, int Rank, int Priority, int Order)>();
        // A target that a direct hit already claimed is skipped when the index later yields it
        // again, so each item appears once.
        var seenTargets = new HashSet<Hl7LookupTarget>();
        int rank = 0;
        Hl7LookupHit? firstDirect = null;

        foreach (var direct in Direct(target, selectedVersion, selectedBit))
        {
            if (!seenTargets.Add(direct.Target)) continue;
            firstDirect ??= direct;
            // Direct hits get rank -1, which sorts them ahead of every index rank (0 to 4) within
            // their group. Their Order comes from rank++, so they keep the order Direct yielded
            // them in.
            all.Add((direct, -1, 0, rank++));
        }

        // Ids are compared against the upper-cased query, and names against the lower-cased one.
        string exactText = target.ToUpperInvariant();
        string newestText = target.ToLowerInvariant();
        string[] tokens = SplitWords(newestText);
        foreach (var entry in corpusIndex.Value.SortedEntries)
        {
            var m = entry.Match(exactText, newestText, tokens);
            if (m.Rank < 0) continue;
            if (!seenTargets.Add(entry.Target)) continue;
            all.Add((entry.Render(selectedBit, m.Rank, m.NameIndex, newestText, tokens),
                m.Rank, entry.Priority, entry.Order));
        }

        // Groups follow the enum order of Hl7LookupGroup. Within a group the order is rank, then
        // hits shown in the selected version, then higher usage priority, then index position.
        var groups = all
            .GroupBy(c => c.Hit.Group)
            .OrderBy(g => g.Key)
            .Select(g => new Hl7LookupResultGroup(g.Key,
                g.OrderBy(c => c.Rank).ThenByDescending(c => c.Hit.InSelectedVersion)
                 .ThenByDescending(c => c.Priority)
                 .ThenBy(c => c.Order)
                 .Select(c => c.Hit).ToList()))
            .ToList();

        return new Hl7LookupResults(target, selectedVersion, groups, firstDirect);
    }

    // The selected version if the mask has it, else the nearest one that
    // does; at equal distance the higher index wins.
    internal static int FindNearestVersion(int mask, int selectedBit)
    {
        // Example: mask 0b10100 (bits 2 and 4) with selectedBit 3. Bit 3 is clear, so k=1 tests
        // bit 4 before bit 2 and returns 4. At equal distance the upper side is checked first.
        if ((mask & (1 << selectedBit)) != 0) return selectedBit;
        for (int k = 1; k < Hl7Reference.Versions.Count; k++)
        {
            if (selectedBit + k < Hl7Reference.Versions.Count
                && (mask & (1 << (selectedBit + k))) != 0) return selectedBit + k;
            if (selectedBit - k >= 0 && (mask & (1 << (selectedBit - k))) != 0) return selectedBit - k;
        }
        // An empty mask yields -1, which Hit treats as no hit.
        return -1;
    }

    // ------------------------------------------------- direct identity

    private static readonly Regex FieldPattern = new(@"^([A-Za-z][A-Za-z0-9]{1,2})\.(\d+)(?:\.(\d+)(?:\.(\d+))?)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Unlike FieldPattern, the root may be any length of two or more characters and may contain
    /// underscores, and at most two numbers follow. This lets it carry data-type names.
    /// </summary>
    private static readonly Regex ComponentPattern = new(@"^([A-Za-z][A-Za-z0-9_]{1,})\.(\d+)(?:\.(\d+))?$", RegexOptions.CultureInvariant);
    private static readonly Regex EventPattern = new(@"^([A-Za-z][A-Za-z0-9]{2})([\^_])([A-Za-z0-9]{3})$", RegexOptions.CultureInvariant);
    private static readonly Regex TablePattern = new(@"^(?:HL7|table\s*)?(\d{1,4})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A field path, a data-type component, a message type with its trigger
    // event (or the structure they name) or a table number. The first kind
    // whose pattern applies settles the query.
    private static IEnumerable<Hl7LookupHit> Direct(string target, string selectedVersion, int selectedBit)
    {
        // Patterns are tried in order, and the first one that applies ends the query with yield
        // break even when it produced no hit. For example, a known segment followed by a number
        // never reaches the table check.
        Match m = FieldPattern.Match(target);
        // The three-character shape alone is not enough: the root must be a segment in some
        // version, otherwise the query falls through to the component pattern.
        if (m.Success && IsSegment(m.Groups[1].Value))
        {
            int fieldNo = IntOf(m.Groups[2].Value), componentNo = IntOf(m.Groups[3].Value), subNo = IntOf(m.Groups[4].Value);
            if (fieldNo < 0 || componentNo < 0 || subNo < 0) yield break;
            Hl7ElementPath path = Hl7ElementPath.ForField(m.Groups[1].Value, fieldNo, componentNo, subNo);
            // A field number of 0 (as in PID.0) gives no hit, but it still stops the search.
            if (path.Field >= 1 && Hit(Hl7LookupGroup.Fields, Hl7LookupTarget.Element(path), path.ToString(),
                    selectedBit, v => v.ResolveElement(path)?.Name) is { } field)
                yield return field;
            yield break;
        }

        Match c = ComponentPattern.Match(target);
        // The root must not be a segment and must name a data type in some version. If no version
        // has that type, TypeContaining returns null and the query moves on to the event and table
        // patterns.
        if (c.Success && !IsSegment(c.Groups[1].Value)
            && TypeContaining(c.Groups[1].Value, selectedVersion) is { } component)
        {
            int typeComponentNo = IntOf(c.Groups[2].Value), typeSubNo = IntOf(c.Groups[3].Value);
            if (typeComponentNo < 0 || typeSubNo < 0) yield break;
            Hl7ElementPath typePath = Hl7ElementPath.ForType(component, typeComponentNo, typeSubNo);
            if (typePath.Component >= 1 && Hit(Hl7LookupGroup.DataTypes, Hl7LookupTarget.Element(typePath), typePath.ToString(),
                    selectedBit, v => v.ResolveElement(typePath)?.Name) is { } typeHit)
                yield return typeHit;
            yield break;
        }

        Match e = EventPattern.Match(target);
        if (e.Success)
        {
            string messageType = e.Groups[1].Value.ToUpperInvariant();
            string eventCode = e.Groups[3].Value.ToUpperInvariant();
            // An event known in some version wins. Only when no version has that message type and
            // event pair is the same text tried as a structure id.
            if (Hit(Hl7LookupGroup.Events, Hl7LookupTarget.Event(messageType, eventCode),
                    messageType + "^" + eventCode, selectedBit,
                    v => v.GetEvent(messageType, eventCode) is { } ev ? ev.Name ?? "" : null) is { } eventHit)
            {
                yield return eventHit;
                yield break;
            }
            // The structure lookup runs only when the separator captured in group 2 is the
            // structure separator. Its name per version is a fixed label, so the hit only records
            // which versions define the structure.
            if (e.Groups[2].Value == "_"
                && TryStructure(messageType + "_" + e.Groups[3].Value) is { } structure
                && Hit(Hl7LookupGroup.Events, Hl7LookupTarget.Structure(structure), structure, selectedBit,
                    v => v.FindStructure(structure) is not null ? "Message structure" : null) is { } structureHit)
                yield return structureHit;
            yield break;
        }

        Match t = TablePattern.Match(target);
        if (t.Success)
        {
            // The captured number is normalised by the reference loader, so the hit id and
            // GetTable use the same form as the index entries.
            string tableNumber = ApiPayloads.ReferenceLoader.NormalizeNumber(t.Groups[1].Value);
            if (Hit(Hl7LookupGroup.Tables, Hl7LookupTarget.Table(tableNumber), tableNumber, selectedBit,
                    v => v.GetTable(tableNumber)?.Name) is { } tableHit)
                yield return tableHit;
        }
    }

    private static string? TypeContaining(string component, string? selectedVersion)
    {
        // Prefer the selected version's own type set; fall back to any.
        string key = component.ToUpperInvariant();
        // When the selected version knows the type, that version's own key is used. Otherwise the
        // upper-cased text is used, provided some version defines it.
        if (Hl7Reference.TryGet(selectedVersion, out var version)
            && version!.FindDataType(key) is { } own) return own.Key;
        return Hl7Reference.VersionsWithDataType(key) is { Count: > 0 } ? key : null;
    }

    private static string? TryStructure(string id)
    {
        // Versions are scanned in list order, and the id is returned as the first matching version
        // stores it.
        foreach (string versionId in Hl7Reference.Versions)
            if (Hl7Reference.TryGet(versionId, out var version)
                && version!.FindStructure(id) is { } structure)
                return structure.Id;
        return null;
    }

    // Builds a direct hit: prefer the selected version for display, fall
    // back to the nearest version that has the element.
    private static Hl7LookupHit? Hit(Hl7LookupGroup group, Hl7LookupTarget target, string id,
        int selectedBit, Func<Hl7RefVersion, string?> nameIn)
    {
        // names is indexed by version position. A version where nameIn returns null stays unset
        // and keeps its bit clear in mask.
        string[] names = new string[Hl7Reference.Versions.Count];
        int mask = 0;
        for (int k = 0; k < Hl7Reference.Versions.Count; k++)
            if (Hl7Reference.TryGet(Hl7Reference.Versions[k], out var version) && version is not null
                && nameIn(version) is { } name)
            { names[k] = name; mask |= 1 << k; }
        int pick = FindNearestVersion(mask, selectedBit);
        if (pick < 0) return null;
        // The hit shows the name from the chosen version and lists every version that has the
        // item. It is marked as in the selected version only when no fallback was needed. Direct
        // hits never carry a fallback name.
        return new Hl7LookupHit(group, target, id, names[pick],
            Hl7Reference.VersionsFromMask(mask), Hl7Reference.Versions[pick], pick == selectedBit, null, null);
    }

    public static IReadOnlyList<string> VersionsWithElement(Hl7ElementPath path)
    {
        // A plain segment field uses the reference's field lookup. Every other path is resolved
        // version by version.
        if (path.IsSegment && path.Component == 0) return Hl7Reference.VersionsWithField(path.Root, path.Field);
        var versions = new List<string>();
        foreach (string id in Hl7Reference.Versions)
            if (Hl7Reference.TryGet(id, out var version) && version!.ResolveElement(path) is not null) versions.Add(id);
        return versions;
    }

    // -------------------------------------------- corpus-wide kind index

    private sealed class IndexEntry
    {
        /// <summary>
        /// sortRank, sortText and sortNumber only order the index. The entry is created on an
        /// item's first sighting, so these values come from the lowest version index that has the
        /// item.
        /// </summary>
        public IndexEntry(Hl7LookupGroup group, Hl7LookupTarget target, string id, string? altId,
            int sortRank, string sortText, int sortNumber)
        {
            Group = group; Target = target; Id = id; SortRank = sortRank; SortText = sortText; SortNumber = sortNumber;
            // lowerId and lowerAlt hold upper-cased ids, because Match compares them with the
            // upper-cased query.
            lowerId = id.ToUpperInvariant(); lowerAlt = altId?.ToUpperInvariant();
        }

        public Hl7LookupGroup Group { get; }
        public Hl7LookupTarget Target { get; }
        public string Id { get; }
        public int Priority { get; private set; }
        public int Order { get; private set; }
        public int SortRank { get; }
        public string SortText { get; }
        public int SortNumber { get; }

        private readonly string lowerId;
        private readonly string? lowerAlt;

        /// <summary>
        /// perVersion holds the raw name per version index, and presentMask has a bit for each
        /// version that contains the entry, even when its name is blank.
        /// </summary>
        private readonly string?[] perVersion = new string?[Hl7Reference.Versions.Count];
        private int presentMask;
        private readonly List<Name> names = new();
        private IReadOnlyList<string> changed = Array.Empty<string>();

        // Distinct names across versions; one display value per name.
        private sealed class Name(string key, string value)
        {
            public string Key { get; } = key;
            /// <summary>
            /// Newest is overwritten on every Add. Since versions are added in ascending index
            /// order, it ends up as this name's spelling in the highest-indexed version.
            /// </summary>
            public string Newest { get; set; } = value;
            public int Mask { get; set; }
            public string Lower { get; } = value.ToLowerInvariant();
            public string[] Tokens { get; } = SplitWords(value.ToLowerInvariant());

            // Rank for a token query: prefix < whole-word < containment.
            public int Match(string lower, string[] tokens)
            {
                // Lower ranks are better. A name prefix (2) beats every query word being covered
                // (3), which beats a substring of three or more characters (4).
                if (Lower.StartsWith(lower, StringComparison.Ordinal)) return 2;
                if (tokens.Length > 0 && CoversWords(tokens)) return 3;
                if (lower.Length >= 3 && Lower.Contains(lower, StringComparison.Ordinal)) return 4;
                return -1;
            }

            private bool CoversWords(string[] tokens)
            {
                // Every query token must be a prefix of some word in the name. For example, "pat
                // id" covers "patient identifier list".
                foreach (string token in tokens)
                {
                    bool covered = false;
                    foreach (string word in Tokens)
                        if (word.StartsWith(token, StringComparison.Ordinal)) { covered = true; break; }
                    if (!covered) return false;
                }
                return true;
            }
        }

        public void Add(int version, string name, int priority)
        {
            presentMask |= 1 << version; perVersion[version] = name;
            // Priority keeps the highest usage count any version reported.
            Priority = Math.Max(Priority, priority);
            // A blank name still marks the version as present but adds no Name, so the entry can
            // then match only by id.
            if (string.IsNullOrWhiteSpace(name)) return;
            string key = Hl7LookupSearch.Key(name);
            Name? entry = names.Find(n => n.Key == key);
            if (entry is null) names.Add(entry = new Name(key, name));
            // Names that share a key are merged; for example "Patient ID" and "Patient-Id" both
            // key to "patientid".
            entry.Mask |= 1 << version; entry.Newest = name;
        }

        public void Seal(int order)
        {
            Order = order;
            // The list of versions travels with every hit rendered from this entry.
            changed = Hl7Reference.VersionsFromMask(presentMask);
        }

        // Best rank over the head and the names, -1 when nothing matched.
        public (int Rank, int NameIndex) Match(string exact, string newest, string[] tokens)
        {
            // An exact id or alternate-id match ranks 0 and skips the name checks.
            if (lowerId == exact || lowerAlt == exact) return (0, -1);
            // For fields, a prefix match on the id needs at least three query characters, so "PI"
            // alone does not rank every field of segments starting with PI. The alternate id is
            // exempt.
            if (Group != Hl7LookupGroup.Fields || exact.Length >= 3)
            {
                if (lowerId.StartsWith(exact, StringComparison.Ordinal)) return (1, -1);
            }
            if (lowerAlt is not null && lowerAlt.StartsWith(exact, StringComparison.Ordinal))
                return (1, -1);

            int best = -1;
            int bestIndex = int.MaxValue;
            for (int i = 0; i < names.Count; i++)
            {
                int value = names[i].Match(newest, tokens);
                // Strict less-than keeps the earliest name among those with the best rank.
                if (value >= 0 && value < bestIndex) { bestIndex = value; best = i; }
            }
            return best >= 0 ? (bestIndex, best) : (-1, -1);
        }

        // Display for the selected version or the nearest one that has the
        // entry. When the name shown there is not the one that matched, the
        // matched name and its versions travel along.
        public Hl7LookupHit Render(int selectedBit, int rank, int nameIndex, string newest, string[] tokens)
        {
            // pick is the version whose name will be shown. matchedIn finds the first Name entry
            // whose mask includes that version.
            int pick = FindNearestVersion(presentMask, selectedBit);
            string? fallback = null;
            IReadOnlyList<string>? fallbackVersions = null;

            if (nameIndex >= 0)
            {
                int matchedIn = -1;
                for (int i = 0; i < names.Count && matchedIn < 0; i++)
                    if ((names[i].Mask & (1 << pick)) != 0) matchedIn = i;
                if (matchedIn != nameIndex)
                {
                    // When the shown name differs from the one that matched, the matched name is
                    // attached only if the shown name does not match at the same rank. For
                    // example, a query matching an old name that was later renamed shows the
                    // current name plus the old name and its versions.
                    if (matchedIn < 0 || names[matchedIn].Match(newest, tokens) != rank)
                    {
                        fallback = names[nameIndex].Newest;
                        fallbackVersions = Hl7Reference.VersionsFromMask(names[nameIndex].Mask);
                    }
                }
            }

            return new Hl7LookupHit(Group, Target, Id,
                perVersion[pick],
                changed,
                Hl7Reference.Versions[pick],
                pick == selectedBit,
                fallback, fallbackVersions);
        }
    }

    private sealed class SearchIndex
    {
        public readonly IReadOnlyList<IndexEntry> SortedEntries;

        public SearchIndex()
        {
            // Keys combine a kind prefix with the id, so the same code in two kinds stays separate
            // while one item seen in many versions merges into one entry.
            var entries = new Dictionary<string, IndexEntry>(StringComparer.Ordinal);

            IndexEntry Get(string key, Func<IndexEntry> create)
            {
                if (!entries.TryGetValue(key, out var entry))
                    entries[key] = entry = create();
                return entry;
            }

            for (int v = 0; v < Hl7Reference.Versions.Count; v++)
            {
                if (!Hl7Reference.TryGet(Hl7Reference.Versions[v], out var version) || version is null) continue;
                var usage = version.Usage;

                // Each kind takes its priority from that version's usage counts.
                foreach (var segment in version.Segments.Values)
                    Get($"!seg:{segment.Code}",
                        () => new IndexEntry(Hl7LookupGroup.Segments, Hl7LookupTarget.Segment(segment.Code), segment.Code, null, 0, segment.Code, 0))
                        .Add(v, segment.Name, usage.SegmentUse(segment.Code));

                foreach (var type in version.DataTypes.Values)
                    Get($"!typ:{type.Key}",
                        () => new IndexEntry(Hl7LookupGroup.DataTypes, Hl7LookupTarget.DataType(type.Key),
                            type.Key, type.Key != type.Code ? type.Code : null, 0, type.Key, 0))
                        .Add(v, type.Name, usage.TypeUse(type.Key));

                foreach (var table in version.Tables.Values)
                    Get($"!tab:{table.Number}",
                        () => new IndexEntry(Hl7LookupGroup.Tables, Hl7LookupTarget.Table(table.Number), table.Number, null, 0, table.Number, 0))
                        .Add(v, table.Name, usage.TableUse(table.Number));

                // Fields ride their parent's usage count.
                foreach (var segment in version.Segments.Values)
                {
                    int p = usage.SegmentUse(segment.Code);
                    foreach (var field in segment.Fields)
                        Get($"!fld:{field.Path}",
                            () => new IndexEntry(Hl7LookupGroup.Fields,
                                Hl7LookupTarget.Field(field.Segment, field.Index), field.Path, null, 0, field.Segment, field.Index))
                            .Add(v, field.Name, p);
                }

                foreach (string type in version.Events.Select(e => e.MessageType).Distinct(StringComparer.Ordinal))
                {
                    // A message type with no entry in the names map gets an empty name, so it is
                    // found only by its id.
                    version.MessageTypeNames.TryGetValue(type, out var typeName);
                    // Message types get fixed priority 1 and events get 0, so on equal rank a
                    // message type outranks its events.
                    Get($"!msg:{type}", () => new IndexEntry(Hl7LookupGroup.Events, Hl7LookupTarget.MessageType(type), type, null, 0, type, 0))
                        .Add(v, typeName ?? "", 1);
                }

                // Events carry their trigger code as the alternate id and
                // sort after the message types.
                foreach (var ev in version.Events)
                    Get($"!evt:{ev.Key}", () => new IndexEntry(Hl7LookupGroup.Events,
                            Hl7LookupTarget.Event(ev.MessageType, ev.EventCode), ev.Key,
                            ev.EventCode.Length > 0 ? ev.EventCode : null, 1, ev.Key, 0))
                        .Add(v, ev.Name ?? "", 0);
            }

            // Entries are sorted by group, then sort rank, then ordinal text, then number. For
            // example, field PID.2 precedes PID.10 because the field index is compared
            // numerically.
            var ordered = entries.Values
                .OrderBy(e => e.Group).ThenBy(e => e.SortRank).ThenBy(e => e.SortText, StringComparer.Ordinal).ThenBy(e => e.SortNumber)
                .ToList();
            // Seal stores each entry's position as its Order, which Search uses as the final
            // tiebreak.
            for (int i = 0; i < ordered.Count; i++) ordered[i].Seal(i);
            SortedEntries = ordered;
        }
    }

    /// <summary>
    /// The index is built once on first access of Value, either by WarmAsync or by the first
    /// search.
    /// </summary>
    private static readonly Lazy<SearchIndex> corpusIndex = new(static () => new SearchIndex());

    private static bool IsSegment(string value) => Hl7Reference.VersionsWithSegment(value.ToUpperInvariant()) is { Count: > 0 };

    /// <summary>
    /// An empty capture, such as an absent optional component, becomes 0. NumberStyles.None accepts
    /// plain digits only; text that does not parse to an int becomes -1.
    /// </summary>
    private static int IntOf(string s) => s.Length == 0 ? 0
        : int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : -1;

    internal static string[] SplitWords(string lowerText)
    {
        var tokens = new List<string>();
        int start = -1;
        // The loop runs one position past the end so that a word reaching the last character is
        // flushed. For example, "patient id (pid)" gives patient, id and pid.
        for (int i = 0; i <= lowerText.Length; i++)
        {
            bool keep = i < lowerText.Length && char.IsLetterOrDigit(lowerText[i]);
            if (keep && start < 0) start = i;
            else if (!keep && start >= 0) { tokens.Add(lowerText.Substring(start, i - start)); start = -1; }
        }
        return tokens.ToArray();
    }

    // Name key: letters and digits only, lower-cased, so spellings that
    // differ only in case or punctuation share one entry.
    private static string Key(string s) => new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
