/*
 * Handles user actions in the message view and passes the real work to the view model. Clipboard
 * text is imported into a new session or appended to the current one. Pressing Enter or picking a
 * recent search either searches the current message or adds a new query. Filter chips are removed
 * by matching their type against string-table entries. Field menu commands turn a row's field path
 * into segment, field and component numbers, ask for a value in a modal dialog, then apply a
 * filter. Handlers that need the view model return early when ViewModel is null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelviRo;

public partial class DocumentView : UserControl
{
  /// <summary>
  /// Committing when focus is lost applies a typed page number even when the user clicks away
  /// instead of pressing a key.
  /// </summary>
  private async void OnPageBoxLostFocus(object sender, RoutedEventArgs e)
  {
    await CommitPageBoxAsync();
  }

  private async void OnAddMessageClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel is null) return;
    // Empty or whitespace-only clipboard text ends the action with an information box, so the
    // import never runs on nothing.
    var text = ClipboardHelper.TryGetText();
    if (string.IsNullOrWhiteSpace(text))
    {
      MessageBox.Show(Window.GetWindow(this), Resources2.StringTable.BMP(), Resources2.StringTable.BMp(),
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    // Text without a recognised message start is still imported if the user answers Yes; because
    // of short-circuiting, the question is asked only when that check fails.
    if (!Hl7Parser.ContainsMessageStart(text) &&
        MessageBox.Show(Window.GetWindow(this),
          Resources2.StringTable.BMQ(),
          Resources2.StringTable.BMo(),
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
      return;

    // newSession: true is the only difference in the import call from the add-more handler, which
    // appends with newSession: false.
    await ViewModel.ImportFromTextAsync(text, newSession: true);

    // The selected row is read after the import has finished. Background priority lets the grid
    // build its rows first. A visible row is selected and scrolled to; otherwise only the
    // selection is set.
    var row = ViewModel.SelectedRow;
    if (row != null)
      await Dispatcher.InvokeAsync(() =>
      {
        MessagesGrid.SelectedItem = row;
        if (MessagesGrid.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow { IsVisible: true })
          MessagesGrid.ScrollIntoView(row);
      }, DispatcherPriority.Background);
  }

  /// <summary>
  /// Same clipboard checks as the new-session import, but this appends to the current session and
  /// does not reselect a row afterwards.
  /// </summary>
  private async void OnAddMoreMessagesClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel is null) return;
    var text = ClipboardHelper.TryGetText();
    if (string.IsNullOrWhiteSpace(text))
    {
      MessageBox.Show(Window.GetWindow(this), Resources2.StringTable.BMP(), Resources2.StringTable.BMp(),
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    if (!Hl7Parser.ContainsMessageStart(text) &&
        MessageBox.Show(Window.GetWindow(this),
          Resources2.StringTable.BMQ(),
          Resources2.StringTable.BMo(),
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
      return;

    await ViewModel.ImportFromTextAsync(text, newSession: false);
  }

  private async void OnGoToPreviousPageClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel is null) return;
    await ViewModel.GoToPreviousPageAsync();
  }

  private async void OnRecentSearchSelected(object sender, RoutedEventArgs e)
  {
    // The pattern match rejects a null or non-string selection and binds query in the same step.
    if (RecentSearchesList.SelectedItem is not string query || ViewModel is null) return;

    ViewModel.QueryText = query;
    RecentSearchesPopup.IsOpen = false;
    SearchTextBox.Focus();
    // Puts the caret after the last character; when Text is null, the null coalesce gives 0.
    SearchTextBox.CaretIndex = SearchTextBox.Text?.Length ?? 0;
    // The picked query goes through AddRecentSearch the same way a typed query does on Enter.
    ViewModel.AddRecentSearch(query);

    // Check if we should search in current message only
    if (ViewModel.SearchThisMessageOnly)
    {
      SearchInCurrentMessage();
      return;
    }

    // The query is stored as a search query and the box is cleared before NewSearchAsync runs, so
    // the box is empty for the next entry.
    ViewModel.AddSearchQuery(query);
    ViewModel.QueryText = "";
    await ViewModel.NewSearchAsync();
  }

  private async void OnRemoveFilterClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel is null) return;
    // The chip passes its ActiveFilter through Tag, and any other sender is ignored. Match state
    // is cleared before any branch runs, so it is cleared even when the filter type matches no
    // branch.
    if (sender is FrameworkElement fe && fe.Tag is ActiveFilter activeFilter)
    {
      ClearMatchState();
      var filterType = activeFilter.FilterType;
      // FilterType is compared with string-table entries in order, and a type that matches none
      // does nothing more. Only the first two branches call NewSearchAsync themselves.
      if (filterType == Resources2.StringTable.amY())
      {
        // single search box — clear it and re-search
        ViewModel.RemoveSearchQuery(activeFilter.Index);
        await ViewModel.NewSearchAsync();
      }
      else if (filterType == Resources2.StringTable.aNa())
      {
        // message type filter
        ViewModel.ClearMessageTypeFilter();
        await ViewModel.NewSearchAsync();
      }
      else if (filterType == Resources2.StringTable.aFR())
      {
        // field search
        await ViewModel.RemoveSingleFieldFilterAsync(activeFilter.Index);
      }
      else if (filterType == Resources2.StringTable.aND() || filterType == Resources2.StringTable.aNb())
      {
        // exclude-field filter
        await ViewModel.RemoveExcludeFieldFiltersAsync(activeFilter.Index);
      }
      else if (filterType == Resources2.StringTable.aNG())
      {
        // advanced search
        if (activeFilter.Index >= 0)
          await ViewModel.RemoveAdvancedSearchGroupAsync(activeFilter.Index);
        else
          await ViewModel.ClearAdvancedSearchAsync();
      }
    }
  }

  private async void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
  {
    // Enter with a blank query is neither acted on nor marked Handled, so it continues on to other
    // handlers.
    if (e.Key == Key.Return && ViewModel != null && !string.IsNullOrWhiteSpace(ViewModel.QueryText))
    {
      // Enter is pressed - start or add search
      ViewModel.AddRecentSearch(ViewModel.QueryText);
      RecentSearchesPopup.IsOpen = false;

      // Check if we should search in current message only
      if (ViewModel.SearchThisMessageOnly)
      {
        SearchInCurrentMessage();
      }
      else
      {
        ViewModel.AddSearchQuery(ViewModel.QueryText ?? "");
        // and reset the main box.
        ViewModel.QueryText = "";
        await ViewModel.NewSearchAsync();
      }
      e.Handled = true;
    }
    else if (e.Key == Key.Escape)
    {
      // Escape key - close popup
      RecentSearchesPopup.IsOpen = false;
      e.Handled = true;
    }
  }

  private async void OnSearchFieldClick(object sender, RoutedEventArgs e)
  {
    if (sender is MenuItem menuItem && menuItem.Tag is Hl7TableRow row && ViewModel != null)
    {
      // Parse Field to get segment name, field index, component and subcomponent
      var (segmentName, fieldIndex, componentIndex, subComponentIndex) = ParseFieldPath(row.Field);

      if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segmentName))
      {
        MessageBox.Show(Window.GetWindow(this),
          Resources2.StringTable.BMq(),
          Resources2.StringTable.aTc(),
            MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }

      // Show field-level search dialog
      var path = subComponentIndex > 0
        ? $"{segmentName}{Resources2.StringTable.GQ()}{fieldIndex}{Resources2.StringTable.ay()}{componentIndex}{Resources2.StringTable.ay()}{subComponentIndex}"
        : componentIndex > 0
          ? $"{segmentName}{Resources2.StringTable.GQ()}{fieldIndex}{Resources2.StringTable.ay()}{componentIndex}"
          : $"{segmentName}{Resources2.StringTable.GQ()}{fieldIndex}";
      var dialog = new SearchFieldWindow(path)
      {
        Owner = Window.GetWindow(this)
      };

      var dialogResult = dialog.ShowDialog();
      // A cancelled dialog or an empty value changes nothing. The wait cursor and status text are
      // set before the filter call and reset only after it completes.
      if (dialogResult == true && !string.IsNullOrEmpty(dialog.SearchValue))
      {
        Mouse.OverrideCursor = Cursors.Wait;
        ViewModel.StatusText = Resources2.StringTable.BHT() + path + Resources2.StringTable.aMe() + dialog.SearchValue + Resources2.StringTable.BHV();
        await ViewModel.ApplyFieldFilterAsync(segmentName, fieldIndex, componentIndex, dialog.SearchValue, subComponentIndex);
        ViewModel.ShowReady();
        Mouse.OverrideCursor = null;
      }
    }
  }
}
