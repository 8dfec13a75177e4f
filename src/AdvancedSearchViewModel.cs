/*
 * Holds the editable criteria groups for an advanced search, the AND/OR choice that combines them,
 * and a bindable copy of the saved searches. InitializeAsync has to run first: it loads and sorts
 * the segment names through the injected loader. Every group built afterwards copies that list, so
 * a group added earlier gets no segments. Each group asks for its own removal through its
 * RemoveRequested event; the view model subscribes when it creates a group and unsubscribes when
 * it discards one. Saved searches come from App.SavedSearchService into SavedSearches.
 * ApplySavedSearch rebuilds Groups from one of them, and CreateSavedSearchFromCurrentState builds
 * a new one from Groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo
{
    public class AdvancedSearchViewModel : INotifyPropertyChanged
    {
        // This is where we'll store the segments we find
        List<string> availableSegments = new List<string>();

        // We need a function to load the segments, because loading can take time
        private readonly Func<CancellationToken, Task<List<string>>> _loadSegments;

        // This stores all the groups the user has created
        public ObservableCollection<SearchCriteriaGroup> Groups { get; private set; }

        // Whether to use AND (true) or OR (false) to combine groups
        private bool _useAndLogic = true;

        // All the saved searches available to the user
        public ObservableCollection<SavedSearch> SavedSearches { get; private set; }

        // The search the user has currently selected
        private SavedSearch _selectedSavedSearch;

        // When the user selects a different search, update the UI
        public SavedSearch SelectedSavedSearch
        {
            get { return _selectedSavedSearch; }
            set
            {
                // There is no equality check, so assigning the current value still raises all four
                // notifications. The three derived properties are raised here because nothing else
                // tells bindings that they changed.
                _selectedSavedSearch = value;
                OnPropertyChanged(nameof(SelectedSavedSearch));
                OnPropertyChanged(nameof(HasSelectedSavedSearch));
                OnPropertyChanged(nameof(CanMoveUp));
                OnPropertyChanged(nameof(CanMoveDown));
            }
        }

        public bool HasSelectedSavedSearch
        {
            get { return _selectedSavedSearch != null; }
        }

        public bool CanMoveUp
        {
            // IndexOf returns -1 for an item that is not in the list, so a selection that is
            // missing from SavedSearches cannot move up.
            get { return _selectedSavedSearch != null && SavedSearches.IndexOf(_selectedSavedSearch) > 0; }
        }

        public bool CanMoveDown
        {
            // For a selection in the list, the last index fails the test; with 3 searches, index 2
            // gives 2 < 2, which is false.
            get { return _selectedSavedSearch != null && SavedSearches.IndexOf(_selectedSavedSearch) < SavedSearches.Count - 1; }
        }

        /// <summary>
        /// Load all the saved searches
        /// </summary>
        public async Task LoadSavedSearchesAsync()
        {
            var service = App.SavedSearchService;
            // The service must finish loading before its list is copied, or the copy would hold
            // stale entries.
            await service.LoadAsync();

            // Clearing and refilling keeps the same collection instance, so existing bindings stay
            // attached. SelectedSavedSearch is not reset here.
            SavedSearches.Clear();
            foreach (var search in service.SavedSearches)
            {
                SavedSearches.Add(search);
            }
        }

        /// <summary>
        /// Reload the saved searches list, keeping the same one selected if possible
        /// </summary>
        public void RefreshSavedSearches()
        {
            // The Id is captured before clearing, because the selection is matched again by Id
            // rather than by reference. A search with the same Id in the new list becomes
            // selected. If none matches, FirstOrDefault yields null and the selection is cleared.
            // If nothing was selected, the selection is left alone.
            var previousId = _selectedSavedSearch?.Id;

            SavedSearches.Clear();
            foreach (var search in App.SavedSearchService.SavedSearches)
            {
                SavedSearches.Add(search);
            }

            if (previousId != null)
            {
                SelectedSavedSearch = SavedSearches.FirstOrDefault(s => s.Id == previousId);
            }
        }

        /// <summary>
        /// Apply a saved search by loading its criteria into the UI
        /// </summary>
        public void ApplySavedSearch(SavedSearch search)
        {
            // Clear existing groups
            while (Groups.Count > 0)
            {
                // Groups are removed directly rather than through RemoveGroup, which refuses to
                // remove the last one. Unsubscribing first stops discarded groups from reaching
                // back into this view model.
                Groups[0].RemoveRequested -= OnGroupRemoveRequested;
                Groups.RemoveAt(0);
            }

            // Set the logic
            _useAndLogic = search.UseAndLogic;
            // The backing field is set directly, so both radio-button properties are raised here
            // by hand.
            OnPropertyChanged(nameof(UseAndLogic));
            OnPropertyChanged(nameof(UseOrLogic));

            // Create groups from saved criteria
            if (search.Groups.Count == 0)
            {
                // No saved groups, create one empty group
                AddGroup();
                // AddGroup already renumbers the groups and raises CanRemoveGroup.
                return;
            }

            foreach (var criteria in search.Groups)
            {
                // Each group receives the current sorted segment list. A saved segment that is
                // absent from it is not restored, because RestoreFromCriteria checks Segments
                // first.
                var group = new SearchCriteriaGroup(availableSegments, Groups.Count + 1);
                group.RemoveRequested += OnGroupRemoveRequested;
                Groups.Add(group);

                // Restore the criteria to the new group
                group.RestoreFromCriteria(criteria);
            }

            UpdateGroupNumbers();
            // The number of groups may have changed, so the remove buttons are re-evaluated.
            OnPropertyChanged(nameof(CanRemoveGroup));
        }

        /// <summary>
        /// Create a SavedSearch object from the current UI state
        /// </summary>
        public SavedSearch CreateSavedSearchFromCurrentState(string name)
        {
            // Groups with no segment are dropped. For example, three groups with one blank segment
            // give two criteria. An unselected field or component is saved as null, while the
            // "Any" choice is saved as index 0.
            var criteriaList = Groups
                .Where(g => g.IsValid)
                .Select(g => g.ToSearchCriteria())
                .ToList();

            // Both timestamps take the same local clock reading.
            return new SavedSearch
            {
                Name = name,
                UseAndLogic = UseAndLogic,
                Groups = criteriaList,
                CreatedAt = DateTime.Now,
                LastUsedAt = DateTime.Now
            };
        }

        // Whether to combine groups with AND (true) or OR (false)
        public bool UseAndLogic
        {
            get { return _useAndLogic; }
            set
            {
                // There is no equality check, so every assignment notifies.
                _useAndLogic = value;
                OnPropertyChanged(nameof(UseAndLogic));
                OnPropertyChanged(nameof(UseOrLogic));
            }
        }

        public bool UseOrLogic
        {
            get { return !_useAndLogic; }
            set
            {
                // This writes the same flag as UseAndLogic, inverted, so the two can never
                // disagree.
                _useAndLogic = !value;
                OnPropertyChanged(nameof(UseOrLogic));
                OnPropertyChanged(nameof(UseAndLogic));
            }
        }

        // Whether there's more than one group (to enable/disable remove buttons)
        public bool CanRemoveGroup
        {
            // One group must always remain, which is why RemoveGroup enforces the same threshold.
            get { return Groups.Count > 1; }
        }

        // Constructor takes a function to load segments
        public AdvancedSearchViewModel(Func<CancellationToken, Task<List<string>>> loadSegments)
        {
            _loadSegments = loadSegments;
            Groups = new ObservableCollection<SearchCriteriaGroup>();
            SavedSearches = new ObservableCollection<SavedSearch>();
        }

        // Load segments and set up the first group
        public async Task InitializeAsync(CancellationToken ct,
            List<SearchCriteria> previousCriteria = null, bool? previousUseAndLogic = null)
        {
            // The token goes to the loader. A null result counts as no segments, and the names are
            // sorted with the default string comparer.
            var segments = await _loadSegments(ct);
            availableSegments = (segments ?? new List<string>()).OrderBy(s => s).ToList();

            // If we have previous criteria, restore it
            if (previousCriteria != null && previousCriteria.Count > 0)
            {
                // The stored logic is applied only when there are criteria to restore. Without a
                // value, the current setting is kept, which starts as AND.
                if (previousUseAndLogic.HasValue)
                {
                    UseAndLogic = previousUseAndLogic.Value;
                }

                // Existing groups are not cleared first, so a second call appends to them.
                foreach (var criteria in previousCriteria)
                {
                    var group = new SearchCriteriaGroup(availableSegments, Groups.Count + 1);
                    group.RemoveRequested += OnGroupRemoveRequested;
                    Groups.Add(group);

                    // Restore the criteria to the new group
                    group.RestoreFromCriteria(criteria);
                }
                UpdateGroupNumbers();

                OnPropertyChanged(nameof(CanRemoveGroup));
            }
            else
            {
                AddGroup();
            }
        }

        // Add a new empty group
        public void AddGroup()
        {
            // A new group preselects the first available segment, if there is one.
            var group = new SearchCriteriaGroup(availableSegments, Groups.Count + 1);
            group.RemoveRequested += OnGroupRemoveRequested;
            Groups.Add(group);
            UpdateGroupNumbers();
            OnPropertyChanged(nameof(CanRemoveGroup));
        }

        private void OnGroupRemoveRequested(SearchCriteriaGroup group)
        {
            RemoveGroup(group);
        }

        // Remove a specific group, but keep at least one
        public void RemoveGroup(SearchCriteriaGroup group)
        {
            // This guard is the only enforcement; CanRemoveGroup merely disables the buttons.
            if (Groups.Count <= 1)
                return;  // Never remove the last group

            // Unsubscribing lets the removed group be discarded without a live handler back into
            // this view model.
            group.RemoveRequested -= OnGroupRemoveRequested;
            Groups.Remove(group);
            UpdateGroupNumbers();
            OnPropertyChanged(nameof(CanRemoveGroup));
        }

        // Update all group numbers to 1, 2, 3, 4...
        void UpdateGroupNumbers()
        {
            // Removing group 2 of 3 leaves the numbers 1 and 3, which this loop turns into 1 and
            // 2.
            for (int i = 0; i < Groups.Count; i++)
            {
                Groups[i].GroupNumber = i + 1;
            }
        }

        // Build a nice description of the whole search
        public string GetSearchDescription()
        {
            // Groups is empty only before InitializeAsync or AddGroup has run.
            if (Groups.Count == 0)
                return BoundTextStrings.Results_None;

            // A single group is described without the surrounding prefix and suffix.
            if (Groups.Count == 1)
                return Groups[0].GetDescription();

            // Each group is wrapped in the prefix and suffix and then joined with the AND or OR
            // separator, for example "(A) AND (B)" style output.
            var parts = Groups.Select(g => BoundTextStrings.Advanced_GroupPrefix + g.GetDescription() + BoundTextStrings.Advanced_GroupSuffix);
            return string.Join(UseAndLogic ? BoundTextStrings.Advanced_AndWithSpaces : BoundTextStrings.Advanced_OrWithSpaces, parts);
        }

        // Check if we have enough info to do a search
        public bool HasValidSearch()
        {
            // This uses the same test as the filter in CreateSavedSearchFromCurrentState, so a
            // valid search always yields at least one criterion.
            return Groups.Any(g => !string.IsNullOrEmpty(g.SelectedSegment));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller in this class passes nameof explicitly, so the CallerMemberName default is
        /// not relied on.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
