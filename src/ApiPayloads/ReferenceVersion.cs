/*
 * Wraps one reference version and answers the catalog viewer's lookups for segments, data types
 * and value formats. Each lookup goes through a concurrent dictionary whose factory builds the
 * entry from the underlying reference on the first request, so later calls get the stored object.
 * A segment is built from its fields, and each field fetches its data type through GetDataType, so
 * the segment and data-type caches fill together. A lookup by name resolves to a key and then uses
 * the key cache, so both paths return the same SchemaDataType instance.
 */
using System.Collections.Concurrent;

using App.Diagnostics;
using WelviRo;

using static Resources2.UiStrings;

namespace ApiPayloads;

/// <summary>
/// A view over one loaded HL7 reference (one version), indexed as a catalog viewer
/// needs it: code → field layout and key → data-type definition. Keys are compared
/// ordinally, and each entry is built on first lookup and then cached.
///
/// Field and component nodes are value-equal <see langword="record"/>s
/// (<see cref="SchemaField"/>, <see cref="SchemaComponent"/>).
/// </summary>
internal sealed class ReferenceVersion
{
    private readonly Hl7RefVersion refVersion;
    private readonly string versionName;

    /// <summary>
    /// Misses are cached too. A factory that returns null stores null, so an unknown code is
    /// searched for in the reference only once.
    /// </summary>
    private readonly ConcurrentDictionary<string, SchemaSegment> segments = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SchemaDataType> dataTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a name to the instance held in dataTypes rather than to a separate copy.
    /// </summary>
    private readonly ConcurrentDictionary<string, SchemaDataType> dataTypesByName = new(StringComparer.Ordinal);

    /// <summary>Indexes <paramref name="view"/> under the (possibly empty) version.</summary>
    internal ReferenceVersion(string version, Hl7RefVersion view)
    {
        versionName = version;
        refVersion = view;
    }

    internal string Version => versionName;

    /// <summary>
    /// The field layout of segment <paramref name="code"/> in this version, or
    /// <see langword="null"/> when the reference has no such segment.
    /// </summary>
    internal SchemaSegment GetSegment(string code)
    {
        // GetOrAdd throws ArgumentNullException for a null code. If several threads make the first
        // call at once, the factory may run more than once, but only one result is stored and
        // returned.
        return segments.GetOrAdd(code, new Func<string, SchemaSegment>(this.BuildSegment));
    }

    /// <summary>
    /// The data type stored under pseudo-key <paramref name="key"/>;
    /// <see langword="null"/> for an unknown or empty key.
    /// </summary>
    internal SchemaDataType GetDataType(string key)
    {
        if (!String.IsNullOrEmpty(key))
        {
            // The empty check comes first because the dictionary cannot take a null key; an empty
            // key is never cached.
            return dataTypes.GetOrAdd(key, new Func<string, SchemaDataType>(this.CreateDataType));
        }
        return null;
    }

    /// <summary>
    /// The data type the reference finds under <paramref name="name"/>;
    /// <see langword="null"/> when unknown or empty.
    /// </summary>
    internal SchemaDataType GetDataTypeByName(string name)
    {
        if (!String.IsNullOrEmpty(name))
        {
            // FindDataTypeByName ends in GetDataType, so a name and its key yield one shared
            // object.
            return dataTypesByName.GetOrAdd(name, new Func<string, SchemaDataType>(this.FindDataTypeByName));
        }
        return null;
    }

