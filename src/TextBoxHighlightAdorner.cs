/*
 * Paints search-match backgrounds and colored message syntax over a TextBox, drawing only what
 * falls in the visible character range. Callers push data in through SetHighlights or
 * SetMultiHighlights (match spans) and SetSegmentHighlights (tokens pre-rendered as
 * FormattedText), then OnRender maps character indices to layout rectangles. Rendering is deferred
 * through the dispatcher while layout is not ready or while the TextBox text no longer matches the
 * cached tokens. Both span lists are kept in ascending position order, which the draw loops rely
 * on to stop early. Match counts and message size are capped so a single frame stays bounded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// An adorner that draws monospace text with highlight backgrounds over a TextBox.
/// Only visible lines are drawn for performance with large messages.
/// </summary>
public sealed class TextBoxHighlightAdorner : Adorner
{
    /// <summary>
    /// Maximum number of matches to render. A degenerate search term (e.g. "." or "A")
    /// over a multi‑megabyte message can produce millions of hits, which would freeze
    /// the UI with IndexOf scans + per‑character layout queries during OnRender.
    /// </summary>
    private const int MaxMatches = 5000;

    /// <summary>
    /// Don't syntax-highlight very large messages. Each segment is several small
    /// FormattedTexts; a multi‑megabyte message would dump thousands of them into
    /// the list and balloon GC pressure with no real UI benefit.
    /// </summary>
    private const int MaxSegmentHighlightLength = 5_000_000;

    private readonly TextBox textBox;
    /// <summary>
    /// Search-match spans in ascending Position order; the current match is addressed by its index
    /// in this list.
    /// </summary>
    private readonly List<HighlightSpan> highlights = new();
    /// <summary>
    /// Syntax tokens in ascending position order, each holding a FormattedText that is shared
    /// between tokens with the same text and brush.
    /// </summary>
    private readonly List<RenderedSegment> segmentHighlights = new();
    /// <summary>
    /// Index into highlights of the match drawn with currentFieldBrush; -1 means no span is drawn
    /// that way.
    /// </summary>
    private int currentMatchIndex = -1;
    private bool renderPending;        // coalesce in-render request to redraw next frame
    private int renderDebugCount;     // bounds diagnostic log lines
    private int viewportMissCount;    // Frames in a row where visible segment tokens drew nothing
    /// <summary>
    /// Starts as a semi-transparent default and is replaced by a theme brush when one is found; the
    /// three syntax brushes have no default and stay null until the theme supplies them.
    /// </summary>
    private Brush? fieldBrush;
    private Brush? currentFieldBrush;
    private Brush? segmentNameBrush;
    private Brush? headerSegmentNameBrush;
    private Brush? fieldSeparatorBrush;
    /// <summary>
    /// Cached after the first lookup that finds one; a null result is not cached, so later calls
    /// search the visual tree again.
    /// </summary>
    private ScrollViewer? scrollViewer;
    /// <summary>
    /// OnRender compares this with the live TextBox text length to detect that the cached tokens
    /// are stale; -1 never matches a real length.
    /// </summary>
    private int lastRenderedTextLength = -1;  // Text length when segment highlights were last prepared

    /// <summary>
    /// Creates a new adorner that watches <paramref name="textBox"/>.
    /// </summary>
    public TextBoxHighlightAdorner(TextBox textBox) : base(textBox)
    {
        this.textBox = textBox;
        // Hit testing is off so mouse input passes through to the TextBox beneath.
        IsHitTestVisible = false;
        fieldBrush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 0));
        currentFieldBrush = new SolidColorBrush(Color.FromArgb(128, 255, 165, 0));
        textBox.IsVisibleChanged += OnVisibilityChanged;
        LoadThemeBrushes();
    }

    /// <summary>
    /// Redraws when the TextBox becomes visible again, unless syntax highlights are globally
    /// suppressed.
    /// </summary>
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!textBox.IsVisible || App.SuppressSyntaxHighlights) return;
        InvalidateVisual();
    }

    /// <summary>
    /// Re-loads the highlight brushes from the current theme.
    /// </summary>
    public void LoadThemeBrushes()
    {
        // Each brush is replaced only when the resource resolves to a Brush, so a missing key
        // keeps the previous brush instead of clearing it.
        try
        {
            if (textBox.TryFindResource(ResourceKeys.HighlightFieldMatch) is Brush fm)
                fieldBrush = fm;

            if (textBox.TryFindResource(ResourceKeys.HighlightCurrentFieldMatch) is Brush cm)
                currentFieldBrush = cm;

            if (textBox.TryFindResource(ResourceKeys.SyntaxSegmentName) is Brush sn)
                segmentNameBrush = sn;

            if (textBox.TryFindResource(ResourceKeys.SyntaxHeaderSegmentName) is Brush hn)
                headerSegmentNameBrush = hn;

            if (textBox.TryFindResource(ResourceKeys.SyntaxFieldSeparator) is Brush fs)
                fieldSeparatorBrush = fs;
        }
        catch
        {
            // Theme not ready yet; keep current brushes
        }
    }

    private ScrollViewer? GetScrollViewer()
    {
        if (scrollViewer != null) return scrollViewer;
        scrollViewer = FindVisualChild<ScrollViewer>(textBox);
        return scrollViewer;
    }

    /// <summary>
    /// Depth-first pre-order search: a child is checked, then its whole subtree, before the next
    /// sibling, and the first match is returned.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject d) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(d);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            if (child is T typed) return typed;
            var descendant = FindVisualChild<T>(child);
            if (descendant != null) return descendant;
        }
        return null;
    }

    /// <summary>
    /// Finds all case‑insensitive occurrences of <paramref name="searchText"/> in
    /// <paramref name="content"/> and marks them for highlighting. The caller is
    /// responsible for passing the same <paramref name="content"/> string that is
    /// currently displayed in the TextBox.
    /// </summary>
    public void SetHighlights(string searchText, string content)
    {
        // A new search always discards the previous matches and the current-match selection, even
        // when the new term is empty.
        highlights.Clear();
        currentMatchIndex = -1;

        if (string.IsNullOrEmpty(searchText) || string.IsNullOrEmpty(content))
        {
            InvalidateVisual();
            return;
        }

        // Brushes are reloaded on every search so a theme switch takes effect on the next search.
        LoadThemeBrushes();
        // A single term's matches come out in ascending order, so no sort is needed here.
        AddHighlightsForTerm(searchText, content, fieldBrush);

        InvalidateVisual();
    }

    /// <summary>
    /// Sets highlights for multiple search terms, each with its own brush (color).
    /// All terms are matched simultaneously with their respective colors.
    /// </summary>
    public void SetMultiHighlights(IReadOnlyList<(string Term, Brush Brush)> terms, string content)
    {
        highlights.Clear();
        currentMatchIndex = -1;

        if (terms.Count == 0 || string.IsNullOrEmpty(content))
        {
            InvalidateVisual();
            return;
        }

        foreach (var (term, brush) in terms)
        {
            if (string.IsNullOrEmpty(term)) continue;
            AddHighlightsForTerm(term, content, brush);
        }

        // Each term's matches are ascending on their own, but terms are appended one after
        // another; DrawRegularHighlights stops at the first span past the visible range, so the
        // combined list must be sorted by position.
        highlights.Sort(static (a, b) => a.Position.CompareTo(b.Position));

        InvalidateVisual();
    }

    /// <summary>
    /// Scans <paramref name="content"/> for case-insensitive occurrences of <paramref name="term"/>
    /// and appends a highlight spanning each match using the provided <paramref name="brush"/>.
    /// </summary>
    private void AddHighlightsForTerm(string term, string content, Brush? brush)
    {
        // The cap applies per term, so SetMultiHighlights can hold up to MaxMatches for each term.
        int start = 0, count = 0;

        while ((start = content.IndexOf(term, start, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            // The check comes before the add, so at most exactly MaxMatches spans are recorded for
            // this term.
            if (count >= MaxMatches) break;
            highlights.Add(new HighlightSpan(start, term.Length, brush));
            // Advancing by one instead of by the term length yields overlapping matches: "AA" in
            // "AAA" matches at 0 and at 1.
            start++;
            count++;
        }
    }

    /// <summary>Clears all highlights.</summary>
    public void ClearHighlights()
    {
        highlights.Clear();
        currentMatchIndex = -1;
        InvalidateVisual();
    }

    /// <summary>Clears both text-search highlights and syntax (segment/field) highlights.</summary>
    public void ClearAllHighlights()
    {
        highlights.Clear();
        segmentHighlights.Clear();
        currentMatchIndex = -1;
        InvalidateVisual();
    }

    /// <summary>
    /// Parses <paramref name="content"/> and creates pre-rendered highlight text for segment
    /// names, highlighted-header segment names, and field separator characters (|).
    /// The highlights are cached so scrolling does not re-create FormattedText on each
    /// render. Call this after the text content has been set on the TextBox.
    /// </summary>
    public void SetSegmentHighlights(string content)
    {
        segmentHighlights.Clear();
        // Set before the early returns so the length recorded always matches the content that was
        // last offered.
        lastRenderedTextLength = content?.Length ?? 0;
        renderDebugCount = 0;

        if (string.IsNullOrEmpty(content))
        {
            InvalidateVisual();
            return;
        }

        // When skipped, segmentHighlights stays empty, so OnRender's stale-text check does not
        // apply and only search matches are drawn.
        if (content.Length > MaxSegmentHighlightLength)
        {
            OnceLogger.LogOnce("SegmentHighlightsTooLarge",
                $"Segment highlights skipped: content length {content.Length:N0} exceeds {MaxSegmentHighlightLength:N0}.");
            InvalidateVisual();
            return;
        }

        LoadThemeBrushes();

        var namedBrush = segmentNameBrush;
        var fieldSepBrush = fieldSeparatorBrush;
        var headerSegmentBrush = headerSegmentNameBrush;

        // Header names fall back to the segment-name brush, so with both of these null no token
        // could be drawn; a missing header brush alone does not stop the build.
        if (namedBrush == null && fieldSepBrush == null)
        {
            OnceLogger.LogOnce("SegmentHighlightsNoBrushes", "Segment highlights skipped: no syntax brushes found in the theme.");
            InvalidateVisual();
            return;
        }

        var typeface = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var fontSize = textBox.FontSize;
        // Keyed by text and brush, so every field separator shares one FormattedText and a
        // repeated segment name is laid out only once.
        var textCache = new Dictionary<(string Text, Brush Brush), FormattedText>();

        foreach (var sepInfo in TokenizeMessage(content))
        {
            Brush? segBrush = sepInfo.Kind switch
            {
                SyntaxKind.SegmentName => namedBrush,
                SyntaxKind.HeaderSegmentName => headerSegmentBrush ?? namedBrush,
                _ => fieldSepBrush
            };
            // Tokens whose kind has no brush in the theme are dropped; for example, without a
            // separator brush only segment names are kept.
            if (segBrush == null) continue;

            segmentHighlights.Add(new RenderedSegment(
                sepInfo.Position,
                GetOrCreate(sepInfo.Text, segBrush)));
        }

        InvalidateVisual();

        // Captures typeface, font size and pixelsPerDip from the build, so a later font or DPI
        // change needs another SetSegmentHighlights call to take effect.
        FormattedText GetOrCreate(string text, Brush brush)
        {
            var key = (text, brush);
            if (!textCache.TryGetValue(key, out var cached))
            {
                cached = new FormattedText(
                    text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    brush,
                    pixelsPerDip
                );
                textCache[key] = cached;
            }
            return cached;
        }
    }

    /// <summary>
    /// Tokenizes the HL7 message for display highlighting (segment names and field separators).
    /// Positions are aligned to actual TextBox character indices, accounting for CRLF line endings.
    /// </summary>
    internal static List<SyntaxToken> TokenizeMessage(string content)
    {
        // Tokens are produced in ascending position order because lines are walked front to back
        // and columns left to right.
        var tokens = new List<SyntaxToken>();
        if (string.IsNullOrEmpty(content)) return tokens;

        // Starts with the separator that Hl7EncodingCharacters reports for the content; a later
        // message start can replace it.
        var fieldSeparator = Hl7EncodingCharacters.FromMessage(content).FieldSeparator;
        var fieldSeparatorText = fieldSeparator.ToString();

        var index = 0;
        while (index < content.Length)
        {
            var lineEnd = content.IndexOf('\n', index);
            if (lineEnd < 0) lineEnd = content.Length;
            var lineLength = lineEnd - index;

            // When a line is recognized by Hl7Parser.IsMessageStartAt as starting a message and
            // its fourth character differs from the current separator, that character is used from
            // then on, so content holding several messages can switch separators part way through.
            if (Hl7Parser.IsMessageStartAt(content.AsSpan(index, lineLength), 0) && content[index + 3] != fieldSeparator)
            {
                fieldSeparator = content[index + 3];
                fieldSeparatorText = fieldSeparator.ToString();
            }

            if (lineLength >= 3)
            {
                var c0 = content[index];
                var c1 = content[index + 1];
                var c2 = content[index + 2];

                // A line counts as a segment only if it starts with an upper-case letter followed
                // by two letters or digits. For "PID|1||X" starting at index 40 this yields PID at
                // 40 and separators at 43, 45 and 46.
                if (char.IsUpper(c0) && char.IsLetterOrDigit(c1) && char.IsLetterOrDigit(c2))
                {
                    var segName = content.Substring(index, 3);
                    tokens.Add(new SyntaxToken(index, segName,
                        HeaderSegmentNames.Contains(segName) ? SyntaxKind.HeaderSegmentName : SyntaxKind.SegmentName));

                    // Separators are collected only on lines that passed the segment-name test;
                    // other lines yield no tokens.
                    for (var col = index + 3; col < lineEnd; col++)
                    {
                        if (content[col] == fieldSeparator)
                        {
                            tokens.Add(new SyntaxToken(col, fieldSeparatorText, SyntaxKind.FieldSeparator));
                        }
                    }
                }
            }

            index = lineEnd + 1; // skip '\n'; '\r' remains in content, not evaluated for separators
        }

        return tokens;
    }

    /// <summary>Removes all segment/field syntax highlights.</summary>
    public void ClearSegmentHighlights()
    {
        segmentHighlights.Clear();
        // Unlike ClearAllHighlights, this also resets the recorded length, so OnRender does not
        // treat the next content as already tokenized.
        lastRenderedTextLength = -1;  // Force recreation on next content arrival
        InvalidateVisual();
    }

    /// <summary>
    /// Updates which highlight is treated as the "current" match, changing its color.
    /// </summary>
    public void SetCurrentMatchIndex(int index)
    {
        // No range check is made; an index that matches no span simply leaves every match in its
        // own brush.
        currentMatchIndex = index;
        InvalidateVisual();
    }

    /// <summary>Gets the total number of matches found.</summary>
    public int MatchCount => highlights.Count;

    /// <summary>Forces a visual refresh (useful when scrolling).</summary>
    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// Computes the top and bottom of the visible text area, accounting for padding and
    /// the horizontal scrollbar.
    /// </summary>
    private (double Top, double Bottom) GetViewportBounds()
    {
        // The bounds are in TextBox coordinates: from the top padding down to the height minus the
        // bottom padding.
        var padding = textBox.Padding;
        var top = padding.Top;
        var bottom = textBox.ActualHeight - padding.Bottom;

        // If a horizontal scrollbar is visible it occupies the bottom of the TextBox, so the visible
        // content ends above it.
        var sv = GetScrollViewer();
        if (sv is { ComputedHorizontalScrollBarVisibility: Visibility.Visible })
            bottom -= SystemParameters.HorizontalScrollBarHeight;

        return (top, bottom);
    }

    /// <summary>
    /// Schedules a single redraw on the dispatcher; repeated requests before it runs are coalesced.
    /// </summary>
    private void RequestRender()
    {
        // Many deferrals in one frame collapse into a single dispatcher callback; DeferredRender
        // clears the flag.
        if (renderPending) return;
        renderPending = true;
        // Loaded priority runs after layout passes, giving the TextBox time to produce character
        // rectangles before the next try.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(DeferredRender));
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (App.SuppressSyntaxHighlights)
        {
            // Measured from the time suppression began; a log entry is made only once suppression
            // has lasted longer than the logger's dedup window and highlights are waiting to draw.
            var suppressed = DateTime.UtcNow - App.SyntaxHighlightsSuppressedSinceUtc;
            if (highlights.Count > 0 || segmentHighlights.Count > 0)
            {
                if (suppressed > OnceLogger.DedupWindow)
                {
                    OnceLogger.LogOnce("AdornerRenderSuppressed",
                        $"Adorner Render skipped: SyntaxHighlights suppressed for {suppressed.TotalSeconds:F1}s.");
                }
            }
            return;
        }

        if (!textBox.IsVisible) return;

        // Nothing to draw: skip the viewport computation and text snapshot below.
        if (highlights.Count == 0 && segmentHighlights.Count == 0)
            return;

        var textLen = textBox.Text?.Length ?? 0;
        if (textLen == 0) return;

        // Text changed since the segment highlights were built; wait for them to be rebuilt.
        if (segmentHighlights.Count > 0 && textLen != lastRenderedTextLength)
        {
            DiagLog("TextLengthChanged",
                $"Text length changed to {textLen:N0} (segment highlights built for {lastRenderedTextLength:N0})");
            RequestRender();
            return;
        }

        if (textLen > 0)
        {
            // An empty rect for character 0 means the TextBox has not laid out its text yet, so
            // every later lookup would also fail; the render is retried after layout.
            var canary = textBox.GetRectFromCharacterIndex(0);
            if (canary.IsEmpty)
            {
                DiagLog("RenderIndexZeroEmpty", "Render deferred: character index 0 has no layout rect yet.");
                RequestRender();
                return;
            }
        }

        // Reached only when a frame actually draws, so DiagLog logs only after 100 deferrals in a
        // row with no successful render in between.
        renderDebugCount = 0;

        var sv = GetScrollViewer();
        var clipTop = 0d;
        var clipRight = textBox.ActualWidth;
        var clipBottom = textBox.ActualHeight;
        if (sv != null)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var origin = sv.TranslatePoint(new Point(0, 0), textBox);
            // Edges are snapped to whole device pixels. With origin.Y 2.1 at a DpiScaleY of 1.5:
            // 3.15 - 0.01 rounds up to 4 device pixels, giving a clipTop of 2.667. The 0.01
            // tolerance keeps a value already on a pixel edge from moving up a pixel.
            clipTop = Math.Ceiling(origin.Y * dpi.DpiScaleY - 0.01) / dpi.DpiScaleY;
            // When a scroll bar is visible the clip is cut to the ScrollViewer viewport so
            // highlights never paint over the bar.
            if (sv.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                clipRight = Math.Floor((origin.X + sv.ViewportWidth) * dpi.DpiScaleX + 0.01) / dpi.DpiScaleX;
            if (sv.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                clipBottom = Math.Floor((origin.Y + sv.ViewportHeight) * dpi.DpiScaleY + 0.01) / dpi.DpiScaleY;
        }

        var clipRect = new Rect(0, clipTop, clipRight, clipBottom - clipTop);
        dc.PushClip(new RectangleGeometry(clipRect));
        try
        {
            var (viewTop, viewBottom) = GetViewportBounds();

            // Character indices at the top-left and bottom-left of the visible area bound which
            // spans are worth a layout query.
            var charMin = textBox.GetCharacterIndexFromPoint(new Point(0, viewTop), snapToText: true);
            var charMax = textBox.GetCharacterIndexFromPoint(new Point(0, viewBottom), snapToText: true);
            if (charMin < 0) charMin = 0;
            // If the bottom lookup lands before the top one, the whole rest of the text is treated
            // as visible.
            if (charMax < charMin) charMax = textLen;
            // 200 extra characters cover the rest of the last partly visible line, whose left edge
            // alone marks its start. With charMax 1000 and 1050 characters of text, this gives
            // 1050.
            charMax = Math.Min(charMax + 200, textLen);

            DrawRegularHighlights(dc, textLen, charMin, charMax);
            if (segmentHighlights.Count > 0)
            {
                var background = textBox.Background ?? Brushes.Black;
                // clipTop is passed as the view top, so tokens starting above the clipped area are
                // counted as clipped rather than drawn.
                DrawCachedSegHighlights(dc, textLen, charMin, charMax, clipTop, viewBottom, background);
            }
        }
        finally
        {
            // Pops the clip pushed before the try, even if drawing throws.
            dc.Pop();
        }
    }

    /// <summary>
    /// Logs a diagnostic message only once the per-frame counter reaches its bound.
    /// </summary>
    private void DiagLog(string key, string message)
    {
        // The counter only grows here and is reset by a successful render or a new token build, so
        // the message is logged at the 100th call in a row, not at the first.
        renderDebugCount++;
        if (renderDebugCount == 100)
        {
            OnceLogger.LogOnce(key, message);
        }
    }

    private void DrawCachedSegHighlights(DrawingContext dc, int textLen, int charMin, int charMax, double viewTop, double viewBottom, Brush background)
    {
        // Selection is read per frame because the opaque background drawn under each token hides
        // the TextBox's own selection, which is painted back over it.
        var selStart = textBox.SelectionStart;
        var selLength = textBox.SelectionLength;
        var selEnd = selStart + selLength;
        var selBrush = selLength > 0 ? textBox.SelectionBrush : null;
        var selOpacity = textBox.SelectionOpacity;

        // Per-frame accounting (diagnostic)
        var candidates = 0;       // segs within the visible character range
        var skippedViewport = 0;  // off-screen vertically this frame
        var drawn = 0;
        var skippedHidden = 0;    // IsEmpty zero-size rect (char index invalid)
        var clipped = 0;          // rect starts above the visible top
        var rectFails = 0;        // exceptions while drawing
        double firstVisibleSegTop = double.NaN;
        string? lastRectFailMessage = null;

        foreach (var seg in segmentHighlights)
        {
            // Tokens are ascending, so those before the range are skipped and the loop ends at the
            // first one past it.
            if (seg.Position < charMin) continue;
            if (seg.Position > charMax) break;
            if (seg.Position >= textLen) continue;

            candidates++;
            try
            {
                var rect = textBox.GetRectFromCharacterIndex(seg.Position);
                if (rect.IsEmpty) { skippedHidden++; continue; }
                // The character range is padded, so each token is also checked against the
                // vertical view bounds.
                if (rect.Bottom < viewTop || rect.Top > viewBottom) { skippedViewport++; continue; }

                if (double.IsNaN(firstVisibleSegTop)) firstVisibleSegTop = rect.Top;

                // Clip check (will we actually paint the glyph?)
                if (rect.Top < viewTop) { clipped++; continue; }

                var highlightRect = new Rect(rect.Left, rect.Top, seg.CachedText.WidthIncludingTrailingWhitespace, rect.Height);
                // The TextBox background is painted under the token first so the TextBox's plain
                // glyph does not show through the colored one.
                dc.DrawRectangle(background, null, highlightRect);

                var segEnd = seg.Position + seg.CachedText.Text.Length;
                // Overlap test for half-open ranges: the token [Position, segEnd) is covered when
                // it starts before the selection end and ends after the selection start.
                if (selBrush != null && seg.Position < selEnd && segEnd > selStart)
                {
                    dc.PushOpacity(selOpacity);
                    dc.DrawRectangle(selBrush, null, highlightRect);
                    dc.Pop();
                }

                dc.DrawText(seg.CachedText, rect.TopLeft);
                drawn++;
            }
            catch (Exception edx)
            {
                rectFails++;
                if (lastRectFailMessage == null) lastRectFailMessage = AppLogger.Describe(edx);
            }
        }

        // Tokens that were in vertical view yet produced nothing; after three such frames in a row
        // a summary is logged once.
        var vpMisses = candidates - skippedViewport;
        if (vpMisses > 0 && drawn == 0)
        {
            viewportMissCount++;
            if (viewportMissCount == 3)
            {
                var summary =
                    $"{vpMisses} visible segment tokens drew nothing " +
                    $"({skippedHidden} hidden, {clipped} clipped). " +
                    $"viewTop={viewTop:F1} firstVisibleSegTop={(double.IsNaN(firstVisibleSegTop) ? "NaN" : firstVisibleSegTop.ToString("F1"))}" +
                    $" rectFails={rectFails}";
                var detail = lastRectFailMessage != null
                    ? " (last failure: " + lastRectFailMessage + ")"
                    : "";
                OnceLogger.LogOnce("SegmentHighlightMisses",
                    summary + detail + $". DPI={VisualTreeHelper.GetDpi(this).DpiScaleY:F1}");
            }
        }
        else if (drawn > 0)
        {
            // Any frame that draws resets the streak; a frame with no candidates in view leaves
            // the count unchanged.
            viewportMissCount = 0;
        }
    }

    private void DrawRegularHighlights(DrawingContext dc, int textLen, int charMin, int charMax)
    {
        for (var i = 0; i < highlights.Count; i++)
        {
            var highlight = highlights[i];
            var highlightStart = highlight.Position;
            var highlightEnd = highlightStart + highlight.Length;

            // Spans are ascending by start, so the loop stops at the first span starting past the
            // visible range; spans ending before it are skipped individually.
            if (highlightEnd < charMin) continue; // highlight ends before visible range
            if (highlightStart > charMax) break;  // highlight starts after visible range
            if (highlightStart >= textLen) continue;
            // The end is clamped so the end-index lookup stays within the text when it has shrunk
            // since the search ran.
            if (highlightEnd > textLen) highlightEnd = textLen;

            try
            {
                var startRect = textBox.GetRectFromCharacterIndex(highlightStart);
                var endRect = textBox.GetRectFromCharacterIndex(highlightEnd);

                if (startRect.IsEmpty || endRect.IsEmpty) continue;

                // Check if highlight is visible within TextBox
                if (startRect.Bottom < 0 || startRect.Top > textBox.ActualHeight) continue;

                // The current match is picked by list position, so after SetMultiHighlights the
                // index refers to the sorted order.
                var brush = i == currentMatchIndex
                    ? currentFieldBrush
                    : highlight.Brush;

                // Draw highlight rectangle
                // For multi-line highlights, this may need to be drawn as multiple rectangles
                if (Math.Abs(startRect.Top - endRect.Top) < 1)
                {
                    // Single line highlight
                    var highlightRect = new Rect(startRect.TopLeft, endRect.BottomRight);
                    dc.DrawRectangle(brush, null, highlightRect);
                }
                else
                {
                    // Multi-line highlight: draw character by character
                    DrawMultiLineHighlight(dc, highlightStart, highlightEnd, brush);
                }
            }
            catch
            {
                // Skip highlights whose layout cannot be resolved
            }
        }
    }

    /// <summary>
    /// Draw highlights that span multiple lines by drawing individual character rectangles.
    /// </summary>
    private void DrawMultiLineHighlight(DrawingContext dc, int start, int end, Brush? brush)
    {
        // Tracks the first index of the current visual line run, and currentY its top; -1 means no
        // run has started yet.
        var segmentStart = start;
        double currentY = -1;

        // The loop runs up to end inclusive so that reaching end closes the last run, which is
        // drawn from segmentStart to end - 1.
        for (var i = start; i <= end; i++)
        {
            try
            {
                var rect = textBox.GetRectFromCharacterIndex(
                    Math.Min(i, (textBox.Text?.Length ?? 1) - 1));
                if (rect.IsEmpty) continue;

                if (currentY < 0)
                {
                    currentY = rect.Top;
                    segmentStart = i;
                }
                else if (Math.Abs(rect.Top - currentY) > 1 || i == end)
                {
                    // Line wrap or end of highlight
                    var startRect = textBox.GetRectFromCharacterIndex(segmentStart);
                    var endIndex = Math.Max(segmentStart, i - 1);
                    var endRect = textBox.GetRectFromCharacterIndex(endIndex);

                    if (!startRect.IsEmpty && !endRect.IsEmpty)
                    {
                        var highlightRect = new Rect(
                            startRect.TopLeft,
                            endRect.BottomRight);
                        dc.DrawRectangle(brush, null, highlightRect);
                    }

                    currentY = rect.Top;
                    segmentStart = i;
                }
            }
            catch
            {
                // Skip problematic characters
            }
        }
    }

    // Cache header-segment HashSet once to avoid comparing string per line

    private static readonly HashSet<string> HeaderSegmentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "MSH", "EVN", "DSP", "OBX"
    };

    private void DeferredRender()
    {
        // The flag is cleared before invalidating so a render that defers again can schedule
        // another callback.
        renderPending = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Position and Length are character offsets into the content given to the search; a null Brush
    /// draws no fill.
    /// </summary>
    private record struct HighlightSpan(int Position, int Length, Brush? Brush);

    /// <summary>
    /// Position is the token's character index in the TextBox text, matching SyntaxToken.Position
    /// from the build.
    /// </summary>
    private record struct RenderedSegment(int Position, FormattedText CachedText);

    /// <summary>
    /// Positions count every character of the content, including '\r', so they line up with TextBox
    /// character indices.
    /// </summary>
    internal readonly record struct SyntaxToken(int Position, string Text, SyntaxKind Kind);

    /// <summary>
    /// Chooses which theme brush a token gets in SetSegmentHighlights; header names fall back to
    /// the segment-name brush.
    /// </summary>
    internal enum SyntaxKind
    {
        SegmentName,
        HeaderSegmentName,
        FieldSeparator
    }
}
