/*
 * Log prefixes, header names, media type and timestamp format of the usage telemetry.
 */
namespace WelviRo;

/// <summary>
/// Holds only compile-time string constants, so any assembly using them copies the values at build
/// time and must be rebuilt when one changes.
/// </summary>
public static class DiagnosticsText
{
    public const string UsageBeginExceptionPrefix = "Usage session start failed: ";
    public const string UsageEndExceptionPrefix = "Usage session end failed: ";
    public const string UsageHeartbeatExceptionPrefix = "Usage heartbeat failed: ";
    public const string UsageFlushExceptionPrefix = "Usage flush failed: ";
    public const string UsageUnknownValue = "unknown";
    /// <summary>
    /// The quoted T and Z are literal text and HH is a 24-hour clock, so the value being formatted
    /// must already be in UTC for the Z to hold.
    /// </summary>
    public const string UsageTimestampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    public const string UsageJsonMediaType = "application/json";
    public const string UsageLicenseKeyHeader = "X-License-Key";
    public const string UsageAppVersionHeader = "X-App-Version";
}
