/*
 * Records an imported message file for one trigger event in a plan, with its stored bytes, message
 * count and UTC import time, and builds a display string for the count.
 */
using System.IO.Compression;
using System.Text.Json.Serialization;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// An imported HL7 source file associated with a specific trigger event in a plan.
/// </summary>
public sealed class SourceFile
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string PlanId { get; set; } = "";
    public string EventTypeId { get; set; }
    public string FileName { get; set; } = "";
    public byte[] FileDataCompressed { get; set; } = Array.Empty<byte>();
    public int MessageCount { get; set; }
    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

    // The names the planner database stores these under; the stored bytes travel as base64 text.
    public string Filename { get => FileName; set => FileName = value; }
    public string? Content
    {
        get => Convert.ToBase64String(FileDataCompressed);
        set => FileDataCompressed = string.IsNullOrEmpty(value) ? Array.Empty<byte>() : Convert.FromBase64String(value);
    }

    public string OriginalPath { get; set; } = "";
    public SourceFileType FileType { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// Built again on every read from MessageCount and left out of JSON, so only the number is
    /// saved; the wording comes from Pluralizer.
    /// </summary>
    [JsonIgnore]
    public string MessageCountText
    {
        get => Pluralizer.FormatWithCount(MessageCount, "message", null);
    }
}
