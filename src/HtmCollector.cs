namespace WelviRo;

/// <summary>
/// Archives of collected HL7 pages; the importer reports them separately by their extension.
/// </summary>
public static class HtmCollector
{
    public const string Extension = ".htm";
}
