namespace WelviRo;

/// <summary>Icon-font glyphs (Segoe MDL2 Assets) the window shell shows on its buttons.</summary>
public static class ShellGlyphs
{
    public const string ChevronUp = "\uE70E";
    public const string ChevronDown = "\uE70D";
}
