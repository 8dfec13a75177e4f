namespace WelviRo;

/// <summary>
/// Names of the segments the field editor treats specially.
/// </summary>
public static class Hl7SegmentCatalog
{
    public const string MSH = "MSH";
}
