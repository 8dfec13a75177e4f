/*
 * Copies a reference data type's key, code, kind and components when constructed; later reads use
 * these copies, not the source definition.
 */
using App.Diagnostics;

namespace ApiPayloads;

internal sealed class SchemaDataType(WelviRo.RefDataType t)
{
    private readonly string key = t.Key;
    private readonly string code = t.Code;
    private readonly char kind = t.Kind;
    private readonly SchemaComponent[] components = t.Components.Select(component => new SchemaComponent(component.Index, component.TypeCode, component.TypeKey)).ToArray();

    internal string Key => key;
    internal string Code => code;
    internal char Kind => kind;
    internal SchemaComponent[] Components => components;

    /// <summary>
    /// The component count to browse: 1 for a primitive, otherwise the number of
    /// defined components.
    /// </summary>
    internal int ComponentCount => Kind switch
    {
        'P' => 1,
        _ => Components.Length
    };
}
