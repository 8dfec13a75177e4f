/*
 * Converts markdown text into a WPF FlowDocument one line at a time. Convert walks the lines once,
 * picks a block kind from each line's prefix, takes in any following lines that belong to that
 * block, and appends the block that one of the Create helpers builds. Paragraphs, callout lines,
 * list items and table data cells pass their text through ApplyInlineFormatting for bold, italic,
 * code spans, image alt text and links. Colors come from application brush resources when they
 * exist, with frozen light or dark fallbacks chosen by the isDarkTheme flag that every call passes
 * along. Images are read through a caller-supplied resolver or from embedded resources, and in
 * dark mode a "-dark" file is tried first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelviRo;

public static class MarkdownToFlowDocument
{
    /// <summary>
    /// Used as the document's MaxPageWidth, so text never lays out wider than this many
    /// device-independent units.
    /// </summary>
    public const double MaxContentWidth = 820.0;

    /// <summary>
    /// 820 - 40 = 780, the page width less the 20-unit left and right page padding, so images fit
    /// inside the text column.
    /// </summary>
    private const double WideBlockWidth = MaxContentWidth - 40;

    internal const double ImageCornerRadius = 6.0;

    internal const double BorderWidth = 1.0;

    internal const double ClipCornerRadius = 5.0;
    
    /// <summary>
    /// Passing a null resolver makes the full overload fall back to OpenImageStream, so images come
    /// from the assembly's embedded manual resources.
    /// </summary>
    public static FlowDocument Convert(string markdown, bool isDarkTheme = false)
    {
        return Convert(markdown, isDarkTheme, null);
    }

    public static FlowDocument Convert(string markdown, bool isDarkTheme, Func<string, Stream>? imageResolver)
    {
        // A caller resolver replaces embedded-resource lookup completely; it may return null to
        // mean "not found", and LoadImage then tries the next candidate name.
        var resolve = imageResolver ?? OpenImageStream;
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily(AppConstants.UI.FontUI),
            FontSize = 14,
            PagePadding = new Thickness(20, 16, 20, 24),
            MaxPageWidth = MaxContentWidth,
            Foreground = GetForeground(isDarkTheme)
        };

        // Null or empty input still yields a styled, empty document rather than null.
        if (string.IsNullOrEmpty(markdown))
            return doc;

        // Splitting on '\n' alone leaves a trailing '\r' on CRLF input, which is why every later
        // read of a line trims it.
        var lines = markdown.Split('\n');
        var i = 0;

        // Each branch must advance i itself, or the loop never ends. Blank lines only separate
        // blocks, and every other unclaimed line becomes its own paragraph, so wrapped lines are
        // never joined.
        while (i < lines.Length)
        {
            var line = lines[i].TrimEnd('\r');

            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            // Checked before the list branch so "***" or "---" becomes a divider instead of a
            // bullet item or a table separator.
            if (IsThematicBreak(line))
            {
                doc.Blocks.Add(CreateDivider(isDarkTheme));
                i++;
                continue;
            }

            // Each heading prefix needs its trailing space, so "##x" or "#####" falls through to a
            // plain paragraph; "# " cannot match "## " because its second character must be a
            // space.
            if (line.StartsWith("# "))
            {
                doc.Blocks.Add(CreateHeading(line.Substring(2), 1, isDarkTheme));
                i++;
                continue;
            }

            if (line.StartsWith("## "))
            {
                doc.Blocks.Add(CreateHeading(line.Substring(3), 2, isDarkTheme));
                i++;
                continue;
            }

            if (line.StartsWith("### "))
            {
                doc.Blocks.Add(CreateHeading(line.Substring(4), 3, isDarkTheme));
                i++;
                continue;
            }

            if (line.StartsWith("#### "))
            {
                doc.Blocks.Add(CreateHeading(line.Substring(5), 4, isDarkTheme));
                i++;
                continue;
            }

            // Markdown image: ![alt](src "optional title") on its own line
            var imageMatch = Regex.Match(line.Trim(), @"^!\[([^\]]*)\]\(([^)\s]+)(?:\s+""[^""]*"")?\)$");
            // Only a line holding nothing but the image becomes a block image. The optional quoted
            // title is matched but dropped, and images mixed with text are handled inline.
            if (imageMatch.Success)
            {
                doc.Blocks.Add(CreateImage(imageMatch.Groups[1].Value, imageMatch.Groups[2].Value, isDarkTheme, resolve));
                i++;
                continue;
            }

            // Only lines whose first character is '>' count, so an indented "  >" line is not a
            // quote.
            if (line.StartsWith(">"))
            {
                var quoteLines = new List<string>();
                while (i < lines.Length && lines[i].TrimEnd('\r').StartsWith(">"))
                {
                    // Removes the '>' and then at most one following space, so "> text" and
                    // ">text" both give "text" while deeper indentation is kept.
                    var quoteLine = lines[i].TrimEnd('\r').Substring(1);
                    if (quoteLine.StartsWith(" "))
                        quoteLine = quoteLine.Substring(1);
                    quoteLines.Add(quoteLine);
                    i++;
                }
                doc.Blocks.Add(CreateBlockQuote(quoteLines, isDarkTheme));
                continue;
            }

            // Text after the opening backticks, such as a language tag, is ignored.
            if (line.StartsWith("```"))
            {
                var codeLines = new List<string>();
                i++;
                // An unclosed fence takes in every remaining line; the i++ below then moves past
                // the closing fence, or past the end, which also ends the outer loop.
                while (i < lines.Length && !lines[i].TrimEnd('\r').StartsWith("```"))
                {
                    codeLines.Add(lines[i].TrimEnd('\r'));
                    i++;
                }
                i++;
                doc.Blocks.Add(CreateCodeBlock(string.Join(Environment.NewLine, codeLines), isDarkTheme));
                continue;
            }

            // Tables: header row followed by a separator row of dashes
            if (line.Contains('|') && i + 1 < lines.Length && lines[i + 1].Contains("---"))
            {
                var tableLines = new List<string> { line };
                i++;
                // The table ends at the first line without a pipe, including a blank line.
                while (i < lines.Length && lines[i].TrimEnd('\r').Contains('|'))
                {
                    tableLines.Add(lines[i].TrimEnd('\r'));
                    i++;
                }
                doc.Blocks.Add(CreateTable(tableLines, isDarkTheme));
                continue;
            }

            // The list takes in consecutive bullet or numbered lines and stops at the first
            // non-list line or blank line.
            if (StripBullet(line) != null)
            {
                var listItems = new List<MarkdownListItem>();
                while (i < lines.Length)
                {
                    var bl = StripBullet(lines[i].TrimEnd('\r'));
                    // A line stops the list only when it is at or left of the first item's indent
                    // and switches between ordered and unordered. For example, "- a" followed by
                    // "1. b" splits into two lists, while an indented "  1. b" stays nested.
                    if (bl == null || (listItems.Count > 0 && (bl.Indent <= listItems[0].Indent && bl.Ordered != listItems[0].Ordered)))
                        break;
                    listItems.Add(bl);
                    i++;
                }
                doc.Blocks.Add(CreateList(listItems, isDarkTheme));
                continue;
            }

            doc.Blocks.Add(CreateParagraph(line, isDarkTheme));
            i++;
        }

        return doc;
    }

    /// <summary>
    /// Indent is the count of leading whitespace characters, with a tab counted as one; Ordered is
    /// true for "1." style items.
    /// </summary>
    private sealed record MarkdownListItem(int Indent, bool Ordered, string Text);

    private static Brush GetBrush(string resourceKey, Color fallback)
    {
        // An application resource with the key wins over the fallback color, so the app's theme
        // dictionaries can override every fallback below; with no running Application the fallback
        // is used.
        if (Application.Current?.TryFindResource(resourceKey) is Brush brush)
            return brush;

        var fallbackBrush = new SolidColorBrush(fallback);
        // Freezing makes the fallback brush immutable, which lets it be shared and used across
        // threads.
        fallbackBrush.Freeze();
        return fallbackBrush;
    }

    private static Brush GetForeground(bool isDarkTheme) => GetBrush(AppConstants.UI.ForegroundBrushKey, isDarkTheme ? Color.FromRgb(224, 224, 224) : Color.FromRgb(66, 66, 66));

    private static Brush GetMutedForeground(bool isDarkTheme) => GetBrush(AppConstants.UI.MutedTextBrushKey, isDarkTheme ? Color.FromRgb(176, 176, 176) : Color.FromRgb(97, 97, 97));

    private static Brush GetBorderBrush(bool isDarkTheme) => GetBrush(AppConstants.UI.BorderBrushKey, isDarkTheme ? Color.FromRgb(64, 64, 64) : Color.FromRgb(224, 224, 224));

    /// <summary>Renders a heading paragraph with appropriate font size, weight, color, and spacing for the given heading level (1–4).</summary>
    private static Paragraph CreateHeading(string text, int level, bool isDarkTheme)
    {
        // Any level other than 1 to 3 gets body size 14; Convert only passes levels 1 to 4.
        double fontSize = level switch
        {
            1 => 24,
            2 => 19,
            3 => 15,
            _ => 14
        };

        var paragraph = new Paragraph(new Run(text))
        {
            FontSize = fontSize,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, level == 1 ? 0 : level == 4 ? 12 : 14, 0, level == 4 ? 4 : 8),
            Foreground = level == 4 ? GetMutedForeground(isDarkTheme) : GetForeground(isDarkTheme)
        };

        // Only levels 1 and 2 get a 1-unit bottom rule with 6 units of padding above it.
        if (level <= 2)
        {
            paragraph.BorderBrush = GetBorderBrush(isDarkTheme);
            paragraph.BorderThickness = new Thickness(0, 0, 0, 1);
            paragraph.Padding = new Thickness(0, 0, 0, 6);
        }

        return paragraph;
    }

    /// <summary>Renders a horizontal rule as a thin 1-pixel line block.</summary>
    private static Block CreateDivider(bool isDarkTheme)
    {
        var rule = new Border
        {
            Height = 1,
            Background = GetBorderBrush(isDarkTheme),
            Margin = new Thickness(0, 10, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // A FlowDocument cannot hold a UIElement directly, so the Border line is hosted in a
        // BlockUIContainer.
        var container = new BlockUIContainer(rule) { Margin = new Thickness(0) };
        return container;
    }

    /// <summary>Opens a manual resource stream inside the application assembly.</summary>
    private static Stream? OpenImageStream(string name)
    {
        // The lookup name is the viewer's resource prefix followed by the markdown path as
        // written; GetManifestResourceStream returns null for an unknown name, and any exception
        // is also turned into null.
        try { return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(HelpViewerWindow.ManualResourcePrefix + name); }
        catch { return null; }
    }

    /// <summary>Renders an inline markdown image, loading it via the given resolver and scaling it to a maximum width of 780 px. Falls back to an italic alt-text placeholder if the image cannot be loaded.</summary>
    private static Block CreateImage(string alt, string src, bool isDarkTheme, Func<string, Stream> resolve)
    {
        var bitmap = LoadImage(src, isDarkTheme, resolve);
        if (bitmap == null)
        {
            // The placeholder shows "[alt]", or "(image)" when alt is blank, so a missing picture
            // still leaves visible text in the flow.
            var fallback = new Paragraph(new Run(string.IsNullOrWhiteSpace(alt) ? "(image)" : "[" + alt + "]"))
            {
                FontStyle = FontStyles.Italic,
                Foreground = GetMutedForeground(isDarkTheme),
                Margin = new Thickness(0, 4, 0, 12)
            };
            return fallback;
        }

        // Scale down to a bounded width so diagrams never render at native (large) size
        var contentSize = GetContentSize(bitmap);

        // DownOnly with MaxWidth 780 shrinks wide images to fit the column but never enlarges
        // small ones above their natural size.
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            MaxWidth = WideBlockWidth,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (!string.IsNullOrWhiteSpace(alt))
        {
            image.ToolTip = alt;
            // Alt text serves as both hover tooltip and the accessible name read by screen
            // readers.
            AutomationProperties.SetName(image, alt);
        }

        // The clip is rebuilt whenever layout resizes the image, so the rounded corners follow the
        // scaled size rather than the first estimate.
        image.SizeChanged += (_, e) => image.Clip = CreateRoundedClip(e.NewSize);

        // An initial clip from the computed size covers the first render before any SizeChanged
        // event.
        image.Clip = CreateRoundedClip(contentSize);
        var frame = new Border
        {
            Child = image,
            BorderBrush = GetBorderBrush(isDarkTheme),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 4),
            SnapsToDevicePixels = true
        };
        return new BlockUIContainer(frame) { Margin = new Thickness(0, 4, 0, 12) };
    }

    /// <summary>Builds a rounded-rectangle clip geometry for the given size.</summary>
    private static RectangleGeometry CreateRoundedClip(Size size)
    {
        // Negative sizes are clamped to 0 because a Rect cannot have a negative width or height;
        // the 5-unit radius sits just inside the frame's 6-unit corner.
        var clip = new RectangleGeometry(
            new Rect(0, 0, Math.Max(0, size.Width), Math.Max(0, size.Height)),
            radiusX: 5,
            radiusY: 5);
        // Frozen so the geometry can be assigned and replaced cheaply without change tracking.
        clip.Freeze();
        return clip;
    }

    /// <summary>Calculates the visual rendering size of the image, scaled proportionally to a maximum width of 780 px.</summary>
    private static Size GetContentSize(BitmapImage bitmap)
    {
        var width = Math.Min(bitmap.Width, WideBlockWidth);
        // Keeps the aspect ratio: a 1560 x 600 bitmap becomes 780 x 300. A zero-width bitmap keeps
        // its own height and avoids dividing by zero.
        var height = bitmap.Width > 0 ? width * (bitmap.Height / bitmap.Width) : bitmap.Height;
        return new Size(width, height);
    }

    /// <summary>Attempts to load an image by candidate URIs from the given source, returning a frozen BitmapImage or null if all candidates fail.</summary>
    private static BitmapImage? LoadImage(string src, bool isDarkTheme, Func<string, Stream> resolve)
    {
        // Candidates are tried in order and the first stream that decodes wins, so in dark mode
        // the "-dark" file takes priority over the normal one.
        foreach (var uri in EnumerateImageUris(src, isDarkTheme))
        {
            try
            {
                using var stream = resolve(uri);
                if (stream == null)
                    continue;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which is what allows the using
                // statement to dispose the stream right after.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing lets the bitmap be shared and used from any thread.
                bitmap.Freeze();
                return bitmap;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Yields candidate file names for an image, with a "-dark" suffix variant first when using the dark theme.</summary>
    private static IEnumerable<string> EnumerateImageUris(string src, bool isDarkTheme)
    {
        if (isDarkTheme)
        {
            var dot = src.LastIndexOf('.');
            // "diagram.png" yields "diagram-dark.png". A name without a dot, or whose only dot is
            // its first character, gets "-dark" added at the end instead.
            yield return dot > 0 ? src.Substring(0, dot) + "-dark" + src.Substring(dot) : src + "-dark";
        }

        yield return src;
    }

    private static Paragraph CreateParagraph(string text, bool isDarkTheme)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 10),
            LineHeight = 21,
            Foreground = GetForeground(isDarkTheme)
        };
        // The whole line goes through inline parsing, so a paragraph can mix plain runs with bold,
        // italic, code, links and image alt text.
        ApplyInlineFormatting(paragraph.Inlines, text, isDarkTheme);
        return paragraph;
    }

    /// <summary>Renders a block quote with a colored left border, background fill, and optional leading GitHub-style alert label (Note/Tip/Important/Warning/Caution).</summary>
    private static Block CreateBlockQuote(List<string> lines, bool isDarkTheme)
    {
        // Drop leading/trailing blank lines so the callout wraps its content cleanly
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0])) lines.RemoveAt(0);
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);

        // GitHub blockquote callouts:  > [!NOTE] / [!TIP] / [!IMPORTANT] / [!WARNING] / [!CAUTION]
        var label = "Note";
        if (lines.Count > 0)
        {
            var calloutMatch = Regex.Match(lines[0], @"^\[!(NOTE|TIP|IMPORTANT|WARNING|CAUTION)\]\s*(.*)$", RegexOptions.IgnoreCase);
            if (calloutMatch.Success)
            {
                var raw = calloutMatch.Groups[1].Value;
                // Normalizes the case-insensitive marker, for example "warning" or "WARNING" both
                // become "Warning".
                label = char.ToUpperInvariant(raw[0]) + raw.Substring(1).ToLowerInvariant();
                // If the marker stood alone, the first line becomes empty and the loop below skips
                // it.
                lines[0] = calloutMatch.Groups[2].Value; // keep any text following the marker
            }
        }

        var accent = GetCalloutAccent(label);
        // The background is the accent color at low alpha, 40 of 255 in dark mode and 28 in light
        // mode, so it tints the page without hiding the text.
        var tint = Color.FromArgb(isDarkTheme ? (byte)40 : (byte)28, accent.R, accent.G, accent.B);
        var accentBrush = new SolidColorBrush(accent);
        accentBrush.Freeze();

        var block = new Section
        {
            Background = new SolidColorBrush(tint),
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 6, 0, 12)
        };

        // Label badge (GitHub-style), then the styled content
        block.Blocks.Add(new Paragraph(new Run(label.ToUpperInvariant()))
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = accentBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });

        foreach (var line in lines)
        {
            // Blank lines inside the quote are dropped, so each non-blank line becomes its own
            // tightly spaced paragraph.
            if (string.IsNullOrWhiteSpace(line))
                continue;
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 2),
                LineHeight = 20,
                Foreground = GetForeground(isDarkTheme)
            };
            ApplyInlineFormatting(paragraph.Inlines, line, isDarkTheme);
            block.Blocks.Add(paragraph);
        }
        return block;
    }

    /// <summary>Returns the accent color for each GitHub-style callout label (Note/Tip/Important/Warning/Caution).</summary>
    private static Color GetCalloutAccent(string label)
    {
        // Important and Warning share the same orange, and any unknown label falls back to Note
        // blue.
        return label.ToLowerInvariant() switch
        {
            "tip" => Color.FromRgb(46, 158, 68),
            "important" => Color.FromRgb(230, 126, 0),
            "warning" => Color.FromRgb(230, 126, 0),
            "caution" => Color.FromRgb(229, 57, 53),
            _ => Color.FromRgb(33, 150, 243)   // Note
        };
    }

    /// <summary>Applies inline markdown formatting (bold, italic, code spans, image alt text, links) to an inline collection.</summary>
    private static void ApplyInlineFormatting(InlineCollection inlines, string text, bool isDarkTheme)
    {
        var lastIndex = 0;
        // Alternation order matters: bold is tried before italic so "**x**" is not read as two
        // italics, and the image form is tried before the link form so "![a](b)" is not taken as a
        // link. Matches never overlap and are not nested, so "**a *b***" shows its inner asterisks
        // as text.
        var matches = Regex.Matches(text, @"(\*\*(.+?)\*\*)|(\*(.+?)\*)|(`([^`]+)`)|(!\[([^\]]*)\]\(([^)]+)\))|(\[([^\]]+)\]\(([^)]+)\))");

        foreach (Match match in matches)
        {
            // Plain text between matches is kept as ordinary runs. For example, "a **b** c" gives
            // Run "a ", Bold "b", Run " c".
            if (match.Index > lastIndex)
            {
                inlines.Add(new Run(text.Substring(lastIndex, match.Index - lastIndex)));
            }

            // Groups 2, 4, 6, 8 and 11/12 are the inner captures of bold, italic, code, image and
            // link. Group 7 is the whole image, whose group 9 source is ignored here.
            if (match.Groups[2].Success)
            {
                inlines.Add(new Bold(new Run(match.Groups[2].Value)));
            }
            else if (match.Groups[4].Success)
            {
                inlines.Add(new Italic(new Run(match.Groups[4].Value)));
            }
            else if (match.Groups[6].Success)
            {
                var codeRun = new Run(match.Groups[6].Value)
                {
                    FontFamily = new FontFamily("Consolas"),
                    Background = GetCodeBackground(isDarkTheme),
                    Foreground = GetCodeForeground(isDarkTheme)
                };
                inlines.Add(codeRun);
            }
            else if (match.Groups[7].Success)
            {
                var altText = match.Groups[8].Value;
                // An inline image with empty alt text leaves nothing at all in the output.
                if (!string.IsNullOrWhiteSpace(altText))
                {
                    inlines.Add(new Run(altText) { FontStyle = FontStyles.Italic, Foreground = GetMutedForeground(isDarkTheme) });
                }
            }
            else if (match.Groups[10].Success)
            {
                var displayText = match.Groups[11].Value;
                var url = match.Groups[12].Value;
                var link = CreateLink(displayText, url);
                inlines.Add(link);
            }

            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < text.Length)
        {
            inlines.Add(new Run(text.Substring(lastIndex)));
        }
    }

    private static Inline CreateLink(string displayText, string url)
    {
        try
        {
            // RelativeOrAbsolute accepts both in-manual relative paths and full addresses; a
            // string that fails to parse as either throws UriFormatException and falls back to
            // plain text.
            var hyperlink = new Hyperlink(new Run(displayText))
            {
                NavigateUri = new Uri(url, UriKind.RelativeOrAbsolute),
                Foreground = GetLinkForeground()
            };
            return hyperlink;
        }
        catch (UriFormatException)
        {
            return new Run(displayText);
        }
    }

    private static Brush GetLinkForeground()
    {
        return GetBrush(AppConstants.UI.AccentBrushKey, Color.FromRgb(0, 120, 212));
    }

    private static Brush GetCodeBackground(bool isDarkTheme) => GetBrush(AppConstants.UI.CodeBackgroundBrushKey, isDarkTheme ? Color.FromRgb(60, 60, 60) : Color.FromRgb(240, 240, 240));

    private static Brush GetCodeForeground(bool isDarkTheme) => GetBrush(AppConstants.UI.CodeForegroundBrushKey, isDarkTheme ? Color.FromRgb(255, 180, 100) : Color.FromRgb(180, 80, 0));

    private static Section CreateCodeBlock(string code, bool isDarkTheme)
    {
        // Code block colors are fixed per theme rather than read from resources, unlike inline
        // code spans.
        var section = new Section
        {
            Margin = new Thickness(0, 4, 0, 12),
            Background = isDarkTheme
                ? new SolidColorBrush(Color.FromRgb(40, 40, 40))
                : new SolidColorBrush(Color.FromRgb(245, 245, 245)),
            Padding = new Thickness(12)
        };

        // The whole block is a single run joined with Environment.NewLine and no inline parsing,
        // so markdown symbols inside code show as written.
        var codeParagraph = new Paragraph(new Run(code))
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Foreground = isDarkTheme
                ? new SolidColorBrush(Color.FromRgb(200, 200, 200))
                : new SolidColorBrush(Color.FromRgb(50, 50, 50)),
            Margin = new Thickness(0)
        };

        section.Blocks.Add(codeParagraph);
        return section;
    }

    private static MarkdownListItem? StripBullet(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        var trimmedLine = line.TrimStart();
        // Indent is the count of leading whitespace characters; for example "  - x" gives indent
        // 2.
        var indent = line.Length - trimmedLine.Length;

        // "*" or "-" must be followed by a space, so "**bold**" text is not taken as a bullet.
        if (trimmedLine.StartsWith("- ") || trimmedLine.StartsWith("* "))
        {
            return new MarkdownListItem(indent, false, trimmedLine.Substring(2));
        }

        // Any number followed by a dot and whitespace counts as ordered; the number itself is
        // dropped and the list numbers items from 1.
        var match = Regex.Match(trimmedLine, @"^\d+\.\s+(.*)$");
        if (!match.Success)
            return null;

        return new MarkdownListItem(indent, true, match.Groups[1].Value);
    }

    private static System.Windows.Documents.List CreateList(List<MarkdownListItem> items, bool isDarkTheme)
    {
        // The first item sets both the top-level indent and the marker style for the whole list,
        // even if later items differ.
        var baseIndent = items[0].Indent;
        var list = new System.Windows.Documents.List
        {
            MarkerStyle = items[0].Ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            Margin = new Thickness(6, 0, 0, 12),
            MarkerOffset = 10
        };

        ListItem? currentItem = null;
        System.Windows.Documents.List? currentNested = null;

        foreach (var entry in items)
        {
            // Nesting goes only one level deep: every item indented past the base joins the nested
            // list under the most recent top-level item, however deep it is. For example, "- a", "
            // - b", "    - c", "- d" gives a with b and c beneath it, then d.
            if (entry.Indent > baseIndent && currentItem != null)
            {
                if (currentNested == null)
                {
                    currentNested = new System.Windows.Documents.List
                    {
                        MarkerStyle = entry.Ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Circle,
                        Margin = new Thickness(14, 2, 0, 2),
                        MarkerOffset = 10
                    };
                    currentItem.Blocks.Add(currentNested);
                }
                currentNested.ListItems.Add(CreateListItem(entry.Text, isDarkTheme));
            }
            else
            {
                // Returning to the base level closes the nested list, so a later indented item
                // opens a new nested list under the new parent.
                currentNested = null;
                currentItem = CreateListItem(entry.Text, isDarkTheme);
                list.ListItems.Add(currentItem);
            }
        }

        return list;
    }

    private static ListItem CreateListItem(string text, bool isDarkTheme)
    {
        var item = new ListItem();
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 2, 0, 2),
            LineHeight = 20,
            Foreground = GetForeground(isDarkTheme)
        };
        // Each item holds one paragraph, and a nested list, when present, is added after it in the
        // same ListItem.
        ApplyInlineFormatting(paragraph.Inlines, text, isDarkTheme);
        item.Blocks.Add(paragraph);
        return item;
    }

    private static Table CreateTable(List<string> lines, bool isDarkTheme)
    {
        var table = new Table
        {
            Margin = new Thickness(0, 4, 0, 12),
            CellSpacing = 0
        };

        // Split each row into trimmed cells (drops the empty edges from the leading/trailing pipes)
        var headerCells = SplitRow(lines[0]);
        // The header row fixes the column count; data rows are padded with empty cells or cut to
        // match, and all columns share the width equally.
        var maxCols = headerCells.Count;
        for (var col = 0; col < maxCols; col++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        }

        var rowGroup = new TableRowGroup();
        table.RowGroups.Add(rowGroup);

        // Header row (bold, subtle background)
        var headerRow = new TableRow
        {
            Background = isDarkTheme
                ? new SolidColorBrush(Color.FromRgb(60, 60, 60))
                : new SolidColorBrush(Color.FromRgb(230, 230, 230))
        };
        foreach (var cell in headerCells)
        {
            // Header text is shown as literal bold text without inline parsing, so markdown inside
            // a header cell stays visible as written.
            var cellPara = new Paragraph(new Bold(new Run(cell.Trim())))
            {
                Margin = new Thickness(8, 4, 8, 4),
                TextAlignment = TextAlignment.Left,
                Foreground = GetForeground(isDarkTheme)
            };
            var cellContainer = new TableCell(cellPara)
            {
                BorderThickness = new Thickness(1),
                BorderBrush = isDarkTheme ? Brushes.Gray : Brushes.LightGray
            };
            headerRow.Cells.Add(cellContainer);
        }
        rowGroup.Rows.Add(headerRow);

        // Data rows
        for (var row = 2; row < lines.Count; row++)
        {
            var cells = SplitRow(lines[row]);
            var tableRow = new TableRow
            {
                Background = row % 2 == 0
                    ? (isDarkTheme
                        ? new SolidColorBrush(Color.FromRgb(50, 50, 50))
                        : new SolidColorBrush(Color.FromRgb(250, 250, 250)))
                    : (isDarkTheme
                        ? new SolidColorBrush(Color.FromRgb(40, 40, 40))
                        : Brushes.White)
            };

            for (var col = 0; col < maxCols; col++)
            {
                var cellContent = col < cells.Count ? cells[col].Trim() : CommonTokens.EmptyString;
                var cellPara = new Paragraph
                {
                    Margin = new Thickness(8, 4, 8, 4),
                    TextAlignment = TextAlignment.Left,
                    Foreground = GetForeground(isDarkTheme)
                };
                ApplyInlineFormatting(cellPara.Inlines, cellContent, isDarkTheme);

                var cellContainer = new TableCell(cellPara)
                {
                    BorderThickness = new Thickness(1),
                    BorderBrush = isDarkTheme ? Brushes.Gray : Brushes.LightGray
                };
                tableRow.Cells.Add(cellContainer);
            }

            rowGroup.Rows.Add(tableRow);
        }

        return table;
    }

    /// <summary>Splits a table row into its cells by "|", ignoring the empty strings produced by leading/trailing pipes.</summary>
    private static List<string> SplitRow(string row)
    {
        var cells = new List<string>();
        var parts = row.Split('|');
        // Only text between the first and last pipe counts, so "| A | B |" splits into "", " A ",
        // " B ", "" and gives the cells "A" and "B"; a row without edge pipes loses its outer
        // cells.
        for (int k = 1; k < parts.Length - 1; k++)
        {
            cells.Add(parts[k].Trim());
        }
        return cells;
    }

    /// <summary>
    /// Three or more of the same character with nothing else but outer whitespace; spaced forms
    /// such as "- - -" do not match.
    /// </summary>
    private static bool IsThematicBreak(string line) => Regex.IsMatch(line.Trim(), @"^(-{3,}|\*{3,}|_{3,})$");
}