    private SchemaSegment BuildSegment(string code)
    {
        WelviRo.RefSegment segment;
        // An unknown code returns null, and GetSegment then caches that null.
        if (!refVersion.Segments.TryGetValue(code, out segment))
        {
            return null;
        }

        SchemaField[] fields = new SchemaField[segment.Fields.Count];

        for (int index = 0; index < fields.Length; ++index)
        {
            WelviRo.RefField field = segment.Fields[index];

            // Resolving the field's type here also fills the dataTypes cache. A null or empty key
            // gives a null type.
            SchemaDataType dataType = GetDataType(field.TypeKey);

            // The format is worked out once, when the segment is built, from the field's code and
            // resolved type. SchemaField.Format therefore matches what GetFormatKind would return
            // later.
            fields[index] = new SchemaField(field.Index, field.TypeCode, field.TypeKey, field.Length, field.Required, field.MaxRepetitions, dataType,
                GetFormatKind(field.TypeCode, dataType));
        }

        return new SchemaSegment(code, fields);
    }

    /// <summary>
    /// The value format a data type code implies (or <see cref="FormatKind.None"/>),
    /// telling the classifier whether the type is a primitive; shared with
    /// <see cref="GetComponentFormat" /> so fields and components agree.
    /// </summary>
    internal static WelviRo.FormatKind GetFormatKind(string typeCode, SchemaDataType dataType)
    {
        // The Kn() code is excluded before classification, so such fields report no format;
        // SchemaField.IsTs tests for the same code.
        if (typeCode == Kn())
        {
            return FormatKind.None;
        }
        // A null data type counts as non-primitive, because the null-conditional comparison is
        // then false.
        return ValueClassifier.ParseFormatKind(typeCode, dataType?.Kind == 'P');
    }

    /// <summary>
    /// The value format that component <paramref name="position"/> (1-based) of data type
    /// <paramref name="dataType"/> implies (or <see cref="FormatKind.None"/>), whatever the
    /// consuming field is. Uses <see cref="ValueClassifier.ParseFormatKind"/> so fields and
    /// components infer identically.
    /// </summary>
    internal FormatKind GetComponentFormat(SchemaDataType dataType, int position)
    {
        // Example: a position of 0, or a null type, gives None without reading the components.
        if (dataType == null || position < 1)
        {
            return FormatKind.None;
        }

        // This check comes before the length test, so position 1 of a Kn() type yields DateTime
        // even when the type defines no components.
        if (dataType.Code == Kn() && position == 1)
        {
            return FormatKind.DateTime;
        }

        if (position > dataType.Components.Length)
        {
            return FormatKind.None;
        }

        // Positions are 1-based. With three components, position 3 reads index 2, and position 4
        // has already returned None above.
        SchemaComponent component = dataType.Components[position - 1];

        // Follows the same rule as GetFormatKind, but the primitive flag comes from the
        // component's own data type, looked up by its key.
        return component.TypeCode == Kn() ? FormatKind.None : ValueClassifier.ParseFormatKind(component.TypeCode, GetDataType(component.TypeKey)?.Kind == 'P');
    }

    /// <summary>The data type of component <paramref name="position" /> (1-based) of <paramref name="dataType" />.</summary>
    internal SchemaDataType GetComponentDataType(SchemaDataType dataType, int position)
    {
        if (dataType != null && position >= 1 && position <= dataType.Components.Length)
        {
            // Uses the same bounds as GetComponentFormat: positions below 1 or past the last
            // component return null.
            return GetDataType(dataType.Components[position - 1].TypeKey);
        }
        return null;
    }

    /// <summary>The definition under pseudo-key <paramref name="key"/>, or <see langword="null"/>.</summary>
    private SchemaDataType CreateDataType(string key)
    {
        WelviRo.RefDataType definition;
        if (!refVersion.DataTypes.TryGetValue(key, out definition))
        {
            return null;
        }
        return new SchemaDataType(definition);
    }

    /// <summary>The definition the reference finds under <paramref name="name" />, or <see langword="null" />.</summary>
    private SchemaDataType FindDataTypeByName(string name)
    {
        // FindDataType decides how a name matches; only the key of its result is used here.
        WelviRo.RefDataType definition = refVersion.FindDataType(name);
        if (definition == null)
        {
            return null;
        }
        // Going through the key cache returns the same instance GetDataType would, and caches it
        // there if it is new.
        return GetDataType(definition.Key);
    }
}
