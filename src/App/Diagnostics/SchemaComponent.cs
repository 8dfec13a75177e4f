/*
 * One component's position, type code and type key, compared by value.
 */
namespace App.Diagnostics;

internal sealed record SchemaComponent(int Index, string TypeCode, string TypeKey);
