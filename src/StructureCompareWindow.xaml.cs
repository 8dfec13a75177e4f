/*
 * Hosts the comparison view model in a window, drives it from button clicks, and keeps the layout
 * in step with the selected row and the shown examples. Property changes on the view model and on
 * each shown example lead to FitDetailToExamples. That method measures after layout and remembers
 * the detail row's earlier height, so it can restore that height when the examples go away. A run
 * started on open or by the Compare button goes through CompareAsync, which logs failures and
 * carries out any close that was put off during the run. Closing during a run becomes a cancel,
 * and the async export handlers check _closed so they show no dialog once the window has closed.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using ApiPayloads;

namespace WelviRo;

public partial class StructureCompareWindow : Window
{
    private readonly StructureCompareViewModel _vm;
    /// <summary>
    /// Set by Window_Closing when a close arrives mid-run; CompareAsync closes the window after the
    /// run ends and clears it.
    /// </summary>
    private bool _closeAfterRun;
    /// <summary>
    /// Detail row height from before the row was first grown for examples; null when the row has
    /// not been grown or after a splitter drag, and the row is then left as it is.
    /// </summary>
    private double? _detailHeightBeforeExample;
    /// <summary>
    /// Set in OnClosed; async handlers check it after their await so they never show a dialog owned
    /// by a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The examples currently subscribed to, kept so their handlers can be detached when the view
    /// model replaces them.
    /// </summary>
    private readonly List<StructureExampleView> _watched = new();

    public StructureCompareWindow(StructureCompareViewModel viewModel)
    {
        InitializeComponent();
        WindowHelper.ApplyTitleBarTheme(this);
        // Keep small windows on-screen.
        var area = SystemParameters.WorkArea;
        // Caps the window at the work area less 40; for example, a design height of 900 on a 768
        // work area becomes 728.
        Width = Math.Min(Width, area.Width - 40);
        Height = Math.Min(Height, area.Height - 40);
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _vm;
        // A go-to request from the view model closes this window.
        _vm.GoToRequested += (_, _) => Close();
        _vm.PropertyChanged += ViewModel_PropertyChanged;
        Loaded += Window_Loaded;
        // Re-assert the title bar theme once the handle exists.
        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
        Closing += Window_Closing;
    }

    /// <summary>
    /// Starts a comparison as soon as the window opens.
    /// </summary>
    internal bool CompareOnOpen { get; init; }

    internal StructureCompareViewModel ViewModel => _vm;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Build the comparison right away when the window was opened for it.
        if (CompareOnOpen && !_vm.HasResult && _vm.CanCompare)
        {
            await CompareAsync();
            return;
        }

        // Without an auto-run, the existing selection is scrolled into view.
        ScrollToSelectedRow();
    }

    private async Task CompareAsync()
    {
        try
        {
            // Exceptions are logged and not rethrown, because both callers are async void
            // handlers, where an escaping exception would reach the dispatcher.
            await _vm.CompareAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("StructureCompareWindow.Compare_Click failed", ex);
        }

        // A close requested while the comparison was running happens now.
        if (_closeAfterRun)
        {
            // Reset before closing, so a later run does not close the window again.
            _closeAfterRun = false;
            Close();
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A new selection scrolls the table to that row and refits the detail panel.
            case nameof(StructureCompareViewModel.SelectedTableRow):
                ScrollToSelectedRow();
                FitDetailToExamples();
                break;
            // When either example is replaced, both are resubscribed and the panel is refitted.
            case nameof(StructureCompareViewModel.SourceExample):
            case nameof(StructureCompareViewModel.CompareToExample):
                WatchExamples();
                FitDetailToExamples();
                break;
        }
    }

    /// <summary>
    /// The examples can fill in after the panel opened, so watch their
    /// Runs/Text changes to resize then too.
    /// </summary>
    private void WatchExamples()
    {
        // Detaches from the previous examples first, so a replaced example no longer triggers
        // refits and no example is subscribed twice.
        foreach (var example in _watched)
            example.PropertyChanged -= Example_PropertyChanged;
        _watched.Clear();
        foreach (var example in new[] { _vm.SourceExample, _vm.CompareToExample })
        {
            // A side with no example is skipped, so _watched holds zero, one or two entries.
            if (example == null)
                continue;
            example.PropertyChanged += Example_PropertyChanged;
            _watched.Add(example);
        }
    }

    private void Example_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(StructureExampleView.Lines) or nameof(StructureExampleView.Note))
            FitDetailToExamples();
    }

    /// <summary>
    /// Grows the detail panel to show the examples whole, up to what the table
    /// row can give back; a larger example leaves its spare rows to scroll.
    /// Runs after the new examples are laid out, so ExtentHeight is current.
    /// </summary>
    private void FitDetailToExamples()
    {
        // With no example, the row returns to its saved height, if one was saved. The saved value
        // is then forgotten, so the next example grows from the current size.
        if (!_vm.HasExample)
        {
            if (_detailHeightBeforeExample is { } height)
                DetailRow.Height = new GridLength(height);
            _detailHeightBeforeExample = null;
            return;
        }

        // Measuring is deferred to Loaded priority, so the new examples have been laid out.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The state may change before the callback runs, so it is checked again.
            if (!_vm.HasExample || !DetailScroller.IsVisible)
                return;
            var desired = DetailScroller.ExtentHeight + 2;
            // The detail row may take all the table row has above its minimum; for example, detail
            // 150 and table 300 with minimum 100 give 350.
            var available = DetailRow.ActualHeight + TableRow.ActualHeight - TableRow.MinHeight;
            var fit = Math.Min(desired, available);
            // The row only grows, and only by more than half a pixel. With desired 402 and
            // available 350, fit is 350 and the row grows from 150 to 350; a fit below the current
            // height leaves the row alone.
            if (fit > DetailRow.ActualHeight + 0.5)
            {
                // ??= keeps the height from before the first growth, so several growths in a row
                // still restore the original height.
                _detailHeightBeforeExample ??= DetailRow.ActualHeight;
                DetailRow.Height = new GridLength(fit);
            }

            // When the examples need more than the table can give back,
            // bring the first shown example into view.
            if (desired > available)
                (_vm.SourceExample != null ? SourceExampleBox : (FrameworkElement)CompareToExampleBox).BringIntoView();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A manual splitter adjustment is the user's size choice - later changes
    /// must not snap the panel back to its fitted height.
    /// </summary>
    private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Without a saved height, hiding the examples later does not reset the row.
        _detailHeightBeforeExample = null;
    }

    private void ScrollToSelectedRow()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A null selection, or a row the grid does not hold, is skipped.
            if (_vm.SelectedTableRow is { } row && RowsGrid.Items.Contains(row))
                RowsGrid.ScrollIntoView(row);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => _vm.GoToDifference(-1);

    private void Next_Click(object sender, RoutedEventArgs e) => _vm.GoToDifference(+1);

    private async void MessageLink_Click(object sender, RoutedEventArgs e)
    {
        // The sender must be a content element whose DataContext is a StructureMessagePart;
        // anything else is ignored.
        if ((sender as FrameworkContentElement)?.DataContext is not StructureMessagePart part)
            return;
        try
        {
            await _vm.ShowExampleAsync(part);
        }
        catch (Exception ex)
        {
            AppLogger.Error("StructureCompareWindow.MessageLink_Click failed", ex);
        }
    }

    private void ShowInTab_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkContentElement)?.DataContext is StructureExampleView view)
            _vm.RequestGoTo(view);
    }

    private void HideExample_Click(object sender, RoutedEventArgs e)
    {
        // The example's CompareToSide value tells the view model which example to hide.
        if ((sender as FrameworkContentElement)?.DataContext is StructureExampleView view)
            _vm.HideExample(view.CompareToSide);
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        await CompareAsync();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _vm.Cancel();

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.CanExport)
            return;
        var dialog = new SaveFileDialog
        {
            Title = WelviRo.Strings.structurecompare_export_title,
            Filter = WelviRo.Strings.structurecompare_export_filter,
            DefaultExt = WelviRo.Strings.cmn_ext_json,
            AddExtension = true,
            FileName = _vm.ExportFileName(WelviRo.Strings.cmn_ext_json)
        };
        if (dialog.ShowDialog(this) != true)
            return;
        var extension = Path.GetExtension(dialog.FileName);
        // The typed extension decides first, ignoring case. Only for any other extension does the
        // chosen filter decide: index 2 means plain text, any other index means JSON. So "a.TXT"
        // gives plain text, and "a.log" with filter 2 also gives plain text.
        var format = extension.Equals(WelviRo.Strings.cmn_ext_txt, StringComparison.OrdinalIgnoreCase)
            ? StructureExportFormat.PlainText
            : extension.Equals(WelviRo.Strings.cmn_ext_json, StringComparison.OrdinalIgnoreCase)
                ? StructureExportFormat.Json
                : dialog.FilterIndex == 2
                    ? StructureExportFormat.PlainText
                    : StructureExportFormat.Json;
        // A non-null result is the failure text, which is added to the end of the warning message.
        var error = await _vm.ExportToFileAsync(dialog.FileName, format);
        if (error != null && !_closed)
            MessageDialog.Show(this, WelviRo.Strings.structurecompare_export_title, WelviRo.Strings.structurecompare_exportfailed + error, MessageDialogIcon.Warning);
    }

    private async void CreatePdf_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.CanExport)
            return;
        var (bytes, error) = await _vm.ExportPdfAsync();
        if (_closed)
            return;
        // Null bytes with no error end the click without any message.
        if (bytes == null)
        {
            if (error != null)
                MessageDialog.Show(this, WelviRo.Strings.structurecompare_pdf_title, WelviRo.Strings.structurecompare_pdffailed + error, MessageDialogIcon.Warning);
            return;
        }
        // The viewer is modal and owned by this window.
        new PdfViewerWindow(bytes, _vm.ExportFileName(WelviRo.Strings.cmn_ext_pdf), WelviRo.Strings.structurecompare_pdf_title)
        {
            Owner = this
        }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        base.OnClosed(e);
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_vm.IsRunning)
            return;
        // Cancels this close and asks the run to stop; CompareAsync closes the window when the
        // awaited run returns.
        e.Cancel = true;
        _closeAfterRun = true;
        _vm.Cancel();
    }
}
