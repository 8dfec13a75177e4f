/*
 * Themes ScottPlot charts from the running WPF application's brush resources and draws the
 * overlays used for hourly activity. Every colour goes through GetResourceColorHex, which reads a
 * SolidColorBrush by key and falls back to a given hex string, so charts still render when no
 * resource is found. PlotFilledSeries draws an area, a line and markers. PlotDashedHourRanges
 * draws the runs from GroupConsecutiveHours in a thin band below zero; that band is only visible
 * when SetSymmetricYLimits is called with the same maxY, since both take its height from
 * ComputeBandOffset.
 */
using System.Windows.Media;
using ScottPlot;
using LangG = WelviRo.Properties.Strings;

namespace App.Diagnostics;

/// <summary>
/// Shared theming helpers for WPF/ScottPlot charts. Theme-token resolution, axis styling, and custom series overlays live here.
/// </summary>
internal static class PlotHelper
{
    public const string PrimaryAccentHex = "#2196F3";

    /// <summary>
    /// Converts a WPF brush resource to a hex colour string for ScottPlot, or returns the fallback.
    /// </summary>
    public static string GetResourceColorHex(string resourceKey, string fallbackHex)
    {
        // Any failure while reading the resource ends in the fallback, as does a missing key or a
        // brush that is not a SolidColorBrush.
        try
        {
            SolidColorBrush? brush = global::System.Windows.Application.Current?.Resources[resourceKey] as SolidColorBrush;
            if (brush != null)
            {
                global::System.Windows.Media.Color color = brush.Color;
                // Alpha is dropped, and each channel becomes two uppercase hex digits after the
                // Resources2.UiStrings.arC() prefix, so R=33, G=150, B=243 gives 2196F3.
                return $"{Resources2.UiStrings.arC()}{color.R:X2}{color.G:X2}{color.B:X2}";
            }
        }
        catch
        {
        }
        return fallbackHex;
    }

    /// <summary>
    /// Applies theme-aware figure/data backgrounds, axis tints, and gridline colors.
    /// </summary>
    public static void ApplyPlotTheme(global::ScottPlot.Plot plot, string xLabel, string yLabel)
    {
        // Each colour has its own resource key and fallback; text and grid use the same pairs as
        // ApplyDateAxisStyle, so both methods give matching colours.
        string figureHex = GetResourceColorHex(Resources2.UiStrings.aTa(), Resources2.UiStrings.aGn());
        string textHex = GetResourceColorHex(Resources2.UiStrings.fa(), Resources2.UiStrings.avz());
        string gridHex = GetResourceColorHex(Resources2.UiStrings.fb(), Resources2.UiStrings.aLN());
        string dataHex = GetResourceColorHex(Resources2.UiStrings.aWT(), Resources2.UiStrings.aLn());
        plot.FigureBackground.Color = ScottPlot.Color.FromHex(figureHex);
        plot.DataBackground.Color = ScottPlot.Color.FromHex(dataHex);
        plot.Axes.Bottom.Label.Text = xLabel ?? Resources2.UiStrings.al();
        plot.Axes.Left.Label.Text = yLabel ?? Resources2.UiStrings.al();
        plot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic { IntegerTicksOnly = true };
        plot.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex(textHex);
        plot.Axes.Left.Label.ForeColor = ScottPlot.Color.FromHex(textHex);
        plot.Axes.Bottom.TickLabelStyle.ForeColor = ScottPlot.Color.FromHex(textHex);
        plot.Axes.Left.TickLabelStyle.ForeColor = ScottPlot.Color.FromHex(textHex);
        plot.Axes.Bottom.FrameLineStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Left.FrameLineStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Top.FrameLineStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Right.FrameLineStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Bottom.MajorTickStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Left.MajorTickStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Bottom.MinorTickStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Left.MinorTickStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex(gridHex);
        plot.Grid.MinorLineColor = ScottPlot.Color.FromHex(gridHex).WithAlpha(0.5);
    }

