/*
 * Shows a read-only comparison report. The constructor stores the report, and Populate fills the
 * header texts, the verdict banner, the findings grid and, when any exist, the low-confidence
 * list. The findings grid is bound once to an observable collection that ApplyFilter clears and
 * refills whenever either check box is clicked, so filtering never changes the report. Both
 * exports read the whole report rather than the filtered rows. The PDF is built on a worker thread
 * and shown in a modal viewer, and the CSV is written to a chosen path and then opened with the
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ApiPayloads;
using Microsoft.Win32;

namespace WelviRo
{
    public partial class DefinitionComparisonWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards, which lets BuildPdfBytes use it
        /// from a worker thread without touching any control.
        /// </summary>
        private readonly ComparisonReport _report;
        /// <summary>
        /// Stays FindingsGrid's source for the window's lifetime; ApplyFilter replaces its contents
        /// instead of assigning a new list.
        /// </summary>
        private readonly ObservableCollection<FindingRow> _rows = new ObservableCollection<FindingRow>();

        public DefinitionComparisonWindow(ComparisonReport report)
        {
            InitializeComponent();
            WindowHelper.Attach(this);
            Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
            // Throws before Populate runs, so every later method can assume a non-null report.
            _report = report ?? throw new ArgumentNullException(nameof(report));

            // The source is set before Populate, so the first ApplyFilter fills a collection the
            // grid already shows.
            FindingsGrid.ItemsSource = _rows;
            Populate();
        }

        private void Populate()
        {
            BaselineNameText.Text = Display(_report.BaselineName);
            BaselineDetailText.Text = Pluralizer.FormatWithCount(_report.BaselineTotalMessages, "message", null) + " · captured " + LocalDate(_report.BaselineCapturedUtc);
            CandidateNameText.Text = Display(_report.CandidateName);
            CandidateDetailText.Text = Pluralizer.FormatWithCount(_report.CandidateTotalMessages, "message", null) + " · captured " + LocalDate(_report.CandidateCapturedUtc);

            // The verdict is set only here because it depends on the report alone; the list is
            // refreshed again whenever the filters change.
            ApplyVerdict();
            ApplyFilter();

            if (_report.LowConfidence.Count > 0)
            {
                LowConfidenceExpander.Visibility = Visibility.Visible;

                // Pluralized by hand: a count of 1 gives "1 rate change ignored…" and 3 gives "3
                // rate changes ignored…".
                LowConfidenceExpander.Header =
                    $"{_report.LowConfidence.Count.ToString("N0")} rate change" + (_report.LowConfidence.Count == 1 ? string.Empty : "s") +
                    " ignored because the baseline's observation count is below the " +
                    "minimum (" + Pluralizer.FormatWithCount(_report.Options.MinimumObservedCount, "time", null) + ")";

                // Ordinal sorting by message type, then path, makes the order independent of the
                // report's order and of culture rules; ToList gives the grid a fixed snapshot.
                LowConfidenceGrid.ItemsSource = _report.LowConfidence
                    .OrderBy(c => c.MessageType, StringComparer.Ordinal)
                    .ThenBy(c => c.ItemPath, StringComparer.Ordinal)
                    .Select(c => new LowConfidenceRow(c))
                    .ToList();
            }
        }

        private void ApplyVerdict()
        {
            if (_report.HasFailures)
            {
                VerdictBorder.Background = Brush("DangerBg", Colors.MistyRose);
                VerdictBorder.BorderBrush = Brush("DangerFg", Colors.Firebrick);
                VerdictText.Foreground = Brush("DangerFg", Colors.Firebrick);
                VerdictText.Text = _report.FailureCount == 1
                    ? "Failures exceed the threshold"
                    : $"{_report.FailureCount.ToString("N0")} failures exceed the threshold";
            }
            else
            {
                VerdictBorder.Background = Brush("SuccessBg", Colors.Honeydew);
                VerdictBorder.BorderBrush = Brush("SuccessFg", Colors.SeaGreen);
                VerdictText.Foreground = Brush("SuccessFg", Colors.SeaGreen);
                VerdictText.Text = "No failures";
            }

            VerdictDetailText.Foreground = Brush("MutedText", Colors.DimGray);
            // Every finding that isn't a failure counts as a warning, matching how FindingRow
            // shows any non-Fail severity as Warn; 5 findings with 2 failures give "3 warnings".
            var parts = new List<string>
            {
                (_report.Findings.Count - _report.FailureCount).ToString("N0") + " warnings",
                _report.UnchangedCount.ToString("N0") + " unchanged",
            };
            // Zero counts are left out of the detail line.
            if (_report.LowConfidenceCount > 0)
            {
                parts.Add(_report.LowConfidenceCount.ToString("N0") + " ignored as low-confidence");
            }
            if (_report.SuppressedByIgnoreCount > 0)
            {
                parts.Add(_report.SuppressedByIgnoreCount.ToString("N0") + " suppressed by ignore rules");
            }

            // The "0.#" format keeps at most one decimal: 2.5 gives "2.5 points", 1 gives "1
            // point" and 2 gives "2 points".
            parts.Add($"population tolerance {_report.Options.DropTolerancePoints:0.#} {(_report.Options.DropTolerancePoints == 1 ? "point" : "points")}");

            VerdictDetailText.Text = string.Join(" · ", parts);
        }

        private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

        private void ApplyFilter()
        {
            var failuresOnly = FailuresOnlyCheck.IsChecked == true;
            var hideAdditions = HideAdditionsCheck.IsChecked == true;

            // A finding is hidden if either active filter excludes it; with both boxes checked,
            // only failures that are not additions remain.
            var visible = _report.Findings.Where(f =>
            {
                if (failuresOnly && f.Severity != ComparisonSeverity.Fail)
                {
                    return false;
                }
                if (hideAdditions && IsAddition(f.Kind))
                {
                    return false;
                }
                return true;
            }).ToList();

            // Clearing and re-adding through the observable collection updates the bound grid
            // without rebinding it.
            _rows.Clear();
            foreach (var finding in visible)
            {
                _rows.Add(new FindingRow(finding));
            }

            // With nothing filtered out this reads "12 findings" or "1 finding"; otherwise it
            // reads "3 of 12".
            ShowingText.Text = visible.Count == _report.Findings.Count
                ? _report.Findings.Count.ToString("N0") + " finding" + (_report.Findings.Count == 1 ? string.Empty : "s")
                : $"{visible.Count.ToString("N0")} of {_report.Findings.Count.ToString("N0")}";

            // The message overlays the empty grid in the same cell and separates a report with no
            // findings from a filter that hides them all.
            if (visible.Count == 0)
            {
                NoFindingsText.Visibility = Visibility.Visible;
                NoFindingsText.Text = _report.Findings.Count == 0
                    ? "No differences were found between these two snapshots"
                    : "No findings match the current filter.";
            }
            else
            {
                NoFindingsText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Kinds where something appears only in the candidate, including a rise in population;
        /// "Hide additions" hides exactly these.
        /// </summary>
        private static bool IsAddition(ComparisonFindingKind kind) =>
            kind == ComparisonFindingKind.NewMessageType
            || kind == ComparisonFindingKind.NewSegment
            || kind == ComparisonFindingKind.NewField
            || kind == ComparisonFindingKind.PopulationIncreased;

        /// <summary>
        /// An event handler, so it is async void; every exception is caught here, so none escapes
        /// to the dispatcher.
        /// </summary>
        private async void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "Building PDF…";
            Mouse.OverrideCursor = Cursors.AppStarting;
            try
            {
                // BuildPdfBytes reads only the report, so it can run on the thread pool while the
                // window stays responsive; execution resumes on the UI thread after the await.
                byte[] pdfBytes = await Task.Run(BuildPdfBytes);

                StatusText.Text = "PDF ready";
                // Resetting the cursor before the modal viewer opens keeps the busy cursor off
                // while the viewer is shown; finally resets it again on the failure path.
                Mouse.OverrideCursor = null;
                new PdfViewerWindow(pdfBytes, SafeFileName(Display(_report.CandidateName) + " vs " + Display(_report.BaselineName) + ".pdf"), "Definition comparison — " + Display(_report.CandidateName)) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Export failed";
                MessageBox.Show(this, "Could not produce the definition comparison PDF.\n\n" + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export definition comparison to CSV",
                Filter = "CSV files (*.csv)|*.csv|All files|*.*",
                FileName = SafeFileName(Display(_report.CandidateName) + " vs " + Display(_report.BaselineName) + " - definition comparison.csv"),
            };
            // A cancelled or closed dialog returns false or null, and nothing is written.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // If writing throws, the file is not opened and the error is shown; if only
                // opening fails, OpenExternally logs it and the status still reads "CSV saved".
                CsvWriter.WriteFile(dialog.FileName, BuildCsv());
                StatusText.Text = "CSV saved";
                OpenExternally(dialog.FileName);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Export failed";
                MessageBox.Show(this, "Could not produce the comparison CSV.\n\n" + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs on a worker thread, called from ExportPdf_Click, so it must not touch any control.
        /// </summary>
        private byte[] BuildPdfBytes()
            => StructurePdfReportGenerator.GenerateComparisonReport(_report);

        /// <summary>
        /// Writes every finding regardless of the check boxes, then the low-confidence items, all
        /// under one shared header.
        /// </summary>
        private string BuildCsv()
        {
            var headers = new[]
            {
                "Severity", "Message type", "Path", "Item", "Kind",
                "Baseline rate", "Baseline count", "Candidate rate", "Candidate count",
                "Expectation", "Detail",
            };

            var rows = new List<IEnumerable<string>>();

            foreach (var finding in _report.Findings)
            {
                rows.Add(new[]
                {
                    finding.Severity == ComparisonSeverity.Fail ? "Fail" : "Warn",
                    finding.MessageType,
                    finding.ItemPath,
                    finding.ItemKind.ToString(),
                    FindingRow.KindLabel(finding.Kind),
                    Invariant(finding.BaselineRate),
                    finding.BaselineCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    Invariant(finding.CandidateRate),
                    finding.CandidateCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    finding.Expectation.ToString(),
                    finding.Summary,
                });
            }

            foreach (var item in _report.LowConfidence)
            {
                // Marked "Ignored", with the candidate count and expectation cells left empty so
                // the row keeps the same eleven columns as a finding.
                rows.Add(new[]
                {
                    "Ignored",
                    item.MessageType,
                    item.ItemPath,
                    item.ItemKind.ToString(),
                    FindingRow.KindLabel(item.WouldHaveBeen),
                    Invariant(item.BaselineRate),
                    item.BaselineCount.ToString(CultureInfo.InvariantCulture),
                    Invariant(item.CandidateRate),
                    string.Empty,
                    string.Empty,
                    $"The baseline observed this path {Pluralizer.FormatWithCount(item.BaselineCount, "time", null)}, below the minimum {_report.Options.MinimumObservedCount.ToString("N0")}, so a change there is merely noted and never fails.",
                });
            }

            return CsvWriter.Build(headers, rows);
        }

        /// <summary>
        /// The invariant culture keeps the decimal point fixed for CSV readers, and at most four
        /// decimals are kept with trailing zeros dropped: 0.25 gives "0.25", 1.0 gives "1" and null
        /// gives an empty cell.
        /// </summary>
        private static string Invariant(double? rate) => rate.HasValue ? rate.Value.ToString("0.####", CultureInfo.InvariantCulture) : string.Empty;

        private void OpenExternally(string path)
        {
            // UseShellExecute opens the file in the application the shell associates with it; a
            // failure is only logged, because the file is already saved.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { AppLogger.Warn("Could not launch the exported file: " + AppLogger.Describe(ex)); }
        }

        private static string SafeFileName(string name)
        {
            // Each character the platform forbids in file names becomes '-', so "ADT/A01 vs
            // base.csv" becomes "ADT-A01 vs base.csv"; the result is then cut to at most 150
            // characters.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '-');
            }
            return name.Length <= 150 ? name : name.Substring(0, 150);
        }

        /// <summary>
        /// Blank or null names become "(unnamed)" and others are trimmed, so "  Feed A " shows as
        /// "Feed A".
        /// </summary>
        private static string Display(string name) => string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name.Trim();

        /// <summary>
        /// Only values marked Utc are converted to local time; Local and Unspecified values are
        /// formatted unchanged.
        /// </summary>
        private static string LocalDate(DateTime utc) => (utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc).ToString("yyyy-MM-dd HH:mm");

        /// <summary>
        /// TryFindResource searches this window's resource chain and then the application
        /// resources; a missing key or a value that is not a brush yields a new solid brush of the
        /// fallback color.
        /// </summary>
        private Brush Brush(string key, Color fallback) => TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

        /// <summary>
        /// Adapter the findings grid binds to; every property is computed from the wrapped finding
        /// on each read.
        /// </summary>
        private sealed class FindingRow
        {
            private readonly ComparisonFinding _finding;

            public FindingRow(ComparisonFinding finding)
            {
                _finding = finding;
            }

            public string SeverityDisplay => _finding.Severity == ComparisonSeverity.Fail ? "Fail" : "Warn";
            public string MessageType => _finding.MessageType;
            public string ItemPath => _finding.ItemPath;
            public string KindDisplay => KindLabel(_finding.Kind);
            public string Summary => _finding.Summary;
            public string BaselineDisplay => Describe(_finding.BaselineRate, _finding.BaselineCount);
            public string CandidateDisplay => Describe(_finding.CandidateRate, _finding.CandidateCount);

            /// <summary>
            /// With neither value this gives "-", and with only a count it gives the count grouped,
            /// such as "1,234" in an English culture; a rate goes through PercentFormat and gains "
            /// (n=…)" when a count is present.
            /// </summary>
            private static string Describe(double? rate, long? count)
            {
                if (!rate.HasValue && !count.HasValue)
                {
                    return "-";
                }
                if (!rate.HasValue)
                {
                    return count.Value.ToString("N0");
                }
                return count.HasValue ? PercentFormat.Format(rate.Value) + " (n=" + count.Value.ToString("N0") + ")" : PercentFormat.Format(rate.Value);
            }

            /// <summary>
            /// Shared by both grids and the CSV; a kind without a case falls back to its enum name.
            /// </summary>
            public static string KindLabel(ComparisonFindingKind kind)
            {
                switch (kind)
                {
                    case ComparisonFindingKind.MissingMessageType:
                        return "Message type removed";
                    case ComparisonFindingKind.NewMessageType:
                        return "Message type added";
                    case ComparisonFindingKind.MissingSegment:
                        return "Segment removed";
                    case ComparisonFindingKind.NewSegment:
                        return "Segment added";
                    case ComparisonFindingKind.MissingField:
                        return "Item removed";
                    case ComparisonFindingKind.NewField:
                        return "Item added";
                    case ComparisonFindingKind.PopulationDropped:
                        return "Population dropped";
                    case ComparisonFindingKind.PopulationIncreased:
                        return "Population increased";
                    case ComparisonFindingKind.CardinalityChanged:
                        return "Cardinality changed";
                    default:
                        return kind.ToString();
                }
            }
        }

        /// <summary>
        /// Adapter for the low-confidence grid; the item always carries a baseline rate and count,
        /// so there is no "-" case as in FindingRow.
        /// </summary>
        private sealed class LowConfidenceRow
        {
            private readonly LowConfidenceItem _item;

            public LowConfidenceRow(LowConfidenceItem item)
            {
                _item = item;
            }

            public string MessageType => _item.MessageType;
            public string ItemPath => _item.ItemPath;
            public string KindDisplay => FindingRow.KindLabel(_item.WouldHaveBeen);
            public string BaselineDisplay => PercentFormat.Format(_item.BaselineRate) + " (n=" + Pluralizer.FormatWithCount(_item.BaselineCount, "message", null) + ")";
        }
    }
}
