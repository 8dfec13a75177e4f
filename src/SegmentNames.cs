namespace WelviRo;

/// <summary>
/// Segment names the code tests for.
/// </summary>
public static class SegmentNames
{
    public const string Msh = "MSH";
}
