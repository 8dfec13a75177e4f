/*
 * Builds two exports of one structure comparison: a CSV string and a plain-text report. Both walk
 * the request's report type by type, and both use SelectDifferenceRows, so they show the same rows
 * when only differences are wanted. All wording comes from StructureCompareWording. Csv collects
 * 13-cell rows and hands them to CsvWriter.Build. Text writes through the private TextTableWriter,
 * which pads cells into columns, trims trailing spaces and ends every line with CRLF. WriteText
 * saves the finished text to disk.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

// Turns one Compare Message Structure run into the plain-text report and the CSV.

namespace WelviRo
{
    /// <summary>
    /// Holds no state, so each call builds its output from the request alone.
    /// </summary>
    public static class StructureCompareExport
    {
        public const string ReportTitle = "WelviRo — Message Structure Comparison";

        private const string SourceHeader = "Source";

        private const string CompareToHeader = "Compare To";

        internal const string NothingToCompareMessage = "Nothing to compare: neither side has a message with an MSH segment.";

        internal const string NoDifferencesMessage = "No differences: both sides have the same segments and fields.";

        /// <summary>
        /// The legend explains the brackets used in the row texts, and DifferencesHeading prints it
        /// above each row table.
        /// </summary>
        internal const string LegendText = "[ ]  not in every message      { }  repeats";

        /// <summary>
        /// The CSV's column titles, in order.
        /// </summary>
        public static readonly IReadOnlyList<string> CsvColumns =
            [
                "Type",
                "Kind",
                "Location",
                "Item",
                "Standard",
                SourceHeader,
                CompareToHeader,
                "Result",
                "Difference",
                "Source Message",
                "Compare To Message",
                "Source Note",
                "Compare To Note",
            ];

        internal static readonly string DifferencesHeading = "  " + LegendText;

        /// <summary>
        /// The comparison as CSV: one row for each trigger event found on one side only; for a trigger event on
        /// both sides, one row per envelope item of Kind "Envelope", then one per segment and per field.
        /// </summary>
        public static string Csv(StructureCompareExportRequest request)
        {
            // Rejects a null request before any row is built. Each row added below has exactly 13
            // cells, in the order of CsvColumns.
            ArgumentNullException.ThrowIfNull(request);
            List<IEnumerable<string>> rows = [];
            foreach (TypeComparison comparison in request.Report.Types)
            {
                string type = StructureCompareWording.TypeHeading(comparison);
                // A type present on one side gets a single row of Kind "Type". The count goes in
                // the side that has it and "none" in the other, and continue skips the envelope
                // and structure rows because there is nothing to pair.
                if (comparison.Sides != TypeSides.Both)
                {
                    bool onlySource = comparison.Sides == TypeSides.SourceOnly;
                    rows.Add([ type, "Type", string.Empty, string.Empty, string.Empty,
                        onlySource ? StructureCompareWording.Count(comparison.SourceMessages, "message") : "none",
                        onlySource ? "none" : StructureCompareWording.Count(comparison.CompareToMessages, "message"),
                        onlySource ? StructureCompareWording.Missing : StructureCompareWording.Missing,
                        StructureCompareWording.ComparedLine(comparison),
                        string.Empty, string.Empty, string.Empty, string.Empty ]);
                    continue;
                }

                // For a type on both sides, its envelope rows come first. They leave Standard,
                // Result and the four message and note columns empty.
                foreach (EnvelopeItem ride in StructureCompareWording.EnvelopeItems(comparison))
                    rows.Add([ type, "Envelope", ride.Location, ride.Name, string.Empty, ride.Source,
                        ride.CompareTo, string.Empty, ride.Sentence, string.Empty, string.Empty,
                        string.Empty, string.Empty ]);
                // This is the same selection the text report uses, so a CSV made with
                // DifferencesOnly lists exactly the rows the text shows.
                foreach (StructureDiffRow row in SelectDifferenceRows(comparison, request.DifferencesOnly))
                {
                    // Message cells are filled only when the row differs itself. A parent kept
                    // just for context gets empty message cells, but its notes are still written.
                    bool marked = row.HasOwnDifference;
                    rows.Add([ type,
                        StructureCompareWording.LevelWords(row.Level),
                        StructureCompareWording.Location(row),
                        StructureCompareWording.Name(row, RelevantReadAs(comparison, row)),
                        StructureCompareWording.TypeText(row),
                        StructureCompareWording.CountedStateText(row, row.Source),
                        StructureCompareWording.CountedStateText(row, row.CompareTo),
                        StructureCompareWording.ResultWords(row),
                        StructureCompareWording.DifferenceText(row, comparison),
                        marked ? StructureCompareWording.MessagesLine(row, row.Source) : string.Empty,
                        marked ? StructureCompareWording.MessagesLine(row, row.CompareTo) : string.Empty,
                        StructureCompareWording.NotesText(row.Source, comparison.SourceReadAs),
                        StructureCompareWording.NotesText(row.CompareTo, comparison.CompareToReadAs) ]);
                }
            }

            return CsvWriter.Build(CsvColumns, rows);
        }

        /// <summary>
        /// The comparison as a plain-text document: the two sides, then each trigger event found on both - its
        /// numbers, the envelope, the order of its segments and its rows.
        /// </summary>
        public static string Text(StructureCompareExportRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            StructureCompareReport report = request.Report;
            TextTableWriter writer = new();
            writer.AppendLine(ReportTitle);
            string feed = FeedDefinitionCapture.GetAppVersion();
            // The text from GetAppVersion is added after an em dash only when it is non-empty.
            writer.AppendLine($"Compared on {FormatTimestamp(request.ComparedAt)}" + (feed.Length > 0 ? $" — {feed}" : string.Empty));
            writer.AppendLine();
            // Each side's label row is followed by a facts row with a blank first cell, so the
            // facts line up under the chosen-side column.
            writer.AppendTable([
                ["Source", CapitalizeFirst(StructureCompareWording.SideChoice(request.Source))],
                [string.Empty, StructureCompareWording.SideFactsLine(report, compareToSide: false)],
                ["Compare To", CapitalizeFirst(StructureCompareWording.SideChoice(request.CompareTo))],
                [string.Empty, StructureCompareWording.SideFactsLine(report, compareToSide: true)],
            ]);
            writer.AppendLine();
            writer.AppendLine("HOW ONE MESSAGE IS SET DOWN AGAINST ANOTHER");
            writer.AppendLine(string.Empty);
            // With no types at all, the report stops here after the nothing-to-compare message and
            // leaves out the per-type sections and the closing notes.
            if (report.Types.Count == 0)
            {
                writer.AppendLine();
                writer.AppendLine(NothingToCompareMessage);
                return writer.ToString();
            }

            writer.AppendLine();
            writer.AppendLine("WHAT WAS FOUND");
            if (report.NoEventInCommon)
                writer.AppendLine("The two feeds share no message type. Matched by their own points instead.");
            // Wraps at 96 characters, the same width as the rules drawn with AppendRule.
            foreach (string line in Wrapped(StructureCompareWording.EventsLine(report), 96))
                writer.AppendLine(line);
            writer.AppendLine();
            writer.AppendLine("THE TRIGGER EVENTS, SIDE BY SIDE");
            // Lists every type, including one-sided ones. The empty first cell has width 0, so
            // FormatRow starts each line with its two-space gap, which indents the table by two
            // spaces.
            writer.AppendTable([.. report.Types.Select(type => new[]
            {
                string.Empty,
                StructureCompareWording.TypeChoice(type),
                StructureCompareWording.Summary(type),
            })]);
            // Only types found on both sides get a detailed section. One-sided types appear just
            // in the table above.
            foreach (TypeComparison comparison in report.Types.Where(type => type.Sides == TypeSides.Both))
            {
                writer.AppendLine();
                writer.AppendRule('=');
                writer.AppendLine(StructureCompareWording.TypeChoice(comparison));
                writer.AppendRule('=');
                writer.AppendLine(StructureCompareWording.Summary(comparison));
                foreach (string line in TypeSummaryLines(comparison))
                    writer.AppendLine(line);
                if (comparison.Sequence.Count > 0)
                {
                    writer.AppendLine();
                    writer.AppendLine("THE ORDER THE SEGMENTS COME IN");
                    List<string[]> order = [];
                    // Each wrapped pair becomes a Source row and a Compare To row, so the two
                    // sides stay stacked line by line. The underline row is added once, after all
                    // pairs.
                    foreach ((string above, string below) in WrapSequenceSlots(comparison, 96))
                    {
                        order.Add([string.Empty, SourceHeader, above]);
                        order.Add([string.Empty, CompareToHeader, below]);
                    }
                    order.Add([string.Empty, string.Empty, StructureCompareWording.SequenceUnderline]);
                    writer.AppendTable(order);
                }

                IReadOnlyList<StructureDiffRow> shown = SelectDifferenceRows(comparison, request.DifferencesOnly);
                writer.AppendLine();
                // RowsLine gets both the shown count and the total, so it can say how many rows
                // the filter kept.
                writer.AppendLine(StructureCompareWording.RowsLine(shown.Count, comparison.Rows.Count, request.DifferencesOnly));
                // When no rows are shown, CoverageNote tells a side with too few messages apart
                // from two sides that are really the same.
                if (shown.Count == 0)
                    writer.AppendLine(CoverageNote(comparison));
                else
                {
                    writer.AppendLine(DifferencesHeading);
                    writer.AppendLine();
                    WriteRows(writer, comparison, shown);
                }
            }

            writer.AppendLine();
            writer.AppendRule('-');
            writer.AppendLine("HOW THIS WAS MADE");
            foreach (string footnote in StructureCompareWording.HowItWasMade())
            {
                // A blank line goes before every footnote, including the first, which separates it
                // from the heading.
                writer.AppendLine();
                foreach (string line in Wrapped(footnote, 96))
                    writer.AppendLine(line);
            }

            return writer.ToString();
        }

        private static void WriteRows(TextTableWriter writer, TypeComparison comparison, IReadOnlyList<StructureDiffRow> rows)
        {
            // The whole grid is built first so the column widths cover the header and every row
            // before anything is written. The header is grid[0], so the row at index i is grid[i +
            // 1].
            List<string[]> grid = [];
            grid.Add([ string.Empty, "Location", "Item", "Name", SourceHeader, CompareToHeader, "Difference" ]);
            foreach (StructureDiffRow row in rows)
                grid.Add([ StructureRowView.MarkerText(StructureRowView.ClassifyRow(row)), new string(' ', row.Depth * 2) + StructureCompareWording.Location(row),
                    StructureCompareWording.Name(row, RelevantReadAs(comparison, row)), StructureCompareWording.TypeText(row),
                    StructureCompareWording.CountedStateText(row, row.Source), StructureCompareWording.CountedStateText(row, row.CompareTo),
                    StructureCompareWording.DifferenceText(row, comparison) ]);

            int[] widths = TextTableWriter.MeasureColumns(grid);
            writer.AppendLine(TextTableWriter.FormatRow(grid[0], widths));
            for (int i = 0; i < rows.Count; i++)
            {
                StructureDiffRow row = rows[i];
                writer.AppendLine(TextTableWriter.FormatRow(grid[i + 1], widths));
                // The indent under a row is the marker width, plus the two-space separator, plus
                // the row's own depth indent, plus two more spaces. For a marker width of 1 at
                // depth 2, that is 1+2+4+2 = 9 spaces, two past where the location starts.
                string continuation = new(' ', widths[0] + 2 + row.Depth * 2 + 2);
                foreach (string line in DifferenceMessageLines(comparison, row))
                    writer.AppendLine(continuation + line);
            }
        }

        /// <summary>The lines written under a row: the messages a difference of its own was seen in on each side, then each side's notes.</summary>
        internal static IEnumerable<string> DifferenceMessageLines(TypeComparison comparison, StructureDiffRow row)
        {
            // Message lines come only from rows with their own difference. An empty MessagesLine
            // result is skipped, so a side with nothing to list gets no label line.
            if (row.HasOwnDifference)
            {
                string source = StructureCompareWording.MessagesLine(row, row.Source);
                string compareTo = StructureCompareWording.MessagesLine(row, row.CompareTo);
                if (source.Length > 0)
                    yield return $"{SourceHeader}: " + source;
                if (compareTo.Length > 0)
                    yield return $"{CompareToHeader}: " + compareTo;
            }

            // Notes are written for every row, including parents kept only for context.
            foreach (string line in StructureCompareWording.NoteLines(row.Source, comparison.SourceReadAs))
                yield return $"{SourceHeader} note: " + line;
            foreach (string line in StructureCompareWording.NoteLines(row.CompareTo, comparison.CompareToReadAs))
                yield return $"{CompareToHeader} note: " + line;
        }

        internal static string CoverageNote(TypeComparison comparison)
        {
            // TooFewToCompare is checked first, so a type with too few messages is never described
            // as having no differences.
            if (!comparison.TooFewToCompare)
                return "No differences: both sides have the same segments and fields.";
            return "Too few messages on each side to compare them properly.";
        }

        /// <summary>
        /// All rows, or, when only differences are wanted, the rows with a difference of their own together with
        /// every row they are nested under.
        /// </summary>
        internal static IReadOnlyList<StructureDiffRow> SelectDifferenceRows(TypeComparison comparison, bool onlyShowDifferences)
        {
            IReadOnlyList<StructureDiffRow> rows = comparison.Rows;
            // Without the filter, the comparison's own list is returned as it is.
            if (!onlyShowDifferences)
                return rows;
            int[] parent = new int[rows.Count];
            List<int> open = [];
            // Rows come in nested order with a Depth, so a stack of open rows gives each row's
            // parent. For depths 0,1,2,1 the parents are -1,0,1,0: the last row pops the depth-2
            // and depth-1 entries, because Depth >= 1, and lands on row 0.
            for (int i = 0; i < rows.Count; i++)
            {
                while (open.Count > 0 && rows[open[^1]].Depth >= rows[i].Depth)
                    open.RemoveAt(open.Count - 1);
                parent[i] = open.Count > 0 ? open[^1] : -1;
                open.Add(i);
            }

            bool[] keep = new bool[rows.Count];
            // A parent always comes before its children, so walking backwards lets one pass push a
            // kept flag up the whole chain. If only the depth-2 row differs, rows 2, 1 and 0 are
            // kept and the last depth-1 row is dropped.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (rows[i].HasOwnDifference)
                    keep[i] = true;
                if (keep[i] && parent[i] >= 0)
                    keep[parent[i]] = true;
            }

            List<StructureDiffRow> shown = [];
            // Collecting in forward order keeps the original row order.
            for (int i = 0; i < rows.Count; i++)
                if (keep[i])
                    shown.Add(rows[i]);
            return shown;
        }

        /// <summary>
        /// The segment order of both sides as pairs of lines, each slot padded to the wider of its two texts so
        /// that they stay aligned, wrapped before a line would pass <paramref name="width"/>.
        /// </summary>
        internal static List<(string Above, string Below)> WrapSequenceSlots(TypeComparison comparison, int width)
        {
            List<(string Above, string Below)> lines = [];
            StringBuilder above = new();
            StringBuilder below = new();
            foreach (SequenceSlot slot in comparison.Sequence)
            {
                string top = StructureCompareWording.SlotText(slot, source: true);
                string bottom = StructureCompareWording.SlotText(slot, source: false);
                // Both texts are padded to the wider one, so the two builders always have the same
                // length and break at the same slot.
                int cell = Math.Max(top.Length, bottom.Length);
                // A break happens before a slot that would push the line past width. For width 10
                // and three 3-wide slots, "AAA BBB" is 7 long, and 7+1+3 = 11 is over 10, so the
                // third slot starts a new line. The first slot on a line is never moved, so a slot
                // wider than width still gets placed.
                if (above.Length > 0 && above.Length + 1 + cell > width)
                {
                    // TrimEnd drops the padding of the last slot on the line.
                    lines.Add((above.ToString().TrimEnd(), below.ToString().TrimEnd()));
                    above.Clear();
                    below.Clear();
                }

                if (above.Length > 0)
                {
                    above.Append(' ');
                    below.Append(' ');
                }

                above.Append(top.PadRight(cell));
                below.Append(bottom.PadRight(cell));
            }

            if (above.Length > 0)
                lines.Add((above.ToString().TrimEnd(), below.ToString().TrimEnd()));
            return lines;
        }

        /// <summary>The lines under a common event's summary: its envelope, the compared line, then its notes when there are any.</summary>
        internal static IEnumerable<string> TypeSummaryLines(TypeComparison comparison)
        {
            foreach (string line in StructureCompareWording.EnvelopeLines(comparison))
                yield return line;

            yield return StructureCompareWording.ComparedLine(comparison);

            string notes = StructureCompareWording.NotesLine(comparison);
            if (notes.Length > 0)
                yield return CapitalizeFirst(notes) + '.';
        }

        internal static VersionCode RelevantReadAs(TypeComparison comparison, StructureDiffRow row)
        {
            // A row with no source side takes the compare-to side's reading. Every other row takes
            // the source side's, even when both sides are present.
            if (row.Source == null)
                return comparison.CompareToReadAs;
            return comparison.SourceReadAs;
        }

        /// <summary>
        /// The invariant culture and a 24-hour pattern give the same text whatever the machine's
        /// culture is.
        /// </summary>
        internal static string FormatTimestamp(DateTime comparedAt) => comparedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        internal static string CapitalizeFirst(string text)
        {
            // An empty text comes back unchanged. Only the first character is changed, and the
            // invariant upper-casing keeps the result from depending on the current culture.
            if (text.Length != 0)
            {
                char first = char.ToUpperInvariant(text[0]);
                return string.Concat(new ReadOnlySpan<char>(in first), text.AsSpan(1));
            }

            return text;
        }

        /// <summary>Writes the report to the chosen path as UTF-8 with a byte order mark, so Notepad opens the em dash.</summary>
        public static void WriteText(string path, string text) => File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        /// <summary>Words on lines of at most <paramref name="width"/>, never splitting one.</summary>
        private static IEnumerable<string> Wrapped(string text, int width)
        {
            StringBuilder line = new();
            // Splitting on spaces and dropping empty entries turns runs of spaces into single
            // ones. A word longer than width still goes on a line of its own, and an empty text
            // yields no lines.
            foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                if (line.Length > 0)
                    line.Append(' ');
                line.Append(word);
            }

            if (line.Length > 0)
                yield return line.ToString();
        }

        private sealed class TextTableWriter
        {
            private readonly StringBuilder text = new();

            public void AppendLine(string line = "")
            {
                // Trimming means padded or empty lines never end in spaces. Every line ends with
                // CRLF whatever the platform.
                text.Append(line.TrimEnd()).Append("\r\n");
            }

            public void AppendRule(char character)
            {
                AppendLine(new string(character, 96));
            }

            public void AppendTable(IReadOnlyList<string[]> rows)
            {
                int[] widths = MeasureColumns(rows);
                foreach (string[] row in rows)
                    AppendLine(FormatRow(row, widths));
            }

            public static int[] MeasureColumns(IReadOnlyList<string[]> rows)
            {
                // The widths array is as long as the longest row, and shorter rows simply leave
                // the later widths as they are. Max fails on an empty list, and every caller here
                // passes at least one row.
                int[] widths = new int[rows.Max(row => row.Length)];
                foreach (string[] row in rows)
                {
                    for (int i = 0; i < row.Length; i++)
                        widths[i] = Math.Max(widths[i], row[i].Length);
                }

                return widths;
            }

            public static string FormatRow(string[] cells, int[] widths)
            {
                StringBuilder line = new();
                for (int i = 0; i < cells.Length; i++)
                {
                    if (i > 0)
                        line.Append("  ");
                    // The last cell is not padded, so lines carry no trailing spaces. Columns are
                    // always separated by two spaces.
                    line.Append(i == cells.Length - 1 ? cells[i] : cells[i].PadRight(widths[i]));
                }

                return line.ToString();
            }

            public override string ToString() => text.ToString();
        }
    }
}
