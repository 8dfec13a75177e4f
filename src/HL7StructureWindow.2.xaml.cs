using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WelviRo;

/// <summary>
/// Dialog window that displays HL7 message structure/grammar notation and field statistics.
/// </summary>
public partial class Hl7StructureWindow
{
    private readonly Hl7StructureViewModel _vm;
    /// <summary>
    /// Set only when the window closes with DialogResult true. It holds either a field path such as
    /// "OBX-5.2" or a bare segment name such as "OBX".
    /// </summary>
    public string? SelectedFieldFilter { get; private set; }

    public Hl7StructureWindow(Hl7StructureViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = _vm;
        Loaded += Window_Loaded;
        Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
    }

    /// <summary>
    /// This is an async void handler, so an exception from the analysis is not caught here. When
    /// the analysis finds no message types, the user is told and the window closes itself.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Show loading state immediately
        _vm.IsLoading = true;
        _vm.StatusText = "Preparing to analyze...";

        // Allow UI to update before starting analysis
        await Task.Delay(50);

        // Start async analysis
        var progress = new Progress<string>(msg => _vm.StatusText = msg);
        // Progress<T> captures the UI synchronization context when it is constructed, so status
        // reports raised during analysis update StatusText on the dispatcher thread.
        await _vm.AnalyzeAsync(progress);

        if (_vm.MessageTypes.Count == 0)
        {
            MessageBox.Show(this, "No messages found to analyze.", "HL7 Structure",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
    }

    private void CopyGrammar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_vm.GrammarNotation))
        {
            MessageBox.Show(this, "No grammar notation to copy.", "Copy",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard open. The catch
            // reports that failure instead of letting it escape the click handler.
            Clipboard.SetText(_vm.GrammarNotation);
            MessageBox.Show(this, "Grammar notation copied to clipboard.", "Copy",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to copy: {ex.Message}", "Copy",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ShowMessages_Click(object sender, RoutedEventArgs e)
    {
        // Get the selected field from the grid
        if (FieldDetailsGrid.SelectedItem is not FieldStatistics selectedField)
        {
            MessageBox.Show(this, "Please select a field first.", "Show Messages",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Set filter and return to main window
        SelectedFieldFilter = selectedField.FieldPath;

        // Setting DialogResult is only allowed when the window was opened with ShowDialog;
        // otherwise it throws.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// The trailing dash makes the prefix match only this segment's fields. The match is the first
    /// entry in FieldDetails order.
    /// </summary>
    private void SegmentDetailsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Auto-select first field of the selected segment
        if (SegmentDetailsGrid.SelectedItem is not SegmentStatistics selectedSegment)
            return;

        // Find the first field for this segment (e.g., MSH-1, PID-1, etc.)
        var firstField = _vm.FieldDetails.FirstOrDefault(f =>
            f.FieldPath.StartsWith(selectedSegment.SegmentName + "-", StringComparison.OrdinalIgnoreCase));

        if (firstField is not null)
        {
            FieldDetailsGrid.SelectedItem = firstField;
            FieldDetailsGrid.ScrollIntoView(firstField);
        }
    }

    /// <summary>
    /// A bare segment name is used as the filter, unlike the field path from ShowMessages_Click.
    /// </summary>
    private void ShowMessagesWithSegment_Click(object sender, RoutedEventArgs e)
    {
        // Get the selected segment from the Segment grid
        if (SegmentDetailsGrid.SelectedItem is not SegmentStatistics selectedSegment)
        {
            MessageBox.Show(this, "Please select a segment first.", "Show Messages",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Set filter to segment name for "contains" search (e.g., "OBX" finds all OBX segments)
        SelectedFieldFilter = selectedSegment.SegmentName;

        DialogResult = true;
        Close();
    }
}
