/*
 * Serializes PDF generation: every call through the extension method takes one shared lock, so
 * documents render one at a time.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace WelviRo;

public static class PdfGeneration
{
    private static readonly object SyncRoot = new();

    public static byte[] GeneratePdfOneAtATime(this IDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        lock (SyncRoot)
        {
            return document.GeneratePdf();
        }
    }
}
