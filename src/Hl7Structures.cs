/*
 * Builds lookup indexes of where each segment, data type and code table is used across a reference
 * version, and keeps one capped sample value per message position. The Hl7RefUsage constructor
 * walks the version once, in sorted key order, and fills five buckets keyed by segment, structure,
 * type or table id. After that the public methods only read those buckets and return a shared
 * empty list on a miss, so callers never get null. ExampleValues stores only the first value seen
 * for each position; a later value for the same position is ignored, never merged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelviRo;

/// <summary>One coded value of a reference table.</summary>
public sealed record RefTableValue(
    string Code,
    string Display,
    string Definition,
    string Status,
    string DeprecatedIn,
    string Comment);

/// <summary>A reference version's usage graph: which structures, events, fields, components and
/// table bindings use a given segment, type or table.</summary>
public sealed class Hl7RefUsage
{
    /// <summary>
    /// One shared instance returned for every missing segment, so misses allocate nothing.
    /// </summary>
    private static readonly IReadOnlyList<string> emptyStrings = Array.Empty<string>();

    /// <summary>
    /// Each structure id appears at most once per segment, and in ordinal order because structures
    /// are visited sorted by Id.
    /// </summary>
    private readonly Dictionary<string, List<string>> structuresBySegment =
        new Dictionary<string, List<string>>(StringComparer.Ordinal);

    /// <summary>
    /// Buckets keep the order of v.Events and are not deduplicated.
    /// </summary>
    private readonly Dictionary<string, List<RefEvent>> eventsByStructure =
        new Dictionary<string, List<RefEvent>>(StringComparer.Ordinal);

    private readonly Dictionary<string, List<RefField>> fieldsByType =
        new Dictionary<string, List<RefField>>(StringComparer.Ordinal);

    private readonly Dictionary<string, List<RefComponent>> componentsByType =
        new Dictionary<string, List<RefComponent>>(StringComparer.Ordinal);

    /// <summary>
    /// Keys are table ids exactly as AllTables or ComponentTables give them, while TableUses
    /// normalises its argument, so a lookup hits only when the stored id already has the normalised
    /// form.
    /// </summary>
    private readonly Dictionary<string, List<RefTableUse>> tableUses =
        new Dictionary<string, List<RefTableUse>>(StringComparer.Ordinal);

    /// <summary>Builds the graph from a version's loaded structures, events, segments and types.</summary>
    internal Hl7RefUsage(Hl7RefVersion v)
    {
        // Sorting makes bucket contents and order the same on every run, whatever the dictionary's
        // enumeration order is.
        foreach (RefStructure s in v.Structures.Values.OrderBy(c => c.Id, StringComparer.Ordinal))
        {
            // Distinct means a segment that occurs twice in one structure still adds that
            // structure once, so SegmentUse counts structures, not occurrences.
            foreach (string seg in Segments(s.Items).Distinct(StringComparer.Ordinal))
                Add(structuresBySegment, seg, s.Id);
        }

        foreach (RefEvent e in v.Events)
            Add(eventsByStructure, e.StructureId, e);
        foreach (RefSegment seg in v.Segments.Values.OrderBy(s => s.Code, StringComparer.Ordinal))
        {
            foreach (RefField f in seg.Fields)
            {
                // A field with an empty TypeKey is left out of the type index but still records
                // its table bindings below.
                if (f.TypeKey.Length > 0)
                    Add(fieldsByType, f.TypeKey, f);
                // A field-level binding has a null Component and ComponentIndex 0.
                foreach (string tid in f.AllTables)
                    Add(tableUses, tid, new RefTableUse(f.Path, f, null, 0));
                // For example, a field whose Path is P with ComponentTables {4 → t} adds a use
                // under key t with path "P.4" and ComponentIndex 4, in ascending component order.
                foreach (KeyValuePair<int, string> kv in f.ComponentTables.OrderBy(k => k.Key))
                    Add(tableUses, kv.Value, new RefTableUse(f.Path + "." + kv.Key, f, null, kv.Key));
            }
        }

        foreach (RefDataType dt in v.DataTypes.Values.OrderBy(d => d.Key, StringComparer.Ordinal))
        {
            foreach (RefComponent c in dt.Components)
            {
                if (c.TypeKey.Length > 0)
                    Add(componentsByType, c.TypeKey, c);
                foreach (string tid in c.AllTables)
                    Add(tableUses, tid, new RefTableUse(c.ParentKey + "." + c.Index, null, c, c.Index));
            }
        }
    }

    /// <summary>Yields the segment names of a structure's tree, groups expanded and placeholders skipped.</summary>
    private static IEnumerable<string> Segments(IEnumerable<RefStructureItem> items)
    {
        foreach (RefStructureItem i in items)
        {
            // Groups are expanded depth-first, so nested segments come out in tree order; any item
            // with a non-null PlaceholderFor yields nothing.
            if (i.IsGroup)
            {
                foreach (string s in Segments(i.Children))
                    yield return s;
            }
            else if (i.PlaceholderFor == null)
            {
                yield return i.Name;
            }
        }
    }

    /// <summary>Appends <paramref name="item"/> to <paramref name="into"/>'s bucket for <paramref name="key"/>,
    /// creating the bucket on first use.</summary>
    private static void Add<T>(Dictionary<string, List<T>> into, string key, T item)
    {
        // A single TryGetValue covers both lookup and creation, so the key is hashed twice only on
        // first use.
        if (!into.TryGetValue(key, out List<T> l))
            into[key] = l = new List<T>();
        l.Add(item);
    }

    /// <returns>Keys of structures that use <paramref name="segment"/>.</returns>
    public IReadOnlyList<string> StructuresWithSegment(string segment)
        => structuresBySegment.TryGetValue(segment, out List<string> l) ? l : emptyStrings;

    /// <returns>Events recorded as triggering the message structure <paramref name="structureId"/>.</returns>
    public IReadOnlyList<RefEvent> EventsUsingStructure(string structureId)
        => eventsByStructure.TryGetValue(structureId, out List<RefEvent> l) ? l : Array.Empty<RefEvent>();

    /// <returns>The segment fields whose own type is <paramref name="typeKey"/>.</returns>
    public IReadOnlyList<RefField> FieldsOfType(string typeKey)
        => fieldsByType.TryGetValue(typeKey, out List<RefField> l) ? l : Array.Empty<RefField>();

    /// <returns>The datatype components whose own type is <paramref name="typeKey"/>.</returns>
    public IReadOnlyList<RefComponent> ComponentsOfType(string typeKey)
        => componentsByType.TryGetValue(typeKey, out List<RefComponent> l) ? l : Array.Empty<RefComponent>();

    /// <returns>Every place table <paramref name="table"/> is bound; the table id is normalised before lookup.</returns>
    public IReadOnlyList<RefTableUse> TableUses(string table)
        => tableUses.TryGetValue(ApiPayloads.ReferenceLoader.NormalizeNumber(table), out List<RefTableUse> l) ? l : Array.Empty<RefTableUse>();

    /// <returns>Structures using <paramref name="segment"/>.</returns>
    public int SegmentUse(string segment) => StructuresWithSegment(segment).Count;

    /// <returns>Fields and components of type <paramref name="typeKey"/>.</returns>
    public int TypeUse(string typeKey) => FieldsOfType(typeKey).Count + ComponentsOfType(typeKey).Count;

    /// <returns>Uses of table <paramref name="table"/>.</returns>
    public int TableUse(string table) => TableUses(table).Count;
}

/// <summary>One place a table is bound: a field or a datatype component, and for a
/// component, which one.</summary>
public sealed record RefTableUse(string Path, RefField Field, RefComponent Component, int ComponentIndex);

/// <summary>
/// The first example value seen for each position, cut to at most 40 characters.
/// </summary>
public sealed class ExampleValues
{
    /// <summary>
    /// The limit counts characters of the trimmed value, not bytes.
    /// </summary>
    internal const int MaxValueLength = 40;

    internal int Count => values.Count;
    private readonly Dictionary<PositionPath, string> values = new Dictionary<PositionPath, string>();

    internal void StoreValue(in PositionPath path, ReadOnlySpan<char> value)
    {
        // This check runs before trimming, so a repeated position costs no allocation.
        if (values.ContainsKey(path))
            return; // first occurrence wins
        value = value.Trim();
        // For example, a 50-character trimmed value is stored as its first 40 characters plus
        // "…[", ProgressEstimator.FormatBytes(50) and "]"; a value of 40 or fewer characters is
        // stored whole.
        values[path] = value.Length <= MaxValueLength
            ? new string(value)
            : new string(value.Slice(0, MaxValueLength)) + "…[" + ProgressEstimator.FormatBytes(value.Length) + "]";
    }

    /// <summary>
    /// Returns null for a position that was never stored.
    /// </summary>
    public string Get(in PositionPath path) => values.TryGetValue(path, out string v) ? v : null;
}
