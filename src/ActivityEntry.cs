namespace WelviRo;

/// <summary>
/// One row of the activity timeline.
/// </summary>
public sealed class ActivityEntry
{
    public string Id { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Details { get; set; }
    public string? DocumentId { get; set; }
    public string? TabTitle { get; set; }
    public string? ReplayData { get; set; }
}

/// <summary>Timeline categories recorded by name.</summary>
public static class ActivityEventKind
{
    public const string Export = "Export";
}
