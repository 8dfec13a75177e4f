/*
 * Builds QuestPDF document metadata for exported reports, with fixed author and creator names and
 * both dates set to the current local time.
 */
using QuestPDF.Infrastructure;

namespace WelviRo;

public static class PdfDocumentMetadata
{
    public static DocumentMetadata For(string title, string subject)
    {
        var appVersion = FeedDefinitionCapture.GetAppVersion();
        return new DocumentMetadata
        {
            Title = title,
            Author = "WelviRo",
            Creator = "WelviRo",
            Producer = string.IsNullOrWhiteSpace(appVersion) ? "WelviRo" : "WelviRo/" + appVersion,
            Subject = subject,
            CreationDate = DateTimeOffset.Now,
            ModifiedDate = DateTimeOffset.Now,
        };
    }
}
