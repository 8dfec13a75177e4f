/*
 * One component's position, type code and type key, compared by value.
 */
namespace App.Diagnostics;

internal sealed record Component2(int Index, string TypeCode, string TypeKey);
