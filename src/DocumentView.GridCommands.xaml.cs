/*
 * Context-menu and toolbar handlers for the message grid and message tree, which act on the row or
 * tree location that was last right-clicked and hand the real work to the DocumentViewModel or to
 * helper methods of this class. When no view model or right-click target is set, each handler
 * returns without doing anything. Handlers that delete something first ask for a Yes/No
 * confirmation owned by the host window, and any answer other than Yes cancels. Results and errors
 * are reported through the view model's StatusText rather than thrown to the caller.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using CheckBox = System.Windows.Controls.CheckBox;

namespace WelviRo
{
    public partial class DocumentView : UserControl
    {
        private async void AddField_Click(object sender, RoutedEventArgs e)
        {
            if (!_rightClickedLocation.HasValue) return;
            var loc = _rightClickedLocation.Value;
            // A field index of zero or less names no field, so there is no position to add a field
            // at and the handler stops.
            if (loc.FieldIndex <= 0) return;
            await DoAddFieldAsync(loc.Segment, loc.SegmentRepetition, loc.FieldIndex, loc.FieldRepetition);
        }

        private async void ClearAllFilters_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // Local match state is reset first, then the view model's search is cleared and a
            // fresh search is run on the cleared state.
            ClearMatchState();
            ViewModel.ClearSearch();
            await ViewModel.NewSearchAsync();
        }

        private async Task CommitPageBoxAsync()
        {
            if (ViewModel == null) return;
            // Both separator strings are replaced with the blank string before parsing, so a
            // number typed with separators still parses as a plain integer in the current culture.
            string text = (PageBox.Text ?? Strings.PageBoxBlank).Trim()
                .Replace(Strings.PageBoxSeparator, Strings.PageBoxBlank)
                .Replace(Strings.PageBoxAltSeparator, Strings.PageBoxBlank);
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int page))
            {
                // Text that does not parse is not sent anywhere; refreshing the binding target
                // puts the bound value back into the box and discards the typed text.
                PageBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                return;
            }
            try
            {
                await ViewModel.GoToPageAsync(page);
            }
            catch (Exception ex)
            {
                // A failed page change is logged and shown in the status bar instead of escaping
                // this awaited task.
                AppLogger.Error(Strings.GoToPageFailed, ex);
                ViewModel.StatusText = Strings.PageErrorStatus + ex.Message;
            }
            finally
            {
                // The box is refreshed whether the jump succeeds or fails, so it always shows the
                // value the view model now holds.
                PageBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            }
        }

        private async void CompareStructureWith_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;
            if (Window.GetWindow(this) is not MainWindow mainWindow) return;
            await mainWindow.OpenStructureCompareAsync(vm, true);
        }

        private async void CopySelectedAsRaw(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // Rows are sorted by RowNum so the clipboard follows grid order, whatever order they
            // were selected in.
            var selected = MessagesGrid.SelectedItems.OfType<MessageRow>()
                .OrderBy(r => r.RowNumber).ToList();
            // With at most one row selected, the copy acts on the row the user right-clicked.
            if (selected.Count <= 1 && _rightClickedRow != null)
            {
                selected = new List<MessageRow> { _rightClickedRow };
            }
            if (selected.Count == 0) return;
            try
            {
                // Messages are written back verbatim, separated from each other so the
                // last segment of one message never runs into the MSH of the next.
                // A message already ending in a line feed is not given an extra return.
                var sb = new System.Text.StringBuilder();
                int copied = 0;
                foreach (var sel in selected)
                {
                    // Raw text is fetched one message at a time by Id. Empty results are skipped
                    // and do not count toward the number copied.
                    string raw = await ViewModel.GetRawMessageAsync(sel.Id);
                    if (string.IsNullOrEmpty(raw)) continue;
                    // For example, two messages that do not end in a line feed produce message
                    // one, '\r', '\r\r', message two, '\r'.
                    if (sb.Length > 0) sb.Append("\r\r");
                    sb.Append(raw);
                    if (!raw.EndsWith("\n")) sb.Append('\r');
                    copied++;
                }
                // When no selected message had raw text, the clipboard is left as it was.
                if (copied == 0)
                {
                    ViewModel.StatusText = Strings.RawContentNotAvailable;
                    return;
                }
                Clipboard.SetText(sb.ToString());
                ViewModel.StatusText = copied == 1
                    ? Strings.RawMessageContentCopiedToClipboard
                    : $"{copied} {Strings.RawMessagesCopiedToClipboard}";
            }
            catch (Exception ex) { ViewModel.StatusText = Strings.ErrorStatus + ex.Message; }
        }

        private async Task<long?> TryLoadEditCountAsync(DocumentViewModel viewModel)
        {
            // This guard stops overlapping counts: a second call made while one is still running
            // gets null at once.
            if (_countingForEdit) return null;
            _countingForEdit = true;
            try
            {
                // If counting throws, the finally block still clears the flag and the exception
                // goes to the caller.
                long messageCount = await viewModel.CountAllMessagesAsync();
                if (ViewModel != viewModel) return null;          // user switched away meanwhile
                return messageCount;
            }
            finally { _countingForEdit = false; }
        }

        private async void DeleteAboveCount_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || _rightClickedRow == null) return;
            // Anything other than Yes, including closing the dialog, cancels the deletion.
            if (MessageBox.Show(Window.GetWindow(this),
                DeleteAboveOrBelowQuestion(Strings.DeleteAllMessagesAboveThisOne), Strings.ConfirmDelete,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // The message's Id, not its RowNum, tells the view model where the deletion starts.
            await ViewModel.DeleteAllMessagesAboveAsync(_rightClickedRow.Id);
        }

        private async void DeleteBelowCount_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || _rightClickedRow == null) return;
            if (MessageBox.Show(Window.GetWindow(this),
                DeleteAboveOrBelowQuestion(Strings.DeleteAllMessagesBelowThisOne), Strings.ConfirmDelete,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await ViewModel.DeleteAllMessagesBelowAsync(_rightClickedRow.Id);
        }

        private async void DeleteExceptCount_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || _rightClickedRow == null) return;
            // When filters are active, the confirmation uses the filtered wording so the user sees
            // which question applies to the current view.
            if (MessageBox.Show(Window.GetWindow(this),
                ViewModel.HasActiveFilters ? Strings.DeleteAllMessagesExceptFiltered : Strings.DeleteAllMessagesExcept,
                Strings.ConfirmDelete,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await ViewModel.DeleteAllMessagesExceptAsync(_rightClickedRow.Id);
        }

        private async void DeleteAllField_Click(object sender, RoutedEventArgs e)
        {
            if (!_rightClickedLocation.HasValue) return;
            // The same rule as for adding applies: a field index of zero or less names no field to
            // delete.
            if (_rightClickedLocation.Value.FieldIndex <= 0) return;
            await DoDeleteFieldAsync(_rightClickedLocation.Value.Segment,
                                     _rightClickedLocation.Value.SegmentRepetition,
                                     _rightClickedLocation.Value.FieldIndex,
                                     _rightClickedLocation.Value.FieldRepetition);
        }

        private async void DeleteAllSegment_Click(object sender, RoutedEventArgs e)
        {
            if (!_rightClickedLocation.HasValue) return;
            // Segments have no index check; the segment name and repetition are passed as they
            // are.
            await DoDeleteSegmentAsync(_rightClickedLocation.Value.Segment,
                                       _rightClickedLocation.Value.SegmentRepetition);
        }

        private async void DeleteMessageCount_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || _rightClickedRow == null) return;
            // The question includes the message Id so the user can check which message will be
            // removed.
            if (MessageBox.Show(Window.GetWindow(this),
                Strings.QDeleteThisMessageId + _rightClickedRow.Id + " from this file?", Strings.DeleteMessageUpper,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await ViewModel.DeleteMessageAsync(_rightClickedRow.Id);
        }

        private async void DismissNoResults_Click(object sender, RoutedEventArgs e)
        {
            // This does the same as clearing all filters: it resets match state, clears the search
            // and runs it again.
            if (ViewModel == null) return;
            ClearMatchState();
            ViewModel.ClearSearch();
            await ViewModel.NewSearchAsync();
        }
    }
}
