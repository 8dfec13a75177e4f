/*
 * Captures one side of a structure comparison for export, built from a compare tab.
 */
using System;
using System.Collections.Generic;

namespace WelviRo;

/// <summary>
/// One side of a structure-comparison export: which messages it covers and how many were shown.
/// </summary>
public sealed class StructureExportSide
{
    public StructureSideChoice Choice { get; init; }

    public IReadOnlyList<MessageRef> Selected { get; init; } = Array.Empty<MessageRef>();

    public long ShownCount { get; init; }

    public ShownListKind ListKind { get; init; }

    /// <summary>
    /// The tab's selected messages are taken only when choice is the enum's default value; any
    /// other choice exports an empty selection, while ShownCount and ListKind always come from the
    /// tab.
    /// </summary>
    internal static StructureExportSide FromCompareTab(StructureCompareTab tab, StructureSideChoice choice)
    {
        return new StructureExportSide
        {
            Choice = choice,
            Selected = choice == default ? tab.Selected : Array.Empty<MessageRef>(),
            ShownCount = tab.ShownCount,
            ListKind = tab.ListKind
        };
    }
}
