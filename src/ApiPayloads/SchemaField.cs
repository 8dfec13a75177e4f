/*
 * One field's definition, with its resolved data type and its precomputed value format.
 */
namespace ApiPayloads;

using static Resources2.UiStrings;

internal sealed record SchemaField(int Index, string TypeCode, string TypeKey, int Length, bool Required,
    int MaxRepetitions, SchemaDataType Type, WelviRo.FormatKind Format)
{
    internal bool IsTs => TypeCode == Kn();
}
