/*
 * Holds one diagnostic report in the JSON shape the endpoint expects, with snake_case names fixed
 * by the attributes. The service serializes it both in the disk queue and in the POST body, so a
 * renamed property changes both formats. Null optional fields are left out of the output.
 */
namespace WelviRo;

using System.Text.Json.Serialization;

/// <summary>
/// A self-diagnostics report for app-diagnostics.php, for example the app's record of a
/// hung UI thread ("Freeze"). Optional fields stay null so a report is still
/// sent when a collector itself failed.
/// </summary>
public sealed class DiagnosticReport
{
    /// <summary>
    /// CreateReport always replaces this with a new GUID. A loaded entry whose ReportId is null or
    /// empty is dropped from the queue.
    /// </summary>
    [JsonPropertyName("report_id")]
    public string? ReportId { get; set; } = Resources2.UiStrings.al();

    [JsonPropertyName("incident_id")]
    public string? IncidentId { get; set; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = Resources2.UiStrings.al();

    [JsonPropertyName("ts")]
    public string Ts { get; set; } = Resources2.UiStrings.al();

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("build_id")]
    public string? BuildId { get; set; }

    [JsonPropertyName("build_label")]
    public string? BuildLabel { get; set; }

    /// <summary>
    /// CreateReport leaves this empty. The code that builds a report fills it in.
    /// </summary>
    [JsonPropertyName("frozen_ms")]
    public long? FrozenMs { get; set; }

    [JsonPropertyName("os")]
    public string? Os { get; set; }

    [JsonPropertyName("cpu_count")]
    public int? CpuCount { get; set; }

    [JsonPropertyName("mem_private_mb")]
    public int? MemPrivateMb { get; set; }

    [JsonPropertyName("disk_free_mb")]
    public long? DiskFreeMb { get; set; }

    [JsonPropertyName("uptime_s")]
    public int? UptimeS { get; set; }

    [JsonPropertyName("state")]
    public DiagnosticState State { get; set; }

    /// <summary>
    /// Like Stacks, this is never set by CreateReport. It stays null and is omitted unless the
    /// caller sets it.
    /// </summary>
    [JsonPropertyName("exception_type")]
    public string? ExceptionType { get; set; }

    [JsonPropertyName("stacks")]
    public string? Stacks { get; set; }
}
