/*
 * Stand-in for the ScottPlot.WPF package (not served): the right-click menu of WpfPlot, built from
 * ContextMenuItems each time it opens, with the save, copy, autoscale and new-window actions.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ScottPlot.WPF;

public class WpfPlotMenu : IPlotMenu
{
    private readonly WpfPlot _control;

    public List<ContextMenuItem> ContextMenuItems { get; } = [];

    public WpfPlotMenu(WpfPlot control)
    {
        _control = control;
        Reset();
    }

    public void Reset()
    {
        Clear();
        Add("Save Image", OpenSaveImageDialog);
        Add("Copy to Clipboard", CopyImageToClipboard);
        AddSeparator();
        Add("Autoscale", Autoscale);
        Add("Open in New Window", OpenInNewWindow);
    }

    public void Clear() => ContextMenuItems.Clear();

    public void Add(string label, Action<Plot> action) =>
        ContextMenuItems.Add(new ContextMenuItem { Label = label, OnInvoke = action });

    public void AddSeparator() => ContextMenuItems.Add(new ContextMenuItem { IsSeparator = true });

    public void ShowContextMenu(Pixel pixel)
    {
        var menu = new ContextMenu { PlacementTarget = _control };
        foreach (ContextMenuItem item in ContextMenuItems)
        {
            if (item.IsSeparator) { menu.Items.Add(new Separator()); continue; }
            var menuItem = new MenuItem { Header = item.Label };
            menuItem.Click += (_, _) => item.OnInvoke(_control.Plot);
            menu.Items.Add(menuItem);
        }
        menu.IsOpen = true;
    }

    /// <summary>Saves the plot at its last rendered size, in the format the file extension names.</summary>
    public void OpenSaveImageDialog(Plot plot)
    {
        var dialog = new SaveFileDialog
        {
            FileName = "Plot.png",
            Filter = "PNG Files (*.png)|*.png|JPEG Files (*.jpg, *.jpeg)|*.jpg;*.jpeg|BMP Files (*.bmp)|*.bmp" +
                     "|WebP Files (*.webp)|*.webp|SVG Files (*.svg)|*.svg|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        PixelSize size = LastSize(plot);
        plot.Save(dialog.FileName, (int)size.Width, (int)size.Height);
    }

    public static void CopyImageToClipboard(Plot plot)
    {
        PixelSize size = LastSize(plot);
        byte[] png = plot.GetImageBytes((int)size.Width, (int)size.Height, ImageFormat.Png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        Clipboard.SetImage(bitmap);
    }

    public void Autoscale(Plot plot)
    {
        plot.Axes.AutoScale();
        plot.PlotControl?.Refresh();
    }

    public void OpenInNewWindow(Plot plot)
    {
        var control = new WpfPlot();
        control.Reset(plot);
        new Window { Title = "ScottPlot", Width = 600, Height = 400, Content = control }.Show();
    }

    // A plot never rendered falls back to 600 by 400 pixels.
    private static PixelSize LastSize(Plot plot)
    {
        PixelRect rect = plot.LastRender.FigureRect;
        return rect.Width > 0 && rect.Height > 0 ? new PixelSize(rect.Width, rect.Height) : new PixelSize(600, 400);
    }
}
