/*
 * Stores an imported specification file for a plan, holding its raw bytes, declared type,
 * extracted text and UTC import time, linked to the plan through PlanId.
 */
namespace WelviRo;

/// <summary>
/// A source document imported into a plan — the design specification from the other system.
/// </summary>
public sealed class SpecDocument
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string PlanId { get; set; } = "";
    public string FileName { get; set; } = "";
    public SpecDocumentType FileType { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so readers of a new instance get zero bytes
    /// instead of a null reference.
    /// </summary>
    public byte[] FileData { get; set; } = Array.Empty<byte>();
    public string ExtractedText { get; set; }
    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

    // The names the planner database stores these under.
    public string DocumentName { get => FileName; set => FileName = value; }
    public string RawMarkdown { get => ExtractedText; set => ExtractedText = value; }
    public DateTime UploadedAt { get => ImportedAt; set => ImportedAt = value; }

    public string? VendorName { get; set; }
    public string? VendorVersion { get; set; }
    public string? VendorConformanceProfile { get; set; }
    public string? VendorSection { get; set; }
    public string? VendorTableSection { get; set; }
    public List<string> ParseWarnings { get; set; } = new();
    public bool IsPrimarySpec { get; set; }

    /// <summary>Whether the document takes part in AI extraction (its text is ready).</summary>
    public bool IsProcessed { get; set; } = true;
}
