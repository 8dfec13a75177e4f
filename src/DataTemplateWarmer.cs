/*
 * Prepares, once per process and off the UI thread, the property getters that the document's data
 * templates bind to (tree nodes, table rows, message rows), so the first message shown does not
 * pay for compiling them.
 */
using System.Runtime.CompilerServices;

namespace WelviRo;

internal static class DataTemplateWarmer
{
    private static int _warmed;

    public static void EnsureWarmed()
    {
        if (Interlocked.Exchange(ref _warmed, 1) == 1) return;
        foreach (var type in new[] { typeof(ParsedNode), typeof(Hl7TableRow), typeof(MessageRow) })
        {
            foreach (var property in type.GetProperties())
            {
                if (property.GetMethod is { } getter && !getter.ContainsGenericParameters)
                    RuntimeHelpers.PrepareMethod(getter.MethodHandle);
            }
        }
    }
}
