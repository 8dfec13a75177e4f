/*
 * Stand-in for the QuestPDF package, which is not used here (its licence charges larger companies).
 * Own code written from the callers in src/: only the members the reports call. The fluent calls
 * build a small tree of containers; GeneratePdf hands that tree on to PDFsharp-MigraDoc
 * (stubs/QuestPDF/MigraDocLayout.cs), which lays it out and renders the PDF.
 * This file: the types the callers name from QuestPDF.Infrastructure, and QuestPDF.Settings.
 */
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        /// <summary>Kept only because the callers set it; the stand-in has no licence of its own.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
    }

    /// <summary>A place in the layout that takes exactly one piece of content.</summary>
    public interface IContainer
    {
    }

    /// <summary>Something that can be turned into a PDF.</summary>
    public interface IDocument
    {
        void Compose(QuestPDF.Fluent.DocumentContainer container);

        DocumentMetadata GetMetadata();
    }

    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
        public string? Creator { get; set; }
        public string? Producer { get; set; }
        public DateTimeOffset CreationDate { get; set; } = DateTimeOffset.Now;
        public DateTimeOffset ModifiedDate { get; set; } = DateTimeOffset.Now;
    }
}
