namespace WelviRo;

/// <summary>
/// The kind of document embedded in an encapsulated-data field (ED/RP), if any.
/// </summary>
public enum EmbeddedContentType
{
    None = 0,
    Pdf = 1,
    Rtf = 2
}
