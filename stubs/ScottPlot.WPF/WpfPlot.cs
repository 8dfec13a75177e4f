/*
 * Stand-in for the ScottPlot.WPF package (not served): a control that renders its ScottPlot Plot
 * to a bitmap it draws, refreshed on Refresh() and on resize. Mouse input goes to the core
 * UserInputProcessor, so pan, zoom and the right-click menu work as the core defines them.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;
using MouseButton = System.Windows.Input.MouseButton;
using ScottPlot.Interactivity.UserActions;

namespace ScottPlot.WPF;

/// <summary>
/// Unlike the ScottPlot.WPF control, which passes key presses to its UserInputProcessor, this stub
/// forwards only mouse input, so actions that depend on keys or held modifier keys do nothing here.
/// </summary>
public class WpfPlot : Control, IPlotControl
{
    private BitmapSource? _image;

    public Plot Plot { get; private set; }
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    public IPlotMenu? Menu { get; set; }
    public SkiaSharp.GRContext? GRContext => null;
    public float DisplayScale { get; set; } = 1;

    public WpfPlot()
    {
        Plot = new Plot { PlotControl = this };
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        Menu = new WpfPlotMenu(this);
        Focusable = true;
        SizeChanged += (_, _) => Refresh();
        Loaded += (_, _) => { DisplayScale = DetectDisplayScale(); Refresh(); };
    }

    public float DetectDisplayScale() => (float)VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Renders the plot at the control's size in device pixels and shows the result.</summary>
    public void Refresh()
    {
        int width = (int)(ActualWidth * DisplayScale), height = (int)(ActualHeight * DisplayScale);
        if (width < 1 || height < 1) return;
        byte[] png = Plot.GetImageBytes(width, height, ImageFormat.Png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();
        _image = bitmap;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var area = new Rect(0, 0, ActualWidth, ActualHeight);
        // A transparent fill makes the whole area take mouse input, even before a render.
        dc.DrawRectangle(Brushes.Transparent, null, area);
        if (_image != null) dc.DrawImage(_image, area);
    }

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        Plot = plot;
        Plot.PlotControl = this;
        Multiplot = new Multiplot(plot);
        Refresh();
    }

    public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

    public void SetCursor(Cursor cursor) => base.Cursor = cursor switch
    {
        ScottPlot.Cursor.Hand => Cursors.Hand,
        ScottPlot.Cursor.Wait => Cursors.Wait,
        ScottPlot.Cursor.Cross => Cursors.Cross,
        ScottPlot.Cursor.No => Cursors.No,
        ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
        ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
        ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
        _ => Cursors.Arrow,
    };

    private Pixel PixelOf(MouseEventArgs e)
    {
        Point p = e.GetPosition(this);
        return new Pixel(p.X * DisplayScale, p.Y * DisplayScale);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        CaptureMouse();
        Pixel p = PixelOf(e);
        UserInputProcessor.Process(e.ChangedButton switch
        {
            MouseButton.Left => new LeftMouseDown(p),
            MouseButton.Right => new RightMouseDown(p),
            _ => new MiddleMouseDown(p),
        });
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        Pixel p = PixelOf(e);
        UserInputProcessor.Process(e.ChangedButton switch
        {
            MouseButton.Left => new LeftMouseUp(p),
            MouseButton.Right => new RightMouseUp(p),
            _ => new MiddleMouseUp(p),
        });
        ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UserInputProcessor.Process(new MouseMove(PixelOf(e)));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        Pixel p = PixelOf(e);
        UserInputProcessor.Process(e.Delta > 0 ? new MouseWheelUp(p) : new MouseWheelDown(p));
    }
}
