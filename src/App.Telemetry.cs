/*
 * The session-wide usage telemetry and diagnostics upload that App's callers use (the licence issue
 * starts them from OnStartup after the gate). Inside class App "App.Diagnostics" names the property
 * below; code in namespace WelviRo reaches the namespace App.Diagnostics through a file-level
 * "using App.Diagnostics;" or as global::App.Diagnostics.
 */
namespace WelviRo;

public partial class App
{
    public static UsageTelemetryService UsageTelemetry { get; } = new UsageTelemetryService();
    public static DiagnosticReportService Diagnostics { get; } = new DiagnosticReportService();
}
