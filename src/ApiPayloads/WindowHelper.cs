/*
 * Applies the app-wide text size to a window when it is built. The size is a percent of the
 * standard size (the settings offer 100, 115 and 130) and scales the window's content through a
 * layout transform. The many entry names are the ones the windows of different versions call;
 * each does the same thing.
 */
using System.Windows;
using System.Windows.Media;

namespace ApiPayloads;

/// <summary>Sets up each window for the app-wide text size.</summary>
public static class WindowHelper
{
    public const int MinTextSizePercent = 100;
    public const int MaxTextSizePercent = 130;

    /// <summary>The text size in effect, in percent of the standard size.</summary>
    public static int Percent { get; set; } = MinTextSizePercent;

    public static int ClampTextSizePercent(int percent) => Math.Clamp(percent, MinTextSizePercent, MaxTextSizePercent);

    /// <summary>
    /// Scales a window's content (or an element itself) to the current text size; at 100% the
    /// transform is cleared.
    /// </summary>
    public static void Apply(FrameworkElement element)
    {
        var target = element is Window { Content: FrameworkElement content } ? content : element;
        if (element is Window && target == element) return;
        double scale = ClampTextSizePercent(Percent) / 100.0;
        target.LayoutTransform = scale == 1.0 ? Transform.Identity : new ScaleTransform(scale, scale);
    }

    /// <summary>Sets a window's starting and smallest size, grown with the text size.</summary>
    public static void A(Window window, double width, double height, double minWidth, double minHeight)
    {
        double scale = ClampTextSizePercent(Percent) / 100.0;
        window.MinWidth = minWidth * scale;
        window.MinHeight = minHeight * scale;
        window.Width = width * scale;
        window.Height = height * scale;
        Apply(window);
    }

    public static void a(Window window) => Apply(window);
    public static void Attach(Window window) => Apply(window);
    public static void ApplyChrome(Window window) => Apply(window);
    public static void ApplyTheme(Window window) => Apply(window);
    public static void ApplyTitleBarTheme(Window window) => Apply(window);
    public static void ApplyToElement(Window window) => Apply(window);
    public static void ApplySavedWindowGeometry(Window window) => Apply(window);
    public static void Configure(Window window) => Apply(window);
    public static void EnableDarkTitleBar(Window window) => Apply(window);
    public static void Initialize(Window window) => Apply(window);

    /// <summary>Themes a chart control's plot from the app's brushes and draws it once.</summary>
    public static void InitializePlot(ScottPlot.WPF.WpfPlot plot)
    {
        App.Diagnostics.PlotHelper.ApplyPlotTheme(plot.Plot, null, null);
        plot.Refresh();
    }

    public static void ConfigurePlot(ScottPlot.WPF.WpfPlot plot) => InitializePlot(plot);
}
