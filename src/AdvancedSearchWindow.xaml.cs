/*
 * Code-behind for the advanced-search dialog. It passes criteria editing to the view model and
 * stores named searches through App.SavedSearchService. Each save, delete or reorder writes to the
 * service first, then reloads the view model's list and reselects an entry. That reselection runs
 * while _suppressSelectionChanged is true, so the combo's SelectionChanged handler does not load
 * the reselected search over the editor's current state. The caller reads ViewModel after
 * ShowDialog returns true.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ApiPayloads;

namespace WelviRo;

public partial class AdvancedSearchWindow : Window
{
  private readonly AdvancedSearchViewModel _vm;
  /// <summary>
  /// Optional callback taking segment, field and component and returning the distinct values found
  /// in stored messages; when null, SelectFromMessages_Click does nothing.
  /// </summary>
  private readonly Func<string, int, int, Task<List<UniqueValue>>>? _fetchUniqueValues;

  // Suppress SelectionChanged during programmatic combo updates
  private bool _suppressSelectionChanged;

  public AdvancedSearchWindow(AdvancedSearchViewModel viewModel, Func<string, int, int, Task<List<UniqueValue>>>? fetchUniqueValues = null)
  {
    InitializeComponent();
    WindowHelper.ApplyTheme(this);
    _vm = viewModel;
    _fetchUniqueValues = fetchUniqueValues;
    DataContext = _vm;

    // Saved searches load only once the window is loaded, so the combo starts empty until
    // LoadSavedSearchesAsync finishes.
    Loaded += async (_, _) =>
    {
      App.ApplyCurrentTitleBarTheme(this);
      await _vm.LoadSavedSearchesAsync();
    };
  }

  /// <summary>The view model - accessible by the caller after ShowDialog.</summary>
  public AdvancedSearchViewModel ViewModel => _vm;

  private void Search_Click(object sender, RoutedEventArgs e)
  {
    if (!_vm.HasValidSearch())
    {
      MessageBox.Show(this,
          "Add at least one search criterion with a phrase to search for.",
          "New Search", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    // Setting DialogResult to true is how the caller knows to run the search held in ViewModel.
    DialogResult = true;
    Close();
  }

  private void AddGroup_Click(object sender, RoutedEventArgs e)
  {
    _vm.AddGroup();
  }

  private void RemoveGroup_Click(object sender, RoutedEventArgs e)
  {
    // Each group's remove button carries its SearchCriteriaGroup in Tag; any other sender is
    // ignored.
    if (sender is FrameworkElement fe && fe.Tag is SearchCriteriaGroup group)
    {
      _vm.RemoveGroup(group);
    }
  }

  private async void SelectFromMessages_Click(object sender, RoutedEventArgs e)
  {
    if (_fetchUniqueValues == null) return;

    var menuItem = sender as MenuItem;
    if (menuItem?.Tag is not SearchCriteriaGroup group) return;

    // Need a specific segment + field selection
    if (!group.HasSpecificField) return;

    // HasSpecificField is checked first, so the segment and field are assumed to be non-null here.
    var segment = group.SelectedSegment!;
    var field = (int)group.SelectedField!.Index;
    // With no component chosen, 0 is passed to the fetch callback and to the picker.
    var component = (int)(group.SelectedComponent?.Index ?? 0);

    // Show a loading cursor
    Mouse.OverrideCursor = Cursors.Wait;
    List<UniqueValue> values;
    try
    {
      values = await _fetchUniqueValues(segment, field, component);
    }
    catch (Exception ex)
    {
      // The cursor is cleared before the message box so it does not stay as a wait cursor while
      // the box is open; the finally block clears it again.
      Mouse.OverrideCursor = null;
      MessageBox.Show(this, "Failed to fetch values:\n" + ex.Message,
          "Select Value", MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }
    finally
    {
      Mouse.OverrideCursor = null;
    }

    if (values.Count == 0)
    {
      MessageBox.Show(this, "No values found for this field.",
          "Select Value", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    var picker = new ValuePickerWindow(values, segment, field, component)
    {
      Owner = this
    };

    if (picker.ShowDialog() == true && picker.SelectedValues.Count > 0)
    {
      // The chosen values are joined with " | " into one phrase, for example "A" and "B" become "A
      // | B". This replaces any phrase the group already had.
      group.Phrase = string.Join(" | ", picker.SelectedValues);
    }
  }

  // --- Save / Delete / Switch saved searches ---

  private async void SaveSearch_Click(object sender, RoutedEventArgs e)
  {
    if (!_vm.HasValidSearch())
    {
      MessageBox.Show(this, "Add at least one search criterion with a phrase before saving.",
          "Save Search", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    var currentName = _vm.SelectedSavedSearch?.Name ?? "";
    var dialog = new InputDialog("Save Search", "Enter a name for this search:", currentName)
    {
      Owner = this
    };
    // A cancelled dialog or an empty name aborts without saving.
    if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.ResultText)) return;

    var name = dialog.ResultText;

    // Check for name conflict with a different saved search
    var existing = App.SavedSearchService.SavedSearches
        .FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            && s.Id != _vm.SelectedSavedSearch?.Id);
    if (existing != null)
    {
      var confirm = MessageBox.Show(this,
          $"A saved search named \"{name}\" already exists. Replace it?",
          "Save Search",
          MessageBoxButton.YesNo, MessageBoxImage.Question);
      if (confirm != MessageBoxResult.Yes) return;

      // Replacing another search with the same name (case-insensitive) reuses its Id, SortOrder
      // and CreatedAt, so the current state overwrites that entry in place. The currently selected
      // search is left as it is.
      var updated = _vm.CreateSavedSearchFromCurrentState(name);
      updated.Id = existing.Id;
      updated.SortOrder = existing.SortOrder;
      updated.CreatedAt = existing.CreatedAt;
      await App.SavedSearchService.SaveAsync(updated);
    }
    else if (_vm.SelectedSavedSearch != null && _vm.SelectedSavedSearch.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
    {
      // Updating the currently selected search in place
      var updated = _vm.CreateSavedSearchFromCurrentState(name);
      // Same name as the selected search: it is overwritten and keeps its identity and position.
      updated.Id = _vm.SelectedSavedSearch.Id;
      updated.SortOrder = _vm.SelectedSavedSearch.SortOrder;
      updated.CreatedAt = _vm.SelectedSavedSearch.CreatedAt;
      await App.SavedSearchService.SaveAsync(updated);
    }
    else
    {
      // New saved search
      var ss = _vm.CreateSavedSearchFromCurrentState(name);
      // A name matching nothing produces a new entry with whatever identity
      // CreateSavedSearchFromCurrentState assigns.
      await App.SavedSearchService.SaveAsync(ss);
    }

    _suppressSelectionChanged = true;
    try
    {
      _vm.RefreshSavedSearches();
      // The entry is reselected by name rather than by Id because a new search's Id is not held
      // here.
      _vm.SelectedSavedSearch = _vm.SavedSearches.FirstOrDefault(
          s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
    finally
    {
      _suppressSelectionChanged = false;
    }
  }

  private async void DeleteSearch_Click(object sender, RoutedEventArgs e)
  {
    if (_vm.SelectedSavedSearch == null) return;

    var result = MessageBox.Show(this,
        $"Delete the saved search \"{_vm.SelectedSavedSearch.Name}\"?",
        "Delete Search",
        MessageBoxButton.YesNo, MessageBoxImage.Question);
    if (result != MessageBoxResult.Yes) return;

    await App.SavedSearchService.DeleteAsync(_vm.SelectedSavedSearch.Id);

    _suppressSelectionChanged = true;
    try
    {
      // Selection is cleared before the refresh, so nothing in the reloaded list points at the
      // deleted entry.
      _vm.SelectedSavedSearch = null;
      _vm.RefreshSavedSearches();
    }
    finally
    {
      _suppressSelectionChanged = false;
    }
  }

  private async void SavedSearchCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (_suppressSelectionChanged) return;
    // Clearing the selection raises this event with no added items, and that case is skipped.
    if (e.AddedItems.Count == 0) return;

    var selected = _vm.SelectedSavedSearch;
    if (selected == null) return;

    _vm.ApplySavedSearch(selected);

    try
    {
      // The search is applied before the last-used update, and an exception from that update is
      // swallowed, so the editor still shows the selected search.
      await App.SavedSearchService.UpdateLastUsedAsync(_vm.SelectedSavedSearch.Id);
    }
    catch { }
  }

  private async void MoveSearchUp_Click(object sender, RoutedEventArgs e)
  {
    if (_vm.SelectedSavedSearch == null) return;
    var id = _vm.SelectedSavedSearch.Id;
    // A delta of -1 moves the entry one place up; MoveSearchDown_Click passes +1. After the
    // refresh, the entry is reselected by Id.
    await App.SavedSearchService.ReorderAsync(id, -1);

    _suppressSelectionChanged = true;
    try
    {
      _vm.RefreshSavedSearches();
      _vm.SelectedSavedSearch = _vm.SavedSearches.FirstOrDefault(s => s.Id == id);
    }
    finally
    {
      _suppressSelectionChanged = false;
    }
  }

  private async void MoveSearchDown_Click(object sender, RoutedEventArgs e)
  {
    if (_vm.SelectedSavedSearch == null) return;
    var id = _vm.SelectedSavedSearch.Id;
    await App.SavedSearchService.ReorderAsync(id, 1);

    _suppressSelectionChanged = true;
    try
    {
      _vm.RefreshSavedSearches();
      _vm.SelectedSavedSearch = _vm.SavedSearches.FirstOrDefault(s => s.Id == id);
    }
    finally
    {
      _suppressSelectionChanged = false;
    }
  }
}
