/*
 * Mutable progress for a field-update scan: messages processed out of a total, an updated count,
 * and the stage.
 */
namespace WelviRo;

/// <summary>Live progress for the Update Fields scan of the message database.</summary>
public sealed class FieldUpdateProgress
{
    public FieldUpdateProgress()
    {
    }

    public FieldUpdateProgress(long processedMessages, long totalMessages, int updatedCount)
    {
        ProcessedMessages = processedMessages;
        TotalMessages = totalMessages;
        UpdatedCount = updatedCount;
    }

    public long ProcessedMessages { get; set; }
    public long TotalMessages { get; set; }
    public int UpdatedCount { get; set; }
    public string Stage { get; set; } = "";
}
