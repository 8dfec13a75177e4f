namespace WelviRo;

// Names the code reads from theme dictionaries, resources and file dialogs.

/// <summary>Theme resource keys of the message-text highlight brushes.</summary>
public static class ResourceKeys
{
    public const string HighlightFieldMatch = "HighlightFieldMatchBrush";
    public const string HighlightCurrentFieldMatch = "HighlightCurrentFieldMatchBrush";
    // The segment-name and delimiter colours are the ones Settings writes.
    public const string SyntaxSegmentName = "AccentBrush";
    public const string SyntaxHeaderSegmentName = "SyntaxHeaderSegmentNameBrush";
    public const string SyntaxFieldSeparator = "SyntaxDelimiterBrush";
}

/// <summary>App-wide user-interface constants.</summary>
public static class AppConstants
{
    /// <summary>The UI font and the theme keys of the brushes documents are drawn with.</summary>
    public static class UI
    {
        public const string FontUI = "Segoe UI";
        public const string ForegroundBrushKey = "Ink";
        public const string MutedTextBrushKey = "InkMuted";
        public const string BorderBrushKey = "Line";
        public const string AccentBrushKey = "AccentBrush";
        public const string CodeBackgroundBrushKey = "CodeBackgroundBrush";
        public const string CodeForegroundBrushKey = "CodeForegroundBrush";
    }
}

/// <summary>Where the help manual's embedded files are found.</summary>
public static class HelpViewerWindow
{
    /// <summary>The manifest-resource prefix of the manual, the same one the help topics load from.</summary>
    public static string ManualResourcePrefix => UiStrings.fC();
}

/// <summary>How the structure window writes a field path: segment, separator, field number.</summary>
public static class Hl7StructureColumnSettings
{
    public const string FieldPathSeparator = "-";
}

/// <summary>Names of the structure analysis.</summary>
public static class StructureDiscovery
{
    /// <summary>The message type of the combined row, which a definition leaves out.</summary>
    public const string MessageTypeTotals = MessageTypeStructure.SharedPatternName;
}

/// <summary>The file formats a structure comparison exports to.</summary>
public enum StructureExportFormat
{
    PlainText,
    Json
}

/// <summary>File-name extensions the app recognises.</summary>
public static class ExtensionHelpers
{
    public const string LogExtension = ".log";
}
