/*
 * Turns a list of field values into one display string by taking the first case that matches, in
 * fixed order: empty, one value, a few short values joined, shapes read from the first value,
 * digit-only lists, and then either a count or a shortened list.
 */
using System.Collections.Generic;
using System.Linq;
using UiStrings = Resources2.UiStrings;

namespace App.Diagnostics;

/// <summary>
/// Builds a short, human-readable description of a list of field values.
/// </summary>
internal static class ListSummary
{
    public static string DescribeValues(IReadOnlyList<string> values, string componentSeparators)
    {
        if (values == null || values.Count <= 0)
        {
            return UiStrings.al();
        }

        if (values.Count == 1)
        {
            return values[0];
        }

        if (values.Count <= 4 && values.All(v => v.Length <= 10))
        {
            return string.Join(UiStrings.aK(), values);
        }

        string first = values[0];
        // Only the first character of componentSeparators is used, falling back to '^' when none
        // is given; only the first value is tested for it.
        char separator = string.IsNullOrEmpty(componentSeparators) ? '^' : componentSeparators[0];

        if (first.Contains(separator))
        {
            return $"{UiStrings.aKz()}{first.Split(separator).Length}{UiStrings.akA()}{values.Count}{UiStrings.aka()}";
        }

        if (first.Contains('+'))
        {
            string pattern = string.Join(UiStrings.fX(), first.Split('+').Select(_ => UiStrings.BFP()));
            return $"{pattern}{UiStrings.aJ()}{values.Count}{UiStrings.aka()}";
        }

        // Must stay before the general digit check, which would otherwise also catch these
        // 8-to-14-digit values.
        if (values.All(v => v.Length >= 8 && v.Length <= 14 && v.All(char.IsDigit)))
        {
            return $"{UiStrings.akB()}{values.Count}{UiStrings.aka()}";
        }

        if (values.All(v => v.All(char.IsDigit)))
        {
            return $"{UiStrings.akb()}{values.Count}{UiStrings.aka()}";
        }

        if (values.Count > 5)
        {
            return $"{values.Count}{UiStrings.akC()}";
        }

        // Reached with 2 to 5 values; with 5, the first three are joined and the tail reports the
        // 2 not shown.
        string head = string.Join(UiStrings.aK(), values.Take(3));
        string tail = values.Count <= 3
            ? UiStrings.al()
            : $"{UiStrings.aju()}{values.Count - 3}{UiStrings.ai()}";
        return head + tail;
    }
}
