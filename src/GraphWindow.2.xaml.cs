/*
 * Draws event counts over time as animated, theme-colored line charts for the series held by a
 * GraphViewModel. The constructor subscribes to the view model's DataUpdated and NoDataFound
 * events. Each DataUpdated stops any running animation, stores the target counts, and starts a
 * DispatcherTimer that grows every series from zero to its targets over half a second. Every tick
 * rebuilds the whole plot through RenderChart. _targetYsList, _currentYsList and
 * _animationProgress are shared by UpdateChartAnimated, AnimationTick and RenderChart, and are
 * matched to SelectedSeries by index.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ScottPlot;

namespace WelviRo
{
    public partial class GraphWindow : Window
    {
        /// <summary>
        /// Supplies SelectedSeries, ChartTitle and the two events that drive this window.
        /// </summary>
        private readonly GraphViewModel _vm;
        /// <summary>
        /// Replaced on every data update, and the previous timer is stopped first so two animations
        /// never write the same lists.
        /// </summary>
        private DispatcherTimer? _animationTimer;
        /// <summary>
        /// Final counts per series. RenderChart also reads it for the Y maximum, so the axis stays
        /// still while the values grow.
        /// </summary>
        private System.Collections.Generic.List<double[]>? _targetYsList;
        /// <summary>
        /// Values drawn on the current frame, each array the same length as its target.
        /// </summary>
        private System.Collections.Generic.List<double[]>? _currentYsList;
        /// <summary>
        /// Fraction of the animation completed, from 0 to 1.
        /// </summary>
        private double _animationProgress;
        /// <summary>
        /// In seconds; together with AnimationFps it gives 0.5 × 60 = 30 ticks per animation.
        /// </summary>
        private const double AnimationDuration = 0.5;
        private const int AnimationFps = 60;
        
        /// <summary>
        /// InitializeComponent must run before ConfigureChartStyle, because that method uses the
        /// WpfPlot1 control created by the XAML.
        /// </summary>
        public GraphWindow(GraphViewModel vm)
        {
            InitializeComponent();
            
            Loaded += (s, e) =>
            {
                App.ApplyCurrentTitleBarTheme(this);
            };

            _vm = vm;
            DataContext = vm;
            // Every data change restarts the animation from zero instead of redrawing at once.
            vm.DataUpdated += UpdateChartAnimated;
            vm.NoDataFound += OnNoDataFound;
            ConfigureChartStyle();
        }

        private void OnNoDataFound()
        {
            MessageBox.Show("No data exists for the selected date range. Please select a different date range.",
                "No Data Found", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Gives the empty plot its theme colors and draws it once, before any data arrives.
        /// </summary>
        private void ConfigureChartStyle()
        {
            // Initialize with theme colors
            var plot = WpfPlot1.Plot;
            ApplyChartTheme(plot);
            WpfPlot1.Refresh();
        }

        /// <summary>
        /// Sets background, label, tick, frame and grid colors from five resource brushes. It is
        /// called again after every Plot.Clear so each redraw keeps the current theme. Minor grid
        /// lines use the border color at half alpha so they stay lighter than major lines.
        /// </summary>
        private void ApplyChartTheme(ScottPlot.Plot plot)
        {
            // Get theme colors from current resource dictionary
            var cardBg = GetThemeColor("CardBackgroundBrush", "#FFFFFF");
            var primaryText = GetThemeColor("PrimaryTextBrush", "#424242");
            GetThemeColor("SecondaryTextBrush", "#616161");
            var borderColor = GetThemeColor("BorderBrush", "#E0E0E0");
            var surfaceBg = GetThemeColor("AlternateRowBrush", "#FAFAFA");
            
            // Set chart colors to match theme
            plot.FigureBackground.Color = Color.FromHex(cardBg);
            plot.DataBackground.Color = Color.FromHex(surfaceBg);
            
            plot.Axes.Bottom.Label.Text = "Time";
            plot.Axes.Left.Label.Text = "Event Count";
            
            plot.Axes.Bottom.Label.ForeColor = Color.FromHex(primaryText);
            plot.Axes.Left.Label.ForeColor = Color.FromHex(primaryText);
            plot.Axes.Bottom.TickLabelStyle.ForeColor = Color.FromHex(primaryText);
            plot.Axes.Left.TickLabelStyle.ForeColor = Color.FromHex(primaryText);
            
            plot.Axes.Bottom.FrameLineStyle.Color = Color.FromHex(borderColor);
            plot.Axes.Left.FrameLineStyle.Color = Color.FromHex(borderColor);
            plot.Axes.Top.FrameLineStyle.Color = Color.FromHex(borderColor);
            plot.Axes.Right.FrameLineStyle.Color = Color.FromHex(borderColor);
            
            plot.Axes.Bottom.MajorTickStyle.Color = Color.FromHex(borderColor);
            plot.Axes.Left.MajorTickStyle.Color = Color.FromHex(borderColor);
            plot.Axes.Bottom.MinorTickStyle.Color = Color.FromHex(borderColor);
            plot.Axes.Left.MinorTickStyle.Color = Color.FromHex(borderColor);
            
            plot.Grid.MajorLineColor = Color.FromHex(borderColor);
            plot.Grid.MinorLineColor = Color.FromHex(borderColor).WithAlpha(0.5);
        }

        /// <summary>
        /// Converts a SolidColorBrush resource to "#RRGGBB" and drops the alpha channel. For
        /// example, a brush with R=G=B=0x42 gives "#424242". A missing key, a brush of another
        /// type, or any exception returns the fallback.
        /// </summary>
        private string GetThemeColor(string resourceKey, string fallback)
        {
            try
            {
                if (Application.Current.Resources[resourceKey] is System.Windows.Media.SolidColorBrush brush)
                {
                    var color = brush.Color;
                    return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                }
            }
            catch
            {
                // Fallback to default
            }
            return fallback;
        }

        /// <summary>
        /// Null or empty text is ignored.
        /// </summary>
        private void AddEventType_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_vm.EventTypeToAdd))
            {
                _vm.AddEventTypeAsync(_vm.EventTypeToAdd);
            }
        }

        private void RemoveEventType_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the event type to remove. Other senders or tag types are
            // ignored.
            if (sender is Button btn && btn.Tag is string evt)
            {
                _vm.RemoveEventType(evt);
            }
        }

        private void StartCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a date resets the toggle button to unchecked.
            StartDateButton.IsChecked = false;
        }

        private void EndCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            EndDateButton.IsChecked = false;
        }

        private void UpdateChartAnimated()
        {
            // Stop any existing animation
            _animationTimer?.Stop();

            // With nothing selected there is nothing to animate, so the plot is cleared and shown
            // at once.
            if (_vm.SelectedSeries.Count == 0)
            {
                WpfPlot1.Plot.Clear();
                WpfPlot1.Refresh();
                return;
            }

            // Initialize target data for animation
            _targetYsList = new System.Collections.Generic.List<double[]>();
            _currentYsList = new System.Collections.Generic.List<double[]>();
            
            foreach (var serie in _vm.SelectedSeries)
            {
                // A series whose Data is null becomes an empty array, so every later loop can rely
                // on non-null arrays.
                var ys = serie.Data?.Select(d => (double)d.Count).ToArray() ?? Array.Empty<double>();
                _targetYsList.Add(ys);
                _currentYsList.Add(new double[ys.Length]); // Start at 0
            }

            // Check if all series have no data
            if (_targetYsList.All(arr => arr.Length == 0))
            {
                var plt = WpfPlot1.Plot;
                plt.Clear();
                ApplyChartTheme(plt);
                WpfPlot1.Refresh();
                return;
            }

            // Resetting here makes a new update restart from zero even if a previous animation
            // stopped halfway.
            _animationProgress = 0;
            
            // Start animation timer
            _animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000.0 / AnimationFps)
            };
            _animationTimer.Tick += AnimationTick;
            _animationTimer.Start();
        }

        private void AnimationTick(object? sender, EventArgs e)
        {
            // Guards against a tick that arrives before the lists exist. The timer is stopped so
            // it does not keep firing.
            if (_targetYsList == null || _currentYsList == null)
            {
                _animationTimer?.Stop();
                return;
            }

            // Each tick adds 1 / (0.5 × 60) = 1/30, so progress reaches 1 after about 30 ticks.
            _animationProgress += 1.0 / (AnimationDuration * AnimationFps);
            
            // Progress is clamped and the timer stopped, but this tick still renders, so the last
            // frame shows the exact target values.
            if (_animationProgress >= 1.0)
            {
                _animationProgress = 1.0;
                _animationTimer?.Stop();
            }

            // Apply ease-out cubic for smooth deceleration
            var easedProgress = 1 - Math.Pow(1 - _animationProgress, 3);

            // Update current values with easing
            for (int i = 0; i < _currentYsList.Count && i < _targetYsList.Count; i++)
            {
                // Both bounds are checked so mismatched lengths can never index past either array.
                for (int j = 0; j < _currentYsList[i].Length && j < _targetYsList[i].Length; j++)
                {
                    _currentYsList[i][j] = _targetYsList[i][j] * easedProgress;
                }
            }

            // Render current state
            RenderChart(_currentYsList);
        }

        /// <summary>
        /// Rebuilds the plot from scratch on every call, so nothing from the previous frame
        /// remains.
        /// </summary>
        private void RenderChart(System.Collections.Generic.List<double[]> ysList)
        {
            var plot = WpfPlot1.Plot;
            plot.Clear();
            
            // Apply theme colors
            ApplyChartTheme(plot);

            // Draws the themed empty plot when there is no selection or no values.
            if (_vm.SelectedSeries.Count == 0 || ysList == null || ysList.Count == 0)
            {
                WpfPlot1.Refresh();
                return;
            }

            // Get max value for Y-axis scaling
            double maxCount = 1;
            if (_targetYsList != null)
            {
                foreach (var arr in _targetYsList)
                {
                    if (arr != null && arr.Length > 0)
                    {
                        var arrMax = arr.Max();
                        if (arrMax > maxCount)
                            maxCount = arrMax;
                    }
                }
            }

            // Plot each event type as a line with a distinct color and fill
            for (int eventIndex = 0; eventIndex < _vm.SelectedSeries.Count && eventIndex < ysList.Count; eventIndex++)
            {
                var serie = _vm.SelectedSeries[eventIndex];
                var ys = ysList[eventIndex];
                
                // Series with no points are skipped, so the legend lists only series that are
                // drawn.
                if (serie.Data == null || serie.Data.Count == 0 || ys == null || ys.Length == 0)
                    continue;

                // X values are OLE Automation dates, which DateTimeTicksBottom later reads back as
                // date-time ticks.
                var xs = serie.Data.Select(d => d.Ts.ToOADate()).ToArray();
                var colorHex = serie.ColorHex;

                // Points are drawn only when timestamps and values pair up one to one.
                if (xs.Length == ys.Length && xs.Length > 0)
                {
                    // Create fill polygon by adding baseline points
                    var fillXs = new double[xs.Length + 2];
                    var fillYs = new double[ys.Length + 2];
                    
                    // Start at first x with 0
                    fillXs[0] = xs[0];
                    fillYs[0] = 0;
                    
                    // Copy actual data
                    Array.Copy(xs, 0, fillXs, 1, xs.Length);
                    Array.Copy(ys, 0, fillYs, 1, ys.Length);
                    
                    // End at last x with 0
                    fillXs[fillXs.Length - 1] = xs[xs.Length - 1];
                    fillYs[fillYs.Length - 1] = 0;
                    
                    // Add filled area first (so it appears behind the line)
                    var fillPlot = plot.Add.ScatterLine(fillXs, fillYs);
                    // The shape is filled down to Y = 0 at 25% alpha, with an invisible outline so
                    // only the shaded area shows.
                    fillPlot.FillY = true;
                    fillPlot.FillYValue = 0;
                    fillPlot.FillYColor = Color.FromHex(colorHex).WithAlpha(0.25);
                    fillPlot.Color = Colors.Transparent;
                    fillPlot.LineWidth = 0;
                    
                    // Add the main line on top
                    var linePlot = plot.Add.ScatterLine(xs, ys);
                    linePlot.Color = Color.FromHex(colorHex);
                    linePlot.LineWidth = 3;
                    
                    // Also add markers at each point for better visibility of individual data points
                    var markerPlot = plot.Add.Scatter(xs, ys);
                    markerPlot.LineWidth = 0;
                    markerPlot.MarkerSize = 8;
                    markerPlot.MarkerShape = MarkerShape.FilledCircle;
                    markerPlot.MarkerColor = Color.FromHex(colorHex);
                    
                    // Add to legend
                    markerPlot.LegendText = serie.EventType;
                }
            }

            // The bottom axis colors are set again after switching to date-time ticks so the axis
            // keeps the theme colors.
            plot.Axes.DateTimeTicksBottom();
            var primaryTextColor = GetThemeColor("PrimaryTextBrush", "#424242");
            var borderColor = GetThemeColor("BorderBrush", "#E0E0E0");
            plot.Axes.Bottom.TickLabelStyle.ForeColor = Color.FromHex(primaryTextColor);
            plot.Axes.Bottom.Label.ForeColor = Color.FromHex(primaryTextColor);
            plot.Axes.Bottom.MajorTickStyle.Color = Color.FromHex(borderColor);
            plot.Axes.Bottom.MinorTickStyle.Color = Color.FromHex(borderColor);
            
            plot.Title(_vm.ChartTitle);
            plot.Axes.Title.Label.ForeColor = Color.FromHex(primaryTextColor);
            
            // Show legend if multiple event types selected
            if (_vm.SelectedSeries.Count > 1)
            {
                plot.ShowLegend(Alignment.UpperRight);
                plot.Legend.FontSize = 12;
                var cardBg = GetThemeColor("CardBackgroundBrush", "#FFFFFF");
                plot.Legend.BackgroundColor = Color.FromHex(cardBg).WithAlpha(0.9);
                plot.Legend.FontColor = Color.FromHex(primaryTextColor);
            }
            
            // Set explicit Y-axis limits with padding
            var yMax = Math.Max(maxCount * 1.1, 1.0);
            plot.Axes.SetLimitsY(bottom: 0, top: yMax);
            // Only X is autoscaled, because Y was fixed just above.
            plot.Axes.AutoScaleX();
            
            WpfPlot1.Refresh();
        }
    }
}
