/*
 * Drives the advanced search dialog. Button handlers pass edits to the AdvancedSearchViewModel,
 * which is also the DataContext, and closing with DialogResult true hands the configured search
 * back to the caller. Saved searches are loaded on Loaded. They are saved, deleted and reordered
 * through the shared App.SavedSearchService, and each change is followed by a refresh of the view
 * model's list and a restore of the selection. Those refreshes run with _suppressSelectionChanged
 * set, so the combo box handler does not reapply a saved search over the current criteria. An
 * optional fetch delegate supplies field values from loaded messages for the value picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NHapi.Base.Parser;

namespace WelviRo
{
    public partial class AdvancedSearchWindow : Window
    {
        private readonly AdvancedSearchViewModel _vm;
        /// <summary>
        /// Optional delegate taking a segment, a field index and a component index and returning
        /// the values seen at that position. When it is null, Select from Messages does nothing.
        /// </summary>
        private readonly Func<string, int, int, Task<List<UniqueValue>>>? _fetchUniqueValues;
        /// <summary>
        /// Set around code that changes SelectedSavedSearch, so SavedSearchCombo_SelectionChanged
        /// ignores those changes instead of overwriting the edited criteria.
        /// </summary>
        private bool _suppressSelectionChanged;
        public AdvancedSearchWindow(AdvancedSearchViewModel viewModel, Func<string, int, int, Task<List<UniqueValue>>>? fetchUniqueValues = null)
        {
            InitializeComponent();
            _vm = viewModel;
            _fetchUniqueValues = fetchUniqueValues;
            DataContext = _vm;
            // Runs once the window is loaded and its handle exists for the title bar call. Saved
            // searches then load asynchronously.
            Loaded += async (_, _) =>
            {
                App.ApplyCurrentTitleBarTheme(this);
                await _vm.LoadSavedSearchesAsync();
            };
        }
        public AdvancedSearchViewModel ViewModel => _vm;
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            // The dialog closes with DialogResult true only when the view model reports a valid
            // search. Otherwise the window stays open.
            if (!_vm.HasValidSearch())
            {
                MessageBox.Show(this, "Please select at least one segment.",
                    "Advanced Search", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            DialogResult = true;
            Close();
        }
        private void AddGroup_Click(object sender, RoutedEventArgs e)
        {
            _vm.AddGroup();
        }
        private void RemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button carries its SearchCriteriaGroup in Tag. Any other sender is
            // ignored.
            if (sender is FrameworkElement fe && fe.Tag is SearchCriteriaGroup group)
            {
                _vm.RemoveGroup(group);
            }
        }
        private async void SelectFromMessages_Click(object sender, RoutedEventArgs e)
        {
            if (_fetchUniqueValues is null) return;

            // Only a menu item whose Tag is a group, and only for a group with a specific field
            // chosen, can be filled from messages.
            if (sender is not MenuItem { Tag: SearchCriteriaGroup group }) return;
            if (!group.HasSpecificField) return;

            var segment = group.SelectedSegment;
            var fieldIndex = group.SelectedField!.Index;
            // Falls back to component index 0 when no component is selected.
            var componentIndex = group.SelectedComponent?.Index ?? 0;

            Mouse.OverrideCursor = Cursors.Wait;
            List<UniqueValue> values;
            try
            {
                // On failure a warning is shown and the phrase is left unchanged. The finally
                // block resets the wait cursor on every path.
                values = await _fetchUniqueValues(segment, fieldIndex, componentIndex);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(this, $"Failed to retrieve values: {ex.Message}",
                    "Select from Messages", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            if (values.Count == 0)
            {
                MessageBox.Show(this, "No values found for this field in the loaded messages.",
                    "Select from Messages", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new ValuePickerWindow(values, segment, fieldIndex, componentIndex)
            {
                Owner = this
            };

            if (picker.ShowDialog() == true && picker.SelectedValues.Count > 0)
            {
                // Picked values become one phrase joined by |, so picking A, B and C gives
                // "A|B|C".
                group.Phrase = string.Join("|", picker.SelectedValues);
            }
        }
        private async void SaveSearch_Click(object sender, RoutedEventArgs e)
        {
            if (!_vm.HasValidSearch())
            {
                MessageBox.Show(this, "Please configure at least one search group before saving.",
                    "Save Search", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The name prompt is prefilled with the loaded search's name, or is empty when none is
            // selected.
            var defaultName = _vm.SelectedSavedSearch?.Name ?? "";
            var dlg = new InputDialog("Save Search", "Enter a name for this search:", defaultName)
            {
                Owner = this
            };

            // Cancelling, or confirming an empty name, saves nothing.
            if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.ResultText))
                return;

            var name = dlg.ResultText;
            var service = App.SavedSearchService;

            // Check for duplicate name — only match against other searches (not the one being edited)
            var existing = service.SavedSearches.FirstOrDefault(s =>
                s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                s.Id != _vm.SelectedSavedSearch?.Id);

            // When overwriting another search, that search's Id, SortOrder and CreatedAt are kept,
            // so the saved entry takes the identity, position and creation time of the one it
            // replaces.
            if (existing is not null)
            {
                var result = MessageBox.Show(this,
                    $"A saved search named \"{name}\" already exists. Overwrite it?",
                    "Save Search", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;

                SavedSearch overwrite = _vm.CreateSavedSearchFromCurrentState(name);
                overwrite.Id = existing.Id;
                overwrite.SortOrder = existing.SortOrder;
                overwrite.CreatedAt = existing.CreatedAt;
                await service.SaveAsync(overwrite);
            }
            else if (_vm.SelectedSavedSearch is not null &&
                     _vm.SelectedSavedSearch.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // Same name as currently loaded search — overwrite it
                SavedSearch updated = _vm.CreateSavedSearchFromCurrentState(name);
                // Reuses the loaded search's identity, position and creation time.
                updated.Id = _vm.SelectedSavedSearch.Id;
                updated.SortOrder = _vm.SelectedSavedSearch.SortOrder;
                updated.CreatedAt = _vm.SelectedSavedSearch.CreatedAt;
                await service.SaveAsync(updated);
            }
            else
            {
                // A new name keeps whatever Id and order CreateSavedSearchFromCurrentState
                // assigns.
                SavedSearch saved = _vm.CreateSavedSearchFromCurrentState(name);
                await service.SaveAsync(saved);
            }

            // The search is reselected by name after the refresh. Suppression stops that selection
            // change from reapplying the search over the criteria just saved.
            _suppressSelectionChanged = true;
            try
            {
                _vm.RefreshSavedSearches();
                _vm.SelectedSavedSearch = _vm.SavedSearches.FirstOrDefault(s =>
                    s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _suppressSelectionChanged = false;
            }
        }
        private async void DeleteSearch_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedSavedSearch is null) return;

            var result = MessageBox.Show(this,
                $"Delete saved search \"{_vm.SelectedSavedSearch.Name}\"?",
                "Delete Search", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // Deletes by Id, then clears the selection under suppression so that nothing is
            // applied while the list refreshes.
            await App.SavedSearchService.DeleteAsync(_vm.SelectedSavedSearch.Id);
            _suppressSelectionChanged = true;
            try
            {
                _vm.SelectedSavedSearch = null;
                _vm.RefreshSavedSearches();
            }
            finally
            {
                _suppressSelectionChanged = false;
            }
        }

        private async void SavedSearchCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressSelectionChanged) return;
            // Also ignores events that only remove a selection, since they add no items.
            if (e.AddedItems.Count == 0) return;
            if (_vm.SelectedSavedSearch is null) return;

            _vm.ApplySavedSearch(_vm.SelectedSavedSearch);

            try
            {
                // Recording last use is best effort. Any failure is dropped, and the search has
                // already been applied.
                await App.SavedSearchService.UpdateLastUsedAsync(_vm.SelectedSavedSearch!.Id);
            }
            catch { }
        }

        private async void MoveSearchUp_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedSavedSearch is null) return;
            var id = _vm.SelectedSavedSearch.Id;
            // Moves the search one place earlier. The selection is then restored by Id from the
            // refreshed list.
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
            if (_vm.SelectedSavedSearch is null) return;
            var id = _vm.SelectedSavedSearch.Id;
            // Same steps as moving up, but with +1, one place later.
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
}
