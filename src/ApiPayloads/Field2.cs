/*
 * One field's definition, with its resolved data type and its precomputed value format.
 */
namespace ApiPayloads;

using static Resources2.UiStrings;

internal sealed record Field2(int Index, string TypeCode, string TypeKey, int Length, bool Required,
    int MaxRepetitions, DataType2 Type, WelviRo.FormatKind Format)
{
    internal bool IsTs => TypeCode == Kn();
}
