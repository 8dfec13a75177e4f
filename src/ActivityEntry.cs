namespace WelviRo;

/// <summary>
/// One row of the activity timeline.
/// </summary>
public sealed class ActivityEntry
{
    // A new entry has its own id and the time it was made; entries read back take the stored ones.
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Timestamp { get; set; } = DateTime.Now;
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
