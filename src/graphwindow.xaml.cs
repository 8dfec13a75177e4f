/*
 * Hosts an animated chart of hourly message counts for the view model's selected series. Each
 * DataUpdated event runs UpdateChartAnimated, which stores the target counts per series, starts
 * zeroed copies and launches a 60 fps timer. On every tick AnimationTick scales the copies toward
 * the targets with a cubic ease-out and RenderChart redraws the whole plot. The context-menu
 * export entries wrap their action in ExportWithTitle, which adds a title and legend only for the
 * export. Every path that clears the plot shares _legendPanel, so a legend panel is never left
 * behind.
 */
using System.Windows;
using ScottPlot;
using ScottPlot.WPF;
using ScottPlot.Panels;
using ApiPayloads;
using App.Diagnostics;

namespace WelviRo
{
    public partial class GraphWindow : Window
    {
        private readonly GraphViewModel _vm;
        private System.Windows.Threading.DispatcherTimer _animationTimer;
        /// <summary>
        /// Holds the final counts per series, indexed in the same order as _vm.SelectedSeries; the
        /// y-axis is sized from these, not from the animated values.
        /// </summary>
        private List<double[]> _targetYsList;
        /// <summary>
        /// Holds the animated values drawn each frame; each array has the same length as its target
        /// array.
        /// </summary>
        private List<double[]> _currentYsList;
        private double _animationProgress = 0.0;
        private LegendPanel _legendPanel;
        /// <summary>
        /// Together with AnimationFps this gives 0.5 × 60 = 30 ticks per animation, each adding
        /// 1/30 to _animationProgress.
        /// </summary>
        private const double AnimationDuration = 0.5;
        private const int AnimationFps = 60;
        
        public GraphWindow(GraphViewModel vm)
        {
            InitializeComponent();
            WindowHelper.EnableDarkTitleBar(this);
            WindowHelper.InitializePlot(WpfPlot1);

            // Apply title bar theme when window is shown
            Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
            
            _vm = vm;
            DataContext = vm;
            
            // Every data refresh restarts the grow-in animation from zero.
            vm.DataUpdated += UpdateChartAnimated;
            
            ConfigureChartStyle();
            
            // If the control's menu is not a WpfPlotMenu, the constructor stops here and the
            // default menu stays as it is.
            if (WpfPlot1.Menu is not WpfPlotMenu menu) return;
            
            // Removes the default entries, so only the four below appear.
            menu.Clear();
            
            // Opens the save-image dialog while the title and legend are temporarily on the plot.
            menu.Add("Save Image", plot => ExportWithTitle(plot, () => menu.OpenSaveImageDialog(plot)));
            
            // Copies the plot image, with title and legend, to the clipboard.
            menu.Add("Copy to Clipboard", plot => ExportWithTitle(plot, () => WpfPlotMenu.CopyImageToClipboard(plot)));
            
            menu.Add("Autoscale All Axes", c => menu.Autoscale(c));
            menu.Add("Open Plot in New Window", c => menu.OpenInNewWindow(c));
        }
        
