/*
 * Holds one HL7 version's reference data as read-only dictionaries and answers lookups and path
 * resolution against them. The constructor adds two indexes, data types grouped by code and events
 * by key. It defers the usage analysis until Usage is first read. ResolveElement walks an
 * Hl7ElementPath from a segment field or a root data type down through at most two component
 * levels. It uses GetField, FindByKey and GetComponentAt and returns null as soon as a step is
 * missing.
 */
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// One HL7 version's reference data: segments with their fields, data types, message
/// structures, events, code tables and message type names.
/// </summary>
public sealed class Hl7RefVersion
{
    private readonly IReadOnlyDictionary<string, IReadOnlyList<RefDataType>> _dataTypesByCode;
    private readonly IReadOnlyDictionary<string, RefEvent> _events;
    private readonly Lazy<Hl7RefUsage> _usage;

    internal Hl7RefVersion(string version, IReadOnlyDictionary<string, RefSegment> segments, IReadOnlyDictionary<string, RefDataType> dataTypes, IReadOnlyDictionary<string, RefStructure> structures, IReadOnlyList<RefEvent> events, IReadOnlyDictionary<string, RefTable> tables, IReadOnlyDictionary<string, string> messageTypeNames)
    {
        Version = version;
        Segments = segments;
        DataTypes = dataTypes;
        Structures = structures;
        Events = events;
        Tables = tables;
        MessageTypeNames = messageTypeNames;
        // Per code: the type whose key equals its code first, then the rest by key.
        _dataTypesByCode = dataTypes.Values
            .GroupBy(d => d.Code, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<RefDataType>)g.OrderBy(d => d.Key == d.Code ? 0 : 1).ThenBy(d => d.Key, StringComparer.Ordinal).ToList(),
                StringComparer.Ordinal);
        // When events share a key, GroupBy keeps source order, so First picks the earliest in the
        // events list.
        _events = events.GroupBy(e => e.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Receives this instance and is built once, on first read of Usage, which keeps
        // construction cheap.
        _usage = new(() => new Hl7RefUsage(this), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Hl7RefUsage Usage => _usage.Value;

    public string Version { get; }

    public IReadOnlyDictionary<string, RefSegment> Segments { get; }

    public IReadOnlyDictionary<string, RefDataType> DataTypes { get; }

    public IReadOnlyDictionary<string, RefStructure> Structures { get; }

    public IReadOnlyList<RefEvent> Events { get; }

    public IReadOnlyDictionary<string, RefTable> Tables { get; }

    public IReadOnlyDictionary<string, string> MessageTypeNames { get; }

    public RefField? GetField(string segment, int index)
    {
        // The field index is 1-based: 1 maps to Fields[0], and 0 or anything past the last field
        // gives null.
        if (!Segments.TryGetValue(segment, out RefSegment? seg) || index < 1 || index > seg.Fields.Count)
            return null;
        return seg.Fields[index - 1];
    }

    public IReadOnlyList<RefDataType> DataTypesWithCode(string code) =>
        _dataTypesByCode.TryGetValue(code, out IReadOnlyList<RefDataType>? types) ? types : Array.Empty<RefDataType>();

    /// <summary>
    /// An exact key wins. Otherwise the type with that code whose key sorts first ordinally is
    /// taken: keys X2 and X1 under code X give the X1 type.
    /// </summary>
    public RefDataType? FindDataType(string codeOrKey) =>
        DataTypes.TryGetValue(codeOrKey, out RefDataType? type) ? type : DataTypesWithCode(codeOrKey).FirstOrDefault();

    public RefTable? GetTable(string number) =>
        Tables.TryGetValue(ReferenceLoader.NormalizeNumber(number), out RefTable? table) ? table : null;

    public RefEvent? GetEvent(string messageType, string eventCode)
    {
        // An empty event code makes the key the message type alone; otherwise type and event are
        // joined with the aco() separator and matched against RefEvent.Key.
        string key = eventCode.Length == 0 ? messageType : messageType + Resources2.UiStrings.aco() + eventCode;
        return _events.TryGetValue(key, out RefEvent? ev) ? ev : null;
    }

    public RefStructure? FindStructure(string id)
    {
        if (Structures.TryGetValue(id, out RefStructure? structure))
            return structure;
        // Falls back to a linear case-insensitive scan of Id values, taking the first match in
        // dictionary enumeration order.
        return Structures.Values.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public RefElement? ResolveElement(Hl7ElementPath path)
    {
        if (path.IsSegment)
        {
            RefField? field = GetField(path.Root, path.Field);
            if (field == null)
                return null;
            RefDataType? fieldType = FindByKey(field.TypeKey);
            if (path.Component == 0)
                return new RefElement(path, field.Name, field.TypeCode, field.TypeKey, field.Table, field.TableSource, field, null, null, fieldType, field.OtherTables);

            RefComponent? component = GetComponentAt(fieldType, path.Component);
            if (component == null)
                return null;
            RefDataType? componentType = FindByKey(component.TypeKey);
            if (path.SubComponent == 0)
            {
                // A table pinned on the field for this component overrides the component's own.
                bool pinned = field.ComponentTables.TryGetValue(path.Component, out string? pinnedTable);
                // A pinned table is reported with source 'T', and the component's OtherTables are
                // dropped.
                return new RefElement(path, component.Name, component.TypeCode, component.TypeKey,
                    pinned ? pinnedTable : component.Table, pinned ? 'T' : component.TableSource,
                    field, component, fieldType, componentType, pinned ? null : component.OtherTables);
            }

            RefComponent? subComponent = GetComponentAt(componentType, path.SubComponent);
            if (subComponent == null)
                return null;
            return new RefElement(path, subComponent.Name, subComponent.TypeCode, subComponent.TypeKey, subComponent.Table, subComponent.TableSource, field, subComponent, componentType, FindByKey(subComponent.TypeKey), subComponent.OtherTables);
        }

        // A data-type root has no component 0: GetComponentAt returns null for it, so such a path
        // must name a component.
        RefDataType? rootType = FindDataType(path.Root);
        RefComponent? rootComponent = GetComponentAt(rootType, path.Component);
        if (rootComponent == null)
            return null;
        RefDataType? rootComponentType = FindByKey(rootComponent.TypeKey);
        if (path.SubComponent == 0)
            return new RefElement(path, rootComponent.Name, rootComponent.TypeCode, rootComponent.TypeKey, rootComponent.Table, rootComponent.TableSource, null, rootComponent, rootType, rootComponentType, rootComponent.OtherTables);

        RefComponent? rootSubComponent = GetComponentAt(rootComponentType, path.SubComponent);
        if (rootSubComponent == null)
            return null;
        return new RefElement(path, rootSubComponent.Name, rootSubComponent.TypeCode, rootSubComponent.TypeKey, rootSubComponent.Table, rootSubComponent.TableSource, null, rootSubComponent, rootComponentType, FindByKey(rootSubComponent.TypeKey), rootSubComponent.OtherTables);
    }

    private RefDataType? FindByKey(string key)
    {
        // Takes keys only, with no fallback by code, and an empty key returns null without a
        // lookup.
        if (key.Length <= 0 || !DataTypes.TryGetValue(key, out RefDataType? type))
            return null;
        return type;
    }

    /// <summary>
    /// Takes a null type and a 1-based index so ResolveElement can chain lookups and test only the
    /// result.
    /// </summary>
    internal static RefComponent? GetComponentAt(RefDataType? type, int index)
    {
        if (type == null || index < 1 || index > type.Components.Count)
            return null;
        return type.Components[index - 1];
    }
}
