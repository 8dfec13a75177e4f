// Second copies of DocumentView members: the kept copy of each stands in the partial piece named in the csproj's
// repeats block comment (DocumentView.7/.8/.3/.A). This file stays out of the build.
namespace WelviRo;

public partial class DocumentView
{

    // from DocumentView.2.xaml.cs
    private async void ClearAllFilters_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        await ViewModel.ClearAllFiltersAndReapply();
    }

    // from DocumentView.2.xaml.cs
    private async void DismissNoResults_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        await ViewModel.ReapplyCurrentFilter();
    }

    // from DocumentView.4.xaml.cs
        private async void AddField_Click(object sender, RoutedEventArgs e)
        {
            if (_rightClickedLocation == null) return;
            var (segment, segmentRepetition, fieldIndex, fieldRepetition) = _rightClickedLocation.Value;
            await DoAddFieldAsync(segment, segmentRepetition, fieldIndex, fieldRepetition);
        }

    // from DocumentView.4.xaml.cs
        private async Task DoDuplicateSegmentAsync(string segment, int segmentRepetition)
        {
            // The view model's raw message is preferred and the text box content is used only when
            // it is null.
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DuplicateSegment(raw, segment, segmentRepetition);
            // A null result leaves the message, views and sibling untouched.
            if (newRaw != null)
            {
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition);
                // Runs only after the awaited rebuild has finished, so the sibling and main window
                // are notified after the view model holds the new text.
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.4.xaml.cs
        private async Task DoDeleteSegmentAsync(string segment, int segmentRepetition)
        {
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DeleteSegment(raw, segment, segmentRepetition);
            if (newRaw != null)
            {
                // Counts the remaining occurrences of the segment in the new text to pick which
                // repetition to focus.
                var lines = newRaw.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                int segCount = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    int firstF = lines[i].IndexOf(Hl7EncodingCharacters.FromLines(lines).FieldSeparator);
                    if (firstF > 0 && lines[i].Substring(0, firstF).Equals(segment, StringComparison.OrdinalIgnoreCase)) segCount++;
                }
                // Focus keeps the same repetition if it still exists, otherwise the one before it,
                // but never below 1. Example: deleting the third of three OBX leaves 2, so focus
                // moves to 2. Deleting the only PID leaves 0, so focus is 1.
                int focus = segCount >= segmentRepetition ? segmentRepetition : Math.Max(1, segmentRepetition - 1);
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: focus);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.4.xaml.cs
        private async Task DoDuplicateFieldAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetition)
        {
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DuplicateField(raw, segment, segmentRepetition, fieldIndex, fieldRepetition);
            if (newRaw != null)
            {
                // Focus asks for the repetition after the clicked one, for example 2 becomes 3 and
                // 0 becomes 1.
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition, focusField: fieldIndex, focusFieldRepetition: fieldRepetition + 1);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.4.xaml.cs
        private async Task DoDeleteFieldAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetition)
        {
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DeleteField(raw, segment, segmentRepetition, fieldIndex, fieldRepetition);
            if (newRaw != null)
            {
                // A field without repetitions (0) keeps 0; otherwise focus moves to the previous
                // repetition, floored at 1, for example 3 becomes 2 and 1 stays 1.
                int newFieldRep = fieldRepetition > 0 ? Math.Max(1, fieldRepetition - 1) : 0;
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition, focusField: fieldIndex, focusFieldRepetition: newFieldRep);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.4.xaml.cs
        private async Task DoAddFieldAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetition)
        {
            var dlg = new AddFieldDialog(ViewModel.MessageVersion);
            dlg.Owner = Window.GetWindow(this);
            // ShowDialog returns true only when the dialog is accepted. A cancel or close leaves
            // the message unchanged.
            if (dlg.ShowDialog() != true) return;
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.AddField(raw, segment, segmentRepetition, fieldIndex, fieldRepetition, dlg.FieldValue);
            if (newRaw != null)
            {
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition, focusField: fieldIndex, focusFieldRepetition: fieldRepetition);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.5.xaml.cs
    private async Task CommitPageBoxAsync()
    {
        if (ViewModel == null)
            return;

        // Text that is not a number or falls outside 1..TotalPages only restores the displayed
        // page. Example: with 5 pages, "7" is rejected. With TotalPages 0, every page is rejected.
        if (!int.TryParse(PageBox.Text.Trim(), out int page) || page < 1 || page > ViewModel.TotalPages)
        {
            ViewModel.UpdatePageBoxDisplay();
            return;
        }

        try
        {
            // Reloads only when the page changes. Entering the current page just refreshes the
            // display.
            if (page != ViewModel.CurrentPage)
            {
                ViewModel.CurrentPage = page;
                await ViewModel.LoadMessages();
            }

            ViewModel.UpdatePageBoxDisplay();
        }
        catch
        {
            ViewModel.UpdatePageBoxDisplay();
        }
    }

    // from DocumentView.9.xaml.cs
  private async Task ScrollToFieldAfterEditAsync(string fieldPath, int fieldIndex, int repeatIndex, int componentIndex, int subComponentIndex)
  {
    // Let pending layout work finish before scrolling to the edited field
    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
    ScrollToFieldDirect(fieldPath, fieldIndex, repeatIndex, componentIndex, subComponentIndex);
  }

    // from DocumentView.2.xaml.cs
    private async void RemoveFilter_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        // The clicked chip's DataContext identifies the ActiveFilter to remove; clicks from any
        // other element are ignored.
        if ((sender as FrameworkElement)?.DataContext is not ActiveFilter filter) return;
        await ViewModel.RemoveFilterAndReapply(filter);
    }
}
