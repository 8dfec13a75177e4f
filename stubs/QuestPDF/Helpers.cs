/*
 * Stand-in for the QuestPDF package, which is not used here. Own code written from the callers in
 * src/: the page sizes they name (QuestPDF.Helpers), in points.
 */
namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }

        public float Height { get; }

        /// <summary>The same sheet turned on its side: the longer edge across.</summary>
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        /// <summary>210 x 297 mm.</summary>
        public static PageSize A4 => new(595.28f, 841.89f);
    }
}
