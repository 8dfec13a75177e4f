/*
 * Shows a feed profile view model and hands clicks on type and facility rows, the Clear buttons,
 * Refresh and the filter action to that view model's async methods. Failures are logged so they
 * never escape the async void handlers. Each change to the Hours collection queues one
 * background-priority render, which parses every bucket key into a time, caches the result in
 * _volume and plots it. Mouse moves and clicks on the chart read that same cache. A cancellation
 * source supplies the token for every load, and closing cancels and disposes it, then disposes the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ApiPayloads;
using App.Diagnostics;
using ScottPlot;
using ToolTip = System.Windows.Controls.ToolTip;

namespace WelviRo;

public partial class FeedProfileWindow : Window
{
    /// <summary>
    /// The token is shared by the first load and by Refresh, so closing the window signals any load
    /// still running.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly FeedProfileViewModel _vm;
    /// <summary>
    /// Holds the hour buckets whose key parsed to a time, in Hours order. Each render replaces it,
    /// and the tooltip and timeline code read it, so it reflects the last render rather than the
    /// live collection.
    /// </summary>
    private List<(DateTime Key, long Count, bool IsGap, string Label)> _volume = [];
    private readonly ToolTip _volumeTip = new();
    /// <summary>
    /// Stays true while a render is posted but not yet run, so a burst of CollectionChanged events
    /// produces one redraw.
    /// </summary>
    private bool _volumeQueued;
    /// <summary>
    /// Blocks a second timeline from opening while one is initializing or shown.
    /// </summary>
    private bool _openingTimeline;

    public FeedProfileWindow(FeedProfileViewModel vm)
    {
        InitializeComponent();
        WindowHelper.ApplyTitleBarTheme(this);
        WindowHelper.ConfigurePlot(VolumePlot);
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        DataContext = _vm;

        // Pan and zoom are off so a click on the chart opens the timeline instead of moving the
        // axes.
        VolumePlot.UserInputProcessor.Disable();
        VolumePlot.ToolTip = _volumeTip;
        _vm.Hours.CollectionChanged += (_, _) => QueueVolumeRender();
        // Draws once now for hours already present before any change event fires.
        QueueVolumeRender();

        Loaded += async (_, _) =>
        {
            App.ApplyCurrentTitleBarTheme(this);
            // The first load passes reset: false, while Refresh passes true.
            try { await _vm.LoadAsync(_cts.Token, reset: false); }
            catch (Exception ex) { AppLogger.Warn("Feed profile: initial load failed — " + AppLogger.Describe(ex)); }
        };
        Closed += async (_, _) =>
        {
            // Cancel is wrapped so a failure there cannot skip the dispose calls after it;
            // DisposeAsync failures are dropped because the window is already closed.
            try { _cts.Cancel(); } catch { }
            _cts.Dispose();
            try { await _vm.DisposeAsync(); } catch { }
        };
    }

    private async void ProfileRow_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // The clicked grid's DataContext is the ProfileRow from the shared template; rows of
            // any other kind are ignored.
            if (sender is FrameworkElement { DataContext: ProfileRow row } &&
                DataContext is FeedProfileViewModel vm)
            {
                if (row.Kind == StatsFilterKind.MessageType)
                    await vm.ToggleTypeAsync(row);
                else if (row.Kind == StatsFilterKind.SendingFacility)
                    await vm.ToggleFacilityAsync(row);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Feed profile: row filter failed — " + AppLogger.Describe(ex));
        }
    }

    private async void ClearTypeSelection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is FeedProfileViewModel vm)
                await vm.ClearTypeSelectionAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Feed profile: clear Type selection failed — " + AppLogger.Describe(ex));
        }
    }

    private async void FilterMessages_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // This is the same flag the button's IsEnabled is bound to, checked again so the
            // filter never runs while it is false.
            if (!_vm.CanFilterMessageList)
                return;

            // The task is captured before Close so the filter starts first; awaiting it afterwards
            // still routes its failure to the log.
            Task filter = _vm.FilterMessageListAsync();
            Close();
            await filter;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Feed profile: Filter Message List failed — " + AppLogger.Describe(ex));
        }
    }

    private async void ClearFacilitySelection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is FeedProfileViewModel vm)
                await vm.ClearFacilitySelectionAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Feed profile: clear Sending facilities failed — " + AppLogger.Describe(ex));
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FeedProfileViewModel vm)
            return;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export feed profile",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = vm.ExportFileName,
            AddExtension = true,
            OverwritePrompt = true
        };
        // ShowDialog returns false or null on cancel, and then nothing is written.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Every row has five cells in header order, with empty strings filling unused cells; a
            // gap bucket, for example, becomes Time, its label, count, share and Idle.
            var rows = new List<IEnumerable<string>>
            {
                (["Overview", vm.Headline, CsvWriter.Number(vm.TotalMessages), "", ""]),
            };
            if (!string.IsNullOrEmpty(vm.GapSummary))
                rows.Add(["Overview", vm.GapSummary, "", "", ""]);
            foreach (var row in vm.MessageTypes)
                rows.Add(["Message type", row.Value, CsvWriter.Number(row.Count),
                    CsvWriter.Percent(row.Share), ""]);
            foreach (var row in vm.SendingFacilities)
                rows.Add(["Sending facility", row.Value, CsvWriter.Number(row.Count),
                    CsvWriter.Percent(row.Share), ""]);
            foreach (var row in vm.Segments)
                rows.Add(["Segment", row.Segment, CsvWriter.Number(row.Messages),
                    CsvWriter.Percent(row.Share), row.RepeatText]);
            foreach (var bucket in vm.Hours)
                rows.Add(["Time", bucket.Label, CsvWriter.Number(bucket.Count),
                    CsvWriter.Percent(bucket.Share),
                    bucket.IsGap ? "Idle" : ""]);

            var csv = CsvWriter.Build(
                ["Section", "Name", "Messages", "Share", "Notes"], rows);
            CsvWriter.WriteFile(dlg.FileName, csv);
            vm.SetStatusForExport(dlg.FileName);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Feed profile: export failed", ex);
            MessageBox.Show(this, "Could not export the feed profile: " + ex.Message,
                "Export feed profile", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void QueueVolumeRender()
    {
        if (_volumeQueued)
            return;

        _volumeQueued = true;
        // Background priority lets pending layout and input run first, so several changes in one
        // pass share a single redraw.
        Dispatcher.BeginInvoke(RenderVolume, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RenderVolume()
    {
        // The flag is cleared before drawing, so a change raised during the render queues a new
        // one instead of being lost.
        _volumeQueued = false;
        try
        {
            // Buckets that TryParseHour cannot turn into a time are dropped, so _volume can be
            // shorter than Hours.
            _volume = _vm.Hours
                .Select(h => (Key: (DateTime?)FeedProfileViewModel.TryParseHour(h.Key), h.Count, h.IsGap, h.Label))
                .Where(v => v.Key != null)
                .Select(v => (v.Key!.Value, v.Count, v.IsGap, v.Label))
                .ToList();

            Plot plot = VolumePlot.Plot;
            plot.Clear();
            PlotHelper.ApplyPlotTheme(plot, null, null);
            // When no hour can be plotted, the chart collapses and the timeline button is
            // disabled, matching the early return in OpenTimeline.
            OpenTimelineButton.IsEnabled = _volume.Count > 0;
            VolumePlot.Visibility = _volume.Count > 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

            if (_volume.Count > 0)
            {
                // Times are plotted as OLE Automation dates, the same unit the tooltip compares
                // against the mouse X coordinate.
                double[] xs = _volume.Select(v => v.Item1.ToOADate()).ToArray();
                double[] ys = _volume.Select(v => (double)v.Count).ToArray();
                PlotHelper.PlotFilledSeries(plot, xs, ys, ys, "Messages", null);

                // This adds 10% headroom above the tallest bucket, with a floor of 1 for an
                // all-zero feed; a peak of 50 gives yMax 55, and the dashed gap ranges reach that
                // height.
                double yMax = Math.Max(ys.Max() * 1.10, 1);
                PlotHelper.PlotDashedHourRanges(
                    plot,
                    _volume.Where(v => v.IsGap).Select(v => v.Item1).ToList(),
                    yMax,
                    null);
                PlotHelper.ApplyDateAxisStyle(plot);

                plot.Axes.Right.MinimumSize = 30;
                plot.HideLegend();
                PlotHelper.SetSymmetricYLimits(plot, yMax);
                plot.Axes.AutoScaleX();
            }
            VolumePlot.Refresh();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Feed volume chart: render failed — " + AppLogger.Describe(ex));
        }
    }

    private void VolumePlot_MouseMove(object sender, MouseEventArgs e)
    {
        if (_volume.Count == 0)
        {
            _volumeTip.Content = null;
            return;
        }

        var p = e.GetPosition(VolumePlot);
        // GetPosition returns device-independent units, and multiplying by DisplayScale gives the
        // pixels GetCoordinates expects, so the tooltip stays aligned on scaled displays.
        float scale = VolumePlot.DisplayScale;
        Coordinates mouse = VolumePlot.Plot.GetCoordinates(new Pixel(p.X * scale, p.Y * scale));

        // Picks the bucket closest on the X axis and ignores the vertical position.
        var nearest = _volume.MinBy(v => Math.Abs(v.Key.ToOADate() - mouse.X));
        // Gap and zero-count buckets both read as idle; a count of 1 gets the singular wording.
        string count = nearest.IsGap || nearest.Count == 0
            ? "idle — nothing arrived"
            : $"{nearest.Count:N0} {(nearest.Count == 1 ? "msg in the feed" : "msgs in the feed")}";
        _volumeTip.Content = $"{nearest.Label}  —  {count}{Environment.NewLine}click to open the Feed Timeline";
    }

    private void VolumePlot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => OpenTimeline();
    private void OpenTimeline_Click(object sender, RoutedEventArgs e) => OpenTimeline();

    /// <summary>
    /// Builds the graph view model from this one and initializes it before showing it as a modal
    /// dialog owned by this window. Failures are caught here and shown to the user.
    /// </summary>
    private async void OpenTimeline()
    {
        if (_volume.Count == 0 || _openingTimeline)
            return;

        // The flag stays set until the modal dialog closes, so repeat clicks are ignored.
        _openingTimeline = true;
        try
        {
            var vm = _vm.CreateGraphViewModel();
            var graph = new GraphWindow(vm) { Owner = this };
            await vm.InitializeAsync();
            graph.ShowDialog();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Feed volume chart: open timeline failed — " + AppLogger.Describe(ex));
            MessageBox.Show(this, "Could not open the Feed Timeline: " + ex.Message,
                "Volume chart", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _openingTimeline = false;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Handling Escape in the preview phase stops the focused control from also reacting to
            // it.
            e.Handled = true;
            Close();
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Refresh is skipped while a load runs, and the button is re-enabled in finally even when
        // the load fails or is cancelled.
        if (_vm.IsBusy)
            return;

        RefreshButton.IsEnabled = false;
        try
        {
            await _vm.LoadAsync(_cts.Token, reset: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Feed profile: refresh failed — " + AppLogger.Describe(ex));
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }
}
