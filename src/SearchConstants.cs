namespace WelviRo;

/// <summary>
/// Words and names the search code compares against: the logical operators of a free-text query (upper
/// case), the MSH segment name and the extension of gzip files.
/// </summary>
public static class SearchConstants
{
    public const string And = "AND";
    public const string Or = "OR";
    public const string Not = "NOT";
    public const string AndNot = "ANDNOT";
    public const string SegmentMsh = "MSH";
    public const string GzipExtension = ".gz";
}