        /// <summary>
        /// Runs an export with the chart title and legend shown for its duration.
        /// </summary>
        private void ExportWithTitle(Plot plot, System.Action export)
        {
            // True only when no legend is on the plot now (zero or one series), so the finally
            // block removes only a legend it added itself and leaves a multi-series legend in
            // place.
            bool createdLegend = _legendPanel == null;
            try
            {
                plot.Title(_vm.ChartTitle);
                plot.Axes.Title.Label.ForeColor = ScottPlot.Color.FromHex(
                    PlotHelper.GetResourceColorHex("ForegroundBrush", "#E0E0E0"));
                
                if (createdLegend)
                {
                    ShowLegendAbove(plot);
                }
                
                // A failure here is logged and shown to the user instead of being thrown; the
                // finally block still removes the title and any temporary legend.
                export();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Chart export failed" + AppLogger.Describe(ex));
                MessageBox.Show(this, $"Export failed: {ex.Message}", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The title is only meant to be visible in exported images, so it is cleared
                // whether or not the export succeeded.
                plot.Title(string.Empty);
                if (createdLegend && _legendPanel != null)
                {
                    plot.Axes.Remove(_legendPanel);
                    _legendPanel = null;
                    plot.HideLegend();
                }
                WpfPlot1.Refresh();
            }
        }

        private void ShowLegendAbove(Plot plot)
        {
            // The returned panel is kept so that ClearPlot and ExportWithTitle can remove it
            // later; RenderChart calls this on every frame after ClearPlot has removed the
            // previous panel.
            _legendPanel = plot.ShowLegend(Edge.Top);
            plot.Legend.Orientation = Orientation.Horizontal;
            plot.Legend.FontSize = 12;
            // Theme-aware legend colors
            plot.Legend.BackgroundColor = ScottPlot.Color.FromHex(
                PlotHelper.GetResourceColorHex("InputBackgroundBrush", "#2D2D30")).WithAlpha(0.9);
            plot.Legend.FontColor = ScottPlot.Color.FromHex(
                PlotHelper.GetResourceColorHex("ForegroundBrush", "#E0E0E0"));
        }
        
        private void ConfigureChartStyle()
        {
            var plot = WpfPlot1.Plot;
            PlotHelper.ApplyPlotTheme(plot, null, null);
            WpfPlot1.Refresh();
        }

        private void AddEventType_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_vm.EventTypeToAdd))
            {
                _ = _vm.AddEventTypeAsync(_vm.EventTypeToAdd);
            }
        }

        private void RemoveEventType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is string eventType)
            {
                _vm.RemoveEventType(eventType);
            }
        }

        private void StartCalendar_SelectedDatesChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Close the popup when date is selected
            StartDateButton.IsChecked = false;
        }

        private void EndCalendar_SelectedDatesChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Close the popup when date is selected
            EndDateButton.IsChecked = false;
        }

        #region Smooth Animation Methods
        
        private void UpdateChartAnimated()
        {
            // Stops any running animation so that two timers never write to the shared arrays at
            // once.
            _animationTimer?.Stop();
            
            if (_vm.SelectedSeries.Count == 0)
            {
                var plotEmpty = WpfPlot1.Plot;
                ClearPlot(plotEmpty);
                WpfPlot1.Refresh();
                return;
            }
            
            _targetYsList = new List<double[]>();
            _currentYsList = new List<double[]>();

            foreach (var series in _vm.SelectedSeries)
            {
                // A series with null Data becomes an empty array, so the index stays aligned with
                // SelectedSeries.
                var data = series.Data?.Select(d => (double)d.Count).ToArray() ?? Array.Empty<double>();
                _targetYsList.Add(data);
                // The zero-filled copy is what makes the curves grow up from the x-axis.
                _currentYsList.Add(new double[data.Length]);
            }
            
            // When every selected series is empty, the plot is drawn once, blank and themed, and
            // no timer is started.
            if (_targetYsList.All(c => c.Length == 0))
            {
                var plot = WpfPlot1.Plot;
                ClearPlot(plot);
                PlotHelper.ApplyPlotTheme(plot, null, null);
                WpfPlot1.Refresh();
                return;
            }

            _animationProgress = 0.0;
            _animationTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000.0 / AnimationFps)
            };
            _animationTimer.Tick += AnimationTick;
            _animationTimer.Start();
        }
        
        private void AnimationTick(object? sender, EventArgs e)
        {
            if (_targetYsList == null || _currentYsList == null)
            {
                _animationTimer?.Stop();
                return;
            }
            
            // Progress can overshoot 1.0 through floating-point rounding, so the check below
            // clamps it and stops the timer on the final frame.
            _animationProgress += 1.0 / (AnimationDuration * AnimationFps);
            
            if (_animationProgress >= 1.0)
            {
                _animationProgress = 1.0;
                _animationTimer?.Stop();
            }
            
            // Cubic ease-out: at progress 0.5 the factor is 1 − 0.5³ = 0.875, so halfway through
            // the animation the curves are at 87.5% of their final height.
            double easeOut = 1.0 - Math.Pow(1.0 - _animationProgress, 3);
            
            for (int s = 0; s < _currentYsList.Count && s < _targetYsList.Count; s++)
            {
                for (int j = 0; j < _currentYsList[s].Length && j < _targetYsList[s].Length; j++)
                {
                    // Each frame is computed from the target, not added to the previous frame, so
                    // a skipped tick causes no drift.
                    _currentYsList[s][j] = _targetYsList[s][j] * easeOut;
                }
            }
            
            RenderChart(_currentYsList);
        }
        
        /// <summary>
        /// Rebuilds the whole plot on every frame: it clears the plot, reapplies the theme, then
        /// redraws the series, the empty-hour marks, the axis style, the legend and the limits.
        /// </summary>
        private void RenderChart(List<double[]> ysList)
        {
            var plot = WpfPlot1.Plot;
            ClearPlot(plot);
            PlotHelper.ApplyPlotTheme(plot, null, null);
            
            if (_vm.SelectedSeries.Count == 0 || ysList == null || ysList.Count == 0)
            {
                WpfPlot1.Refresh();
                return;
            }
            
            // The y maximum starts at 1.0 and is taken from the targets, so the axis stays fixed
            // while values animate and an all-zero series still has a visible range.
            double yMax = 1.0;
            if (_targetYsList != null)
            {
                foreach (var data in _targetYsList)
                {
                    if (data != null && data.Length > 0)
                    {
                        double max = data.Max();
                        if (max > yMax) yMax = max;
                    }
                }
            }
            
            for (int i = 0; i < _vm.SelectedSeries.Count && i < ysList.Count; i++)
            {
                var series = _vm.SelectedSeries[i];
                double[] ys = ysList[i];
                
                if (series.Data == null || series.Data.Count == 0 || ys == null || ys.Length == 0) 
                    continue;
                    
                // X values are OLE Automation dates, which the date axis style expects.
                double[] xs = series.Data.Select(d => d.Time.ToOADate()).ToArray();
                // Falls back to the animated values if no target array exists at this index.
                double[] targetYs = (_targetYsList != null && i < _targetYsList.Count) ? _targetYsList[i] : ys;
                PlotHelper.PlotFilledSeries(plot, xs, ys, targetYs, series.ColorHex, series.EventType);
            }
            
            // Adds 10% headroom: a peak of 40 messages gives a limit of 44.
            double yMargin = yMax * 1.1;
            double yMaxFinal = Math.Max(yMargin, 1.0);
            // Marks the view model's empty hours as dashed ranges reaching the same height as the
            // series.
            PlotHelper.PlotDashedHourRanges(plot, _vm.EmptyHours, yMaxFinal, "#808080");
            PlotHelper.ApplyDateAxisStyle(plot);
            // A legend is shown only when more than one series must be told apart.
            if (_vm.SelectedSeries.Count > 1)
            {
                ShowLegendAbove(plot);
            }
            else
            {
                plot.HideLegend();
            }
            
            PlotHelper.SetSymmetricYLimits(plot, yMaxFinal);
            plot.Axes.AutoScaleX();
            
            WpfPlot1.Refresh();
        }
        
        /// <summary>
        /// The legend panel lives in plot.Axes rather than with the plottables, so it is removed
        /// separately and the stored reference is reset.
        /// </summary>
        private void ClearPlot(Plot plot)
        {
            plot.Clear();
            if (_legendPanel != null)
            {
                plot.Axes.Remove(_legendPanel);
                _legendPanel = null;
            }
        }
        
        #endregion
    }
}