    /// <summary>
    /// Renders a filled area under the series, the series line, and markers at points with a positive weight.
    /// </summary>
    public static void PlotFilledSeries(global::ScottPlot.Plot plot, double[] xs, double[] ys, double[] weights, string colorHex, string? legendText)
    {
        // Nothing is drawn for an empty series or when xs and ys differ in length; weights is not
        // checked here.
        if (xs.Length == 0 || xs.Length != ys.Length)
        {
            return;
        }
        // The fill outline is the series with a y=0 point added at each end, which closes the
        // shape down to the axis: xs [1,2,3] and ys [4,5,6] become fillXs [1,1,2,3,3] and fillYs
        // [0,4,5,6,0].
        double[] fillXs = new double[xs.Length + 2];
        double[] fillYs = new double[ys.Length + 2];
        fillXs[0] = xs[0];
        fillYs[0] = 0;
        global::System.Array.Copy(xs, 0, fillXs, 1, xs.Length);
        global::System.Array.Copy(ys, 0, fillYs, 1, ys.Length);
        fillXs[fillXs.Length - 1] = xs[xs.Length - 1];
        fillYs[fillYs.Length - 1] = 0;
        ScottPlot.Plottables.Scatter fill = plot.Add.ScatterLine(fillXs, fillYs);
        fill.FillY = true;
        fill.FillYValue = 0;
        fill.FillYColor = ScottPlot.Color.FromHex(colorHex).WithAlpha(0.25);
        // The fill keeps only its 25%-alpha area and hides its outline, so the 3px line drawn next
        // is the only visible stroke.
        fill.Color = ScottPlot.Colors.Transparent;
        fill.LineWidth = 0;
        global::ScottPlot.Plottables.Scatter line = plot.Add.ScatterLine(xs, ys);
        line.Color = ScottPlot.Color.FromHex(colorHex);
        line.LineWidth = 3f;
        if (legendText != null)
        {
            line.LegendText = legendText;
        }
        // A point gets a marker only when the weights array reaches its index and that weight is
        // positive, so a shorter weights array leaves the trailing points unmarked.
        int[] markedIndices = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Range(0, xs.Length), index => index < weights.Length && weights[index] > 0));
        if (markedIndices.Length != 0)
        {
            ScottPlot.Plottables.Scatter markers = plot.Add.Scatter(global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Select(markedIndices, index => xs[index])), global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Select(markedIndices, index => ys[index])));
            markers.LineWidth = 0;
            markers.MarkerSize = 8;
            markers.MarkerShape = MarkerShape.FilledCircle;
            markers.MarkerColor = ScottPlot.Color.FromHex(colorHex);
        }
    }

    /// <summary>
    /// Returns 5% of the given value, the height of the band kept below the Y baseline.
    /// </summary>
    public static double ComputeBandOffset(double value)
    {
        return value * 0.05;
    }

    /// <summary>
    /// Paints dashed segments below the Y baseline, one per run of consecutive hours.
    /// </summary>
    public static void PlotDashedHourRanges(global::ScottPlot.Plot plot, global::System.Collections.Generic.IReadOnlyList<System.DateTime> hours, double maxY, string? legendText)
    {
        ScottPlot.Color color = ScottPlot.Color.FromHex(GetResourceColorHex(Resources2.UiStrings.aWt(), Resources2.UiStrings.aWU()));
        // The dashes sit in the middle of the band: maxY=200 gives a band of 10 and a baseline of
        // -5, inside the -10 lower limit that SetSymmetricYLimits sets.
        double baseline = -ComputeBandOffset(maxY) / 2;
        bool first = true;
        foreach ((System.DateTime Start, System.DateTime End) item in GroupConsecutiveHours(hours))
        {
            System.DateTime start = item.Start;
            System.DateTime end = item.End;
            // Each run is widened by 30 minutes on both sides, so a lone hour spans one hour
            // centred on its timestamp; ToOADate puts the ends on the day-based scale that the
            // date axis reads.
            ScottPlot.Plottables.LinePlot segment = plot.Add.Line(start.AddMinutes(-30).ToOADate(), baseline, end.AddMinutes(30).ToOADate(), baseline);
            segment.LineColor = color;
            segment.LineWidth = 3f;
            segment.LinePattern = LinePattern.Dashed;
            // Only the first segment carries the legend text, so all runs share one legend entry.
            if (first && legendText != null)
            {
                segment.LegendText = legendText;
            }
            first = false;
        }
    }

    /// <summary>
    /// Sets the plot's X-axis to display DateTime values.
    /// </summary>
    public static void ApplyDateAxisStyle(global::ScottPlot.Plot plot)
    {
        // The date tick setup runs first, and the bottom axis colours are applied after it, using
        // the same keys as ApplyPlotTheme.
        plot.Axes.DateTimeTicksBottom();
        string textHex = GetResourceColorHex(Resources2.UiStrings.fa(), Resources2.UiStrings.avz());
        string gridHex = GetResourceColorHex(Resources2.UiStrings.fb(), Resources2.UiStrings.aLN());
        plot.Axes.Bottom.TickLabelStyle.ForeColor = ScottPlot.Color.FromHex(textHex);
        plot.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex(textHex);
        plot.Axes.Bottom.MajorTickStyle.Color = ScottPlot.Color.FromHex(gridHex);
        plot.Axes.Bottom.MinorTickStyle.Color = ScottPlot.Color.FromHex(gridHex);
    }

    /// <summary>
    /// Sets the Y range from a small band below zero up to the given maximum.
    /// </summary>
    public static void SetSymmetricYLimits(global::ScottPlot.Plot plot, double maxY)
    {
        // The lower limit matches the band used by PlotDashedHourRanges; maxY=200 gives a range of
        // -10 to 200.
        plot.Axes.SetLimitsY(-ComputeBandOffset(maxY), maxY);
    }

    /// <summary>
    /// Collapses hourly timestamps; each contiguous block becomes one dashed segment.
    /// </summary>
    public static global::System.Collections.Generic.IEnumerable<(System.DateTime Start, System.DateTime End)> GroupConsecutiveHours(global::System.Collections.Generic.IReadOnlyList<System.DateTime> hours)
    {
        // Hours are expected in ascending order, and a run continues only while the next entry is
        // exactly one hour later: 10:00, 11:00, 12:00, 15:00 yields (10:00, 12:00) then (15:00,
        // 15:00). A repeated timestamp starts a new run, and an empty list yields nothing.
        for (int index = 0; index < hours.Count; index++)
        {
            System.DateTime start = hours[index];
            while (index + 1 < hours.Count && hours[index + 1] == hours[index].AddHours(1))
            {
                index++;
            }
            // The index already points at the run's last hour, so the loop's increment moves on to
            // the hour after it.
            yield return new System.ValueTuple<System.DateTime, System.DateTime>(start, hours[index]);
        }
    }
}
