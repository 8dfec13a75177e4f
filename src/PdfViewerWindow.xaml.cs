/*
 * Decodes the PDF bytes, reads every page's size once with Docnet to fill a list of placeholder
 * pages, then renders bitmaps on worker threads only for pages near the viewport. Scroll, resize
 * and zoom all lead to RenderVisiblePagesAsync, which a one-slot semaphore limits to one pass at a
 * time. Remember keeps rendered pages in most-recent-last order and drops the oldest off-screen
 * bitmaps once the budget is passed. One cancellation source, cancelled in OnClosed, stops both
 * loading and rendering. Zoom is a layout transform and leaves the render scale alone, and saving
 * writes the unchanged input bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Docnet.Core;
using Docnet.Core.Models;
using ApiPayloads;

namespace WelviRo
{
    /// <summary>
    /// View/save a PDF fetched from NextGen. Pages render lazily as they
    /// scroll into view, and only a small number of page bitmaps are kept
    /// in memory at any time.
    /// </summary>
    public partial class PdfViewerWindow : Window
    {
        private readonly string _suggestedFileName;

        private const double BytesPerPageAtFullScale = 3.20864256e+07;

        /// <summary>Most page bitmaps held at once (visible pages are never dropped).</summary>
        private const int MaxResidentPages = 8;

        // Preload margin, in viewport heights, so forward scrolling rarely
        // outruns the renderer.
        private const double PreloadMarginPages = 1.0;

        /// <summary>
        /// Never null: both constructors and OnClosed always assign an array, so worker threads and
        /// Save can read it without a null check.
        /// </summary>
        private byte[] _pdfBytes = Array.Empty<byte>();
        /// <summary>
        /// Bound to the ItemsControl, one entry per page in page order, so index i holds the page
        /// numbered i + 1. Entries start with a size only and get an Image when rendered.
        /// </summary>
        private readonly ObservableCollection<PdfPage> _pages = new();
        /// <summary>
        /// Pages that currently hold a bitmap, oldest first. It is only changed through Remember,
        /// which runs on the UI thread.
        /// </summary>
        private readonly List<PdfPage> _rendered = new();
        /// <summary>
        /// Allows one render pass at a time. Callers use a zero timeout, so a second caller returns
        /// at once instead of queueing behind the running pass.
        /// </summary>
        private readonly SemaphoreSlim _renderGate = new(1, 1);
        /// <summary>
        /// Cancelled once, in OnClosed, and never replaced, so after close every load step and
        /// render pass exits at its next check.
        /// </summary>
        private readonly CancellationTokenSource _renderCts = new();
        /// <summary>
        /// Changes in steps of 0.25 starting from 1.0, so it stays between 0.25 and 3.0.
        /// </summary>
        private double _zoomLevel = 1.0;

        /// <summary>
        /// Passed to Docnet's PageDimensions for every render, and bitmaps are tagged 96 × scale
        /// DPI to match. At scale 4, a page 612 wide renders 2448 pixels wide at 384 DPI, which WPF
        /// lays out as 612 units. The on-screen size is therefore the same for any scale.
        /// </summary>
        private double _renderScale = 4;

        // At least 4x even on a 100% display, so the rendered text/graphics
        // are crisp at the default zoom.
        private double _preferredScale = 4;

        /// <summary>
        /// If the base64 text does not decode, the window shows an error and stays open with no
        /// pages, and no load is started.
        /// </summary>
        public PdfViewerWindow(string base64PdfData)
        {
            InitializeComponent();
            WindowHelper.ApplySavedWindowGeometry(this);
            // Must run after InitializeComponent because it uses the named elements from the XAML.
            Prepare();

            _suggestedFileName = $"PDF_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";

            try
            {
                _pdfBytes = Convert.FromBase64String(base64PdfData);
            }
            catch (FormatException)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                StatusText.Text = "Invalid or corrupt PDF data.";
                MessageBox.Show("The PDF data received from NextGen is invalid or corrupted.",
                    "WelviRo", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Started without awaiting; LoadPdfAsync catches its own failures and shows them in
            // the window.
            _ = LoadPdfAsync();
        }

        /// <summary>
        /// Construct from raw PDF bytes instead of a base64 string.
        /// </summary>
        public PdfViewerWindow(byte[] pdfBytes, string suggestedFileName,
            string? windowTitle = null)
        {
            InitializeComponent();
            WindowHelper.ApplySavedWindowGeometry(this);
            Prepare();

            // A null array becomes empty, so every later read still sees an array.
            _pdfBytes = pdfBytes ?? Array.Empty<byte>();
            _suggestedFileName = string.IsNullOrWhiteSpace(suggestedFileName)
                ? $"PDF_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
                : suggestedFileName;

            if (!string.IsNullOrWhiteSpace(windowTitle))
                Title = windowTitle;

            _ = LoadPdfAsync();
        }

        /// <summary>Wiring and first layout shared by both constructors.</summary>
        private void Prepare()
        {
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);

            // DPI taken from the window's own visual rather than a fixed
            // default.
            _preferredScale = Math.Max(4, VisualTreeHelper.GetDpi(this).DpiScaleX * 2);
            // Twice the horizontal DPI scale, but never below 4. At 150% that gives 3, so 4 is
            // used; at 250% it gives 5.
            _renderScale = _preferredScale;

            PagesContainer.ItemsSource = _pages;
            // No pages exist yet, so this only sets the transform, the zoom text and the button
            // states; the render call is skipped.
            ApplyZoom();
        }

        private async Task LoadPdfAsync()
        {
            // The token is taken once so the worker lambda and the catch block test the same
            // source.
            var token = _renderCts.Token;

            StatusText.Text = "Opening document...";

            try
            {
                // Reads the page count and each page size in one pass. Only
                // sizes are kept - the page readers are released inside the
                // same call.
                var sizes = await Task.Run(() =>
                {
                    var result = new List<(double Width, double Height)>();

                    // Scale 1 gives sizes in page units, which match the units the bitmaps are
                    // later laid out in.
                    using var reader = DocLib.Instance.GetDocReader(
                        _pdfBytes, new PageDimensions(1));

                    int count = reader.GetPageCount();
                    for (int i = 0; i < count; i++)
                    {
                        // Checked per page so a close during a long document stops the size scan
                        // early.
                        token.ThrowIfCancellationRequested();
                        using var page = reader.GetPageReader(i);
                        result.Add((page.GetPageWidth(), page.GetPageHeight()));
                    }

                    return result;
                }, token);

                // Cancellation during Task.Run may finish the task normally, so it is checked
                // again before the UI is touched.
                token.ThrowIfCancellationRequested();

                await Dispatcher.InvokeAsync(() =>
                {
                    for (int i = 0; i < sizes.Count; i++)
                        _pages.Add(new PdfPage(i + 1, sizes[i].Width, sizes[i].Height));

                    LoadingPanel.Visibility = Visibility.Collapsed;
                    // Gives "1 page", "3 pages" or "0 pages".
                    PageInfo.Text = $"{sizes.Count} page{(sizes.Count != 1 ? "s" : "")}";
                    StatusText.Text = sizes.Count > 0
                        ? $"Document loaded ({_pdfBytes.Length / 1024.0:N0} KB)"
                        : "Empty document";
                });

                // Pages only get pixel data once they scroll into view, so do
                // the initial pass explicitly after layout has completed.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                // Scroll events alone may not fire before the first layout, so the first pages are
                // rendered here once the empty Loaded-priority dispatch shows that layout has run.
                await RenderVisiblePagesAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failure after the window has closed is dropped, so no dialog opens for a
                // window that is gone.
                if (token.IsCancellationRequested)
                    return;

                await Dispatcher.InvokeAsync(() =>
                {
                    LoadingPanel.Visibility = Visibility.Collapsed;
                    StatusText.Text = "Failed to open document: " + ex.Message;
                    MessageBox.Show(this, "Could not load the PDF:\n\n" + ex.Message,
                        "WelviRo", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        // ------------------------------------------------------------------
        // Rendering
        // ------------------------------------------------------------------

        private void PdfScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Ignores changes that are only horizontal, since the vertical position decides which
            // pages are in view.
            if (e.VerticalChange == 0 && e.ViewportHeightChange == 0 && e.ExtentHeightChange == 0)
                return;

            _ = RenderVisiblePagesAsync();
        }

        /// <summary>
        /// Renders whatever pages the viewport can see right now. Only one
        /// pass runs at a time; a running pass keeps going until every page
        /// in view has its bitmap.
        /// </summary>
        private async Task RenderVisiblePagesAsync()
        {
            var token = _renderCts.Token;

            if (token.IsCancellationRequested || _pages.Count == 0)
                return;

            // A caller that finds a pass running simply returns. The loop below makes up for the
            // requests it drops.
            if (!await _renderGate.WaitAsync(0, CancellationToken.None))
                return;

            try
            {
                try
                {
                    bool allRendered;
                    // Scrolls that happen during a pass are dropped at the gate, so after each
                    // batch the viewport is checked again. The pass repeats until every page in
                    // view has a bitmap.
                    do
                    {
                        var toRender = await Dispatcher.InvokeAsync(() =>
                            PagesInView().Where(p => !p.IsRendered).ToList());

                        if (toRender.Count == 0)
                            return;

                        foreach (var page in toRender)
                        {
                            if (token.IsCancellationRequested)
                                return;

                            int pageIndex = page.Number - 1;
                            var pageRef = page;
                            // Each page renders on the thread pool so the UI thread only does the
                            // list reads and the Image assignment.
                            var image = await Task.Run(() => RenderPage(pageIndex, token), token);
                            // Null means the index was out of range; the whole pass stops rather
                            // than skipping the page.
                            if (image == null || token.IsCancellationRequested)
                                return;

                            await Dispatcher.InvokeAsync(() =>
                            {
                                pageRef.Image = image;
                                // Runs on the UI thread because Remember reads layout through
                                // PagesInView and clears other pages' images.
                                Remember(pageRef);
                            });
                        }

                        allRendered = await Dispatcher.InvokeAsync(() =>
                            PagesInView().All(p => p.IsRendered));
                    }
                    while (!allRendered);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        await Dispatcher.InvokeAsync(() =>
                            StatusText.Text = "Render error: " + ex.Message);
                    }
                }
            }
            finally
            {
                // After OnClosed has disposed the semaphore, Release throws
                // ObjectDisposedException; it is ignored here.
                try
                {
                    _renderGate.Release();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Pages currently close enough to the viewport to be worth rendering.
        /// Must be called on the UI thread.
        /// </summary>
        private List<PdfPage> PagesInView()
        {
            var result = new List<PdfPage>();

            // The viewport height is 0 before the first layout, and positions would all be wrong
            // then.
            if (PdfScrollViewer.ViewportHeight <= 0)
            {
                // Layout has not settled yet; the first pages are always needed.
                result.AddRange(_pages.Take(2));
                return result;
            }

            // With a 700-unit viewport, a page counts if any part of it lies between -700 and 1400
            // relative to the viewport top.
            double preload = PdfScrollViewer.ViewportHeight * PreloadMarginPages;
            double top = -preload;
            double bottom = PdfScrollViewer.ViewportHeight + preload;

            foreach (var page in _pages)
            {
                // Skips items that have no container yet or whose container is hidden.
                if (PagesContainer.ItemContainerGenerator.ContainerFromItem(page)
                        is not FrameworkElement container || !container.IsVisible)
                {
                    continue;
                }

                try
                {
                    var origin = container.TransformToAncestor(PdfScrollViewer)
                                          .Transform(new Point(0, 0));

                    // An overlap test, so a page only partly inside the band still counts.
                    if (origin.Y + container.ActualHeight >= top && origin.Y <= bottom)
                        result.Add(page);
                }
                catch (InvalidOperationException)
                {
                    // Transform is invalid until the container is actually laid out.
                }
            }

            return result;
        }

        /// <summary>Renders one page to a bitmap. Pure compute + bitmap wrap; no UI.</summary>
        private BitmapSource? RenderPage(int index, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Opens a new reader from the whole byte array for each page, so no Docnet object is
            // shared between calls and the method can run on any pool thread.
            using var docReader = DocLib.Instance.GetDocReader(
                _pdfBytes, new PageDimensions(_renderScale));

            if (index < 0 || index >= docReader.GetPageCount())
                return null;

            using var reader = docReader.GetPageReader(index);

            // The raw buffer holds 4 bytes per pixel, in BGRA order, which gives the stride of
            // width × 4.
            var raw = reader.GetImage();
            int width = reader.GetPageWidth();
            int height = reader.GetPageHeight();

            double dpi = 96.0 * _renderScale;
            var bmp = BitmapSource.Create(
                width, height, dpi, dpi,
                PixelFormats.Bgra32, null, raw, width * 4);

            // Frozen so a bitmap made on a worker thread can be assigned on the UI thread.
            bmp.Freeze();
            return bmp;
        }

        private void Remember(PdfPage page)
        {
            // Removing before adding moves a page rendered again to the newest end, so it is
            // dropped last.
            _rendered.Remove(page);
            _rendered.Add(page);

            if (_rendered.Count <= MaxResidentPages)
                return;

            // Drop the oldest pixel data beyond the budget, but never a page
            // that is still on screen.
            var visible = new HashSet<PdfPage>(PagesInView());
            int i = 0;
            // Example: with 9 pages held, a budget of 8 and the oldest page visible, index 0 is
            // skipped and index 1 is dropped, leaving 8, and the loop stops. If every held page is
            // visible, the list may stay over budget.
            while (i < _rendered.Count && _rendered.Count > MaxResidentPages)
            {
                var candidate = _rendered[i];
                if (visible.Contains(candidate))
                {
                    i++;
                    continue;
                }

                // Clearing Image releases the bitmap, and the page stays in the list at its
                // laid-out size.
                candidate.Image = null;
                _rendered.RemoveAt(i);
            }
        }

        // ------------------------------------------------------------------
        // Zoom / scroll
        // ------------------------------------------------------------------

        private void ApplyZoom()
        {
            // Within 0.01 of 100%, no scale transform is applied at all.
            PagesContainer.LayoutTransform = Math.Abs(_zoomLevel - 1.0) < 0.01
                ? System.Windows.Media.Transform.Identity
                : new ScaleTransform(_zoomLevel, _zoomLevel);

            ZoomText.Text = $"{_zoomLevel * 100:N0}%";
            // The buttons are disabled at the 3.0 and 0.25 limits, matching the guards in the
            // click handlers.
            ZoomInButton.IsEnabled = _zoomLevel < 2.99;
            ZoomOutButton.IsEnabled = _zoomLevel > 0.26;

            // A new zoom changes which pages fall inside the viewport, so a render pass is
            // started.
            if (_pages.Count > 0)
                _ = RenderVisiblePagesAsync();
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (_zoomLevel < 3.0)
            {
                _zoomLevel += 0.25;
                ApplyZoom();
            }
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (_zoomLevel > 0.25)
            {
                _zoomLevel -= 0.25;
                ApplyZoom();
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }

            // Only Ctrl on its own counts; Ctrl+Shift with plus or minus does not zoom.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Add and Subtract are the numeric keypad keys; OemPlus and OemMinus are the
                // main-row keys.
                if (e.Key is Key.Add or Key.OemPlus)
                {
                    ZoomIn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key is Key.Subtract or Key.OemMinus)
                {
                    ZoomOut_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
        }

        private void PdfScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
                return;

            // Each wheel event is one 0.25 step, whatever the size of its delta.
            if (e.Delta > 0) ZoomIn_Click(this, new RoutedEventArgs());
            else ZoomOut_Click(this, new RoutedEventArgs());

            // Marked handled so a Ctrl+wheel zooms without also scrolling.
            e.Handled = true;
        }

        private void SavePdf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                FileName = _suggestedFileName
            };

            // ShowDialog returns a nullable bool, and only true means a file was chosen.
            if (dialog.ShowDialog(this) == true)
            {
                try
                {
                    // Writes the decoded input bytes, not the rendered images.
                    File.WriteAllBytes(dialog.FileName, _pdfBytes);
                    StatusText.Text = "Document saved to " + dialog.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to save: " + ex.Message, "WelviRo",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Cancelling before disposal lets running passes see cancellation. Their later Release
            // calls on the disposed semaphore are caught in RenderVisiblePagesAsync.
            _renderCts.Cancel();
            _renderCts.Dispose();
            _renderGate.Dispose();

            _rendered.Clear();
            _pdfBytes = Array.Empty<byte>();
            // The list is detached before clearing, so clearing the pages does not update the
            // items control.
            PagesContainer.ItemsSource = null;
            _pages.Clear();

            // A blocking, compacting full collection, then a wait for finalizers, then a second
            // collection to free objects those finalizers released.
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        }
    }
}
