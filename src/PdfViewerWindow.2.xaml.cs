using Docnet.Core;
using Docnet.Core.Models;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelviRo;

public partial class PdfViewerWindow : Window
{
    private byte[] _pdfBytes = Array.Empty<byte>();
    private readonly List<BitmapSource> _originalPages = new();
    private double _zoomLevel = 1.0;
    private double _renderScale = 4.0; // High DPI base render

    /// <param name="base64PdfData">Base64 encoded PDF data</param>
    public PdfViewerWindow(string base64PdfData)
    {
        InitializeComponent();

        // Create a render scale to match the current monitor DPI, base render at 4x for clear text
        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Never below 4x: a 200% display (dpiScale 2.0) gives 4.0, and 250% gives 5.0.
        _renderScale = Math.Max(4.0, dpiScale * 2.0);

        try
        {
            // Decode directly from base64
            _pdfBytes = Convert.FromBase64String(base64PdfData);
            // _pdfBytes is set before rendering, so Save PDF still works if rendering fails part
            // way.
            LoadPdf();
        }
        catch (FormatException)
        {
            StatusText.Text = "Error: Invalid base64 data";
            MessageBox.Show("The embedded data is not valid base64 encoded content.",
                "Invalid Data", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
            MessageBox.Show("Failed to load PDF: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadPdf()
    {
        // Clearing first means a repeat load never duplicates pages.
        _originalPages.Clear();

        // We render at the high render scale for maximum clarity
        using var docReader = DocLib.Instance.GetDocReader(_pdfBytes,
            new PageDimensions(_renderScale));

        int pageCount = docReader.GetPageCount();

        for (int i = 0; i < pageCount; i++)
        {
            using var pageReader = docReader.GetPageReader(i);
            var rawBytes = pageReader.GetImage();
            var width = pageReader.GetPageWidth();
            var height = pageReader.GetPageHeight();

            // Docnet returns BGRA (32-bit). 
            // We MUST provide an explicit DPI matching the render scale. If we leave the DPI as 0,
            // WPF miscalculates the layout size and scales the bitmap at the time of drawing,
            // which results in the "blurry" look on high-res displays.
            var uiUnitsPerInch = 96.0;
            var exactDpi = uiUnitsPerInch * _renderScale; // 96 * 4.0 = 384 DPI

            // Stride is width * 4 because each Bgra32 pixel is four bytes; a 2480-pixel-wide page
            // needs 9920 bytes per row.
            var bitmap = BitmapSource.Create(
                width, height,
                exactDpi, exactDpi,
                PixelFormats.Bgra32,
                null,
                rawBytes,
                width * 4);

            // Frozen pages are read-only and serve as the fixed source for every zoomed view.
            bitmap.Freeze();
            _originalPages.Add(bitmap);
        }

        PageInfo.Text = $"{pageCount} page{(pageCount != 1 ? "s" : "")}";
        StatusText.Text = $"PDF loaded successfully - {_pdfBytes.Length:N0} bytes";

        ApplyZoom();
    }

    private void ApplyZoom()
    {
        var displayPages = new List<BitmapSource>();

        foreach (var original in _originalPages)
        {
            // At 100% the rendered page is shown as is, with no resampling.
            if (Math.Abs(_zoomLevel - 1.0) < 0.01)
            {
                displayPages.Add(original);
                continue;
            }

            // Use WPF's native high-quality interpolator for scaling
            var scaledBitmap = new TransformedBitmap(original, new ScaleTransform(_zoomLevel, _zoomLevel));
            scaledBitmap.Freeze();
            displayPages.Add(scaledBitmap);
        }

        // A new list each time makes the ItemsControl rebuild every page.
        PagesContainer.ItemsSource = displayPages;
        ZoomText.Text = $"{_zoomLevel * 100:0}%";
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // The check comes before the step, so 2.75 + 0.25 = 3.0 is the highest level reached.
        if (_zoomLevel < 3.0) // Max 300% zoom
        {
            _zoomLevel += 0.25;
            ApplyZoom();
        }
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        // Likewise 0.5 - 0.25 = 0.25 is the lowest level reached.
        if (_zoomLevel > 0.25) // Min 25% zoom
        {
            _zoomLevel -= 0.25;
            ApplyZoom();
        }
    }

    private void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        var saveDialog = new SaveFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = $"document_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                // The decoded bytes are written, so the file matches the embedded PDF, not the
                // rendered images.
                File.WriteAllBytes(saveDialog.FileName, _pdfBytes);
                StatusText.Text = $"Saved to: {saveDialog.FileName}";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save PDF: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Every reference is dropped first so the forced collections below can reclaim the page
        // bitmaps.
        _pdfBytes = Array.Empty<byte>();
        PagesContainer.ItemsSource = null;
        _originalPages.Clear();

        // Force a full collection so the large rendered page buffers are released
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        // Objects freed by finalizers are only reclaimed by the second pass.
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
    }
}
