/*
 * Holds a structure-report option: field-level detail is included unless a caller sets it to
 * false.
 */
namespace WelviRo;

public sealed class StructureReportOptions
{
    public bool IncludeFieldDetail { get; set; } = true;
}
