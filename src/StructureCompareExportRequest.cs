/*
 * Carries a comparison report, the export settings of both sides and a timestamp; DifferencesOnly
 * is true unless set.
 */
using System;

namespace WelviRo;

public sealed class StructureCompareExportRequest
{
    public required StructureCompareReport Report { get; init; }

    public required StructureExportSide Source { get; init; }

    public required StructureExportSide CompareTo { get; init; }

    public bool DifferencesOnly { get; init; } = true;

    public DateTime ComparedAt { get; init; }
}
