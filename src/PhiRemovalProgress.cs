/*
 * Mutable progress for a PHI removal run: messages processed, total, and a stage label.
 */
namespace WelviRo;

/// <summary>Live progress for the PHI Removal operation.</summary>
public sealed class PhiRemovalProgress
{
    public long ProcessedMessages { get; set; }
    public long TotalMessages { get; set; }
    public string Stage { get; set; } = "";
}
