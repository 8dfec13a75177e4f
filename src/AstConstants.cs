namespace WelviRo;

/// <summary>
/// Markers of the search query syntax. A term starting with FieldMatchPrefix (e.g. FIELD:PID.5=SMITH) is
/// a field match, not free text.
/// </summary>
public static class AstConstants
{
    public const string FieldMatchPrefix = "FIELD:";
}
