/*
 * Part of the stand-in for the QuestPDF package (see Fluent.cs). PDFsharp's Core build finds no
 * fonts by itself, so this resolver hands it TrueType files from the machine's own font folders:
 * the system fonts on Windows (Arial, Consolas), DejaVu or Liberation on Linux. A machine without
 * any of them gets the Segoe WP faces that ship inside the PDFsharp package (PdfSharp.WPFonts).
 * A family whose name says monospaced (Consolas, Courier, ...Mono) gets a monospaced file where
 * the machine has one.
 */
using System.IO;
using PdfSharp.Fonts;
using PdfSharp.WPFonts;

namespace QuestPDF.Fluent
{
    internal sealed class LocalFontResolver : IFontResolver
    {
        // Candidate files per face, first found wins: regular, bold, italic, bold italic.
        private static readonly string[][] SansFiles =
        {
            new[] { "arial.ttf", "DejaVuSans.ttf", "LiberationSans-Regular.ttf" },
            new[] { "arialbd.ttf", "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf" },
            new[] { "ariali.ttf", "DejaVuSans-Oblique.ttf", "LiberationSans-Italic.ttf" },
            new[] { "arialbi.ttf", "DejaVuSans-BoldOblique.ttf", "LiberationSans-BoldItalic.ttf" },
        };

        private static readonly string[][] MonoFiles =
        {
            new[] { "consola.ttf", "cour.ttf", "DejaVuSansMono.ttf", "LiberationMono-Regular.ttf" },
            new[] { "consolab.ttf", "courbd.ttf", "DejaVuSansMono-Bold.ttf", "LiberationMono-Bold.ttf" },
            new[] { "consolai.ttf", "couri.ttf", "DejaVuSansMono-Oblique.ttf", "LiberationMono-Italic.ttf" },
            new[] { "consolaz.ttf", "courbi.ttf", "DejaVuSansMono-BoldOblique.ttf", "LiberationMono-BoldItalic.ttf" },
        };

        private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> _loaded = new();

        public LocalFontResolver()
        {
            var folders = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/usr/share/fonts",
                "/usr/local/share/fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "fonts"),
            };
            foreach (string folder in folders.Where(f => f.Length > 0 && Directory.Exists(f)))
            {
                try
                {
                    foreach (string file in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
                    {
                        _files.TryAdd(Path.GetFileName(file), file);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable folder just offers no fonts.
                }
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string family = familyName.ToLowerInvariant();
            bool mono = family.Contains("mono") || family.Contains("consol") || family.Contains("courier");
            string[][] sets = mono && MonoFiles[0].Any(_files.ContainsKey) ? MonoFiles : SansFiles;
            int wanted = (bold ? 1 : 0) + (italic ? 2 : 0);
            if (sets[wanted].FirstOrDefault(_files.ContainsKey) is { } exact)
            {
                return new FontResolverInfo("file:" + exact);
            }
            // Take the nearest face present and let PDFsharp simulate the rest.
            foreach (int face in new[] { wanted & 1, 0 })
            {
                if (sets[face].FirstOrDefault(_files.ContainsKey) is { } near)
                {
                    return new FontResolverInfo("file:" + near, bold && face == 0, italic);
                }
            }
            return new FontResolverInfo(bold ? "wp:bold" : "wp:regular", false, italic);
        }

        public byte[]? GetFont(string faceName)
        {
            lock (_loaded)
            {
                if (!_loaded.TryGetValue(faceName, out byte[]? data))
                {
                    data = faceName switch
                    {
                        "wp:bold" => FontDataHelper.SegoeWPBold,
                        "wp:regular" => FontDataHelper.SegoeWP,
                        _ => File.ReadAllBytes(_files[faceName.Substring("file:".Length)]),
                    };
                    _loaded[faceName] = data;
                }
                return data;
            }
        }
    }
}
