/*
 * Shows one Base64-encoded image with stepped zoom, size details and saving to a file. The
 * constructor decodes the text into _imageBytes, which serves both LoadImage for display and
 * SaveImage_Click, which writes the exact decoded bytes. All zoom input, whether from the buttons,
 * Ctrl+keys or Ctrl+wheel, goes through the two click handlers. That way _zoomLevel is clamped in
 * one place, and ApplyZoom keeps the scale transform, the percentage text and the button states
 * together.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LangG = WelviRo.Properties.Strings;

namespace WelviRo;

/// <summary>
/// Full-size image viewer with zoom, save-as, and metadata display.
/// Renders Base64-encoded image data from OBX|ED messages.
/// Supports keyboard shortcuts (Ctrl with +/- for zoom, Escape to close) and
/// mouse wheel zoom with Ctrl modifier.
/// </summary>
public partial class ImageViewerWindow : Window
{
    /// <summary>
    /// Starts empty rather than null, and stays empty when decoding fails.
    /// </summary>
    private byte[] _imageBytes = Array.Empty<byte>();
    private readonly string? _subtype;
    private double _zoomLevel = 1.0;
    
    public ImageViewerWindow(string base64Data, string? subtype = null)
    {
        InitializeComponent();
        ApiPayloads.WindowHelper.Apply(this);
        ApiPayloads.WindowHelper.Apply(ImageFrame);
        _subtype = subtype;
        
        try
        {
            // Invalid Base64 stops here before LoadImage runs, so the image stays blank and only
            // the status message is shown.
            _imageBytes = Convert.FromBase64String(base64Data);
            LoadImage();
        }
        catch (FormatException)
        {
            StatusText.Text = LangG.ImageViewerErrInvalidBase64;
        }
        catch (Exception ex)
        {
            StatusText.Text = LangG.ImageViewerErrLoadFailed + ex.Message;
        }
    }
    
    private void LoadImage()
    {
        try
        {
            using var ms = new MemoryStream(_imageBytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after the
            // using block disposes the MemoryStream; Freeze then makes it read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            
            ContentImage.Source  = bitmap;
            
            // Update image info
            double sizeKb    = _imageBytes.Length / 1024.0;
            // Sizes step by 1024: 512,000 bytes show as 500 KB, and 2,621,440 bytes as 2.5 MB.
            string sizeStr   = sizeKb < 1024 ? $"{sizeKb:F0} KB" : $"{sizeKb / 1024.0:F1} MB";
            ImageInfo.Text   = $"{bitmap.PixelWidth} × {bitmap.PixelHeight}";
            StatusText.Text  = $"{bitmap.PixelWidth} × {bitmap.PixelHeight} px  •  {sizeStr}" +
                              (string.IsNullOrEmpty(_subtype) ? "" : $"  •  {_subtype}");
            
            Title = string.IsNullOrEmpty(_subtype)
                ? LangG.ImageViewerTitleDefault
                : $"{LangG.ImageViewerTitlePrefix}{_subtype}";
        }
        catch (Exception ex)
        {
            StatusText.Text = LangG.ImageViewerErrDisplayFailed_ + ex.Message;
        }
    }
    
    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Zoom moves in 0.25 steps between 0.25 and 5.0; one step up from 1.0 gives 1.25, shown as
        // 125%.
        _zoomLevel = Math.Min(_zoomLevel + 0.25, 5.0);
        ApplyZoom();
    }
    
    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        _zoomLevel = Math.Max(_zoomLevel - 0.25, 0.25);
        ApplyZoom();
    }
    
    private void ApplyZoom()
    {
        ImageScale.ScaleX = _zoomLevel;
        ImageScale.ScaleY = _zoomLevel;
        ZoomText.Text            = $"{_zoomLevel * 100:F0}%";
        // The thresholds sit just inside the limits, so a button is disabled once the level
        // reaches 5.0 or 0.25.
        ZoomInButton.IsEnabled  = _zoomLevel < 4.99;
        ZoomOutButton.IsEnabled = _zoomLevel > 0.26;
    }

    /// <summary>
    /// Keyboard shortcuts: Ctrl+Plus/Ctrl+Minus zoom, Esc closes.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is checked before modifiers, so it closes the window whatever other keys are
        // held.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Equality means Ctrl alone, so Ctrl+Shift+Plus does not zoom; both the main keyboard keys
        // and the numeric pad keys are accepted.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                ZoomIn_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                ZoomOut_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Ctrl+wheel zoom gesture for reading large medical scans.
    /// </summary>
    private void ImageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl the event goes on to the ScrollViewer, which scrolls as usual; with Ctrl,
        // marking it handled stops the view from scrolling while it zooms.
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        if (e.Delta > 0)
            ZoomIn_Click(this, new RoutedEventArgs());
        else
            ZoomOut_Click(this, new RoutedEventArgs());

        e.Handled = true;
    }

    private void SaveImage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Unknown or missing subtypes get the .dat extension; the bytes are written unchanged
            // whatever extension is chosen.
            string ext = _subtype?.ToUpperInvariant() switch
            {
                "JPEG" or "JPG" => "jpg",
                "PNG"  => "png",
                "GIF"  => "gif",
                "BMP"  => "bmp",
                _      => "dat"
            };

            var dlg = new SaveFileDialog
            {
                FileName   = "image." + ext,
                Filter     = "Images (*." + ext + ")|*." + ext + "|All Files (*.*)|*.*",
                DefaultExt = "." + ext
            };
            
            if (dlg.ShowDialog() == true)
            {
                File.WriteAllBytes(dlg.FileName, _imageBytes);
                StatusText.Text = LangG.ImageViewerStatusSaved + dlg.FileName;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, LangG.ImageViewerDlgSaveMsgFailed + ex.Message, LangG.SettingsDlgTitleConfirm,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
