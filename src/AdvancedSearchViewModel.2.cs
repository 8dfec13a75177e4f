using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelviRo;

/// <summary>
/// Holds the AND/OR-joined condition groups for the advanced search form. Once initialised there is
/// always at least one group, and groups are numbered 1..n in list order.
/// </summary>
public class AdvancedSearchViewModel : INotifyPropertyChanged
{
    private readonly SqliteRepository _repo;
    private bool _useAndLogic = true;
    private List<string> _availableSegments = new();
    private SavedSearch? _selectedSavedSearch;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AdvancedSearchViewModel(SqliteRepository repo)
    {
        _repo = repo;
        Groups = new ObservableCollection<SearchCriteriaGroup>();
        SavedSearches = new ObservableCollection<SavedSearch>();
    }

    /// <summary>
    /// Collection of search criteria groups
    /// </summary>
    public ObservableCollection<SearchCriteriaGroup> Groups { get; }

    /// <summary>
    /// Collection of saved searches
    /// </summary>
    public ObservableCollection<SavedSearch> SavedSearches { get; }

    /// <summary>
    /// Currently selected saved search (for rename/move/delete operations)
    /// </summary>
    public SavedSearch? SelectedSavedSearch
    {
        get => _selectedSavedSearch;
        set
        {
            _selectedSavedSearch = value;
            // The HasSelectedSavedSearch, CanMoveUp and CanMoveDown values are computed from the
            // selection, so bindings must be told they changed too.
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedSavedSearch));
            OnPropertyChanged(nameof(CanMoveUp));
            OnPropertyChanged(nameof(CanMoveDown));
        }
    }

    /// <summary>
    /// Whether a saved search is selected
    /// </summary>
    public bool HasSelectedSavedSearch => _selectedSavedSearch != null;

    /// <summary>
    /// Whether the selected saved search can be moved up
    /// </summary>
    public bool CanMoveUp => _selectedSavedSearch != null && SavedSearches.IndexOf(_selectedSavedSearch) > 0;

    /// <summary>
    /// Whether the selected saved search can be moved down
    /// </summary>
    public bool CanMoveDown => _selectedSavedSearch != null && 
                               SavedSearches.IndexOf(_selectedSavedSearch) < SavedSearches.Count - 1;

    /// <summary>
    /// Load saved searches from the saved search service
    /// </summary>
    public async Task LoadSavedSearchesAsync()
    {
        var service = App.SavedSearchService;
        await service.LoadAsync();
        
        SavedSearches.Clear();
        foreach (var search in service.SavedSearches)
        {
            SavedSearches.Add(search);
        }
    }

    /// <summary>
    /// Refresh the SavedSearches collection from the service
    /// </summary>
    public void RefreshSavedSearches()
    {
        // The collection is rebuilt from the service, so the selection is remembered by Id rather
        // than by reference. If no rebuilt item has that Id, the selection becomes null.
        var selectedId = _selectedSavedSearch?.Id;
        
        SavedSearches.Clear();
        foreach (var search in App.SavedSearchService.SavedSearches)
        {
            SavedSearches.Add(search);
        }
        
        // Restore selection
        if (selectedId != null)
        {
            SelectedSavedSearch = SavedSearches.FirstOrDefault(s => s.Id == selectedId);
        }
    }

    /// <summary>
    /// Apply a saved search to the current form
    /// </summary>
    public void ApplySavedSearch(SavedSearch search)
    {
        // Clear existing groups
        while (Groups.Count > 0)
        {
            // Detach each handler before removal, so a discarded group cannot call RemoveGroup on
            // this view model.
            Groups[0].RemoveRequested -= OnGroupRemoveRequested;
            Groups.RemoveAt(0);
        }

        UseAndLogic = search.UseAndLogic;

        // A saved search with no groups still yields one blank group, keeping the
        // at-least-one-group rule.
        if (search.Groups.Count == 0)
        {
            AddGroup();
            return;
        }

        foreach (var criteria in search.Groups)
        {
            // Count + 1 is a provisional number; UpdateGroupNumbers renumbers every group
            // afterwards.
            var group = new SearchCriteriaGroup(_availableSegments, Groups.Count + 1);
            group.RemoveRequested += OnGroupRemoveRequested;
            Groups.Add(group);
            group.RestoreFromCriteria(criteria);
        }

        UpdateGroupNumbers();
        OnPropertyChanged(nameof(CanRemoveGroup));
    }

    /// <summary>
    /// Create a SavedSearch from current form state
    /// </summary>
    public SavedSearch CreateSavedSearchFromCurrentState(string name)
    {
        // Groups with no segment are dropped, so the saved search can have fewer groups than the
        // form. "(Any Field)" is stored as index 0, while null means no field was selected.
        var criteria = Groups
            .Where(g => !string.IsNullOrEmpty(g.SelectedSegment))
            .Select(g => new SearchCriteria(
                g.SelectedSegment,
                g.SelectedField?.Index,
                g.SelectedComponent?.Index,
                g.MustExist,
                g.Phrase,
                g.WildcardSearch))
            .ToList();

        return new SavedSearch
        {
            Name = name,
            UseAndLogic = UseAndLogic,
            Groups = criteria,
            CreatedAt = DateTime.Now,
            LastUsedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Whether AND logic is used (vs OR)
    /// </summary>
    public bool UseAndLogic
    {
        get => _useAndLogic;
        set
        {
            _useAndLogic = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UseOrLogic));
        }
    }

    /// <summary>
    /// Whether OR logic is used
    /// </summary>
    public bool UseOrLogic
    {
        get => !_useAndLogic;
        set
        {
            // Both properties share _useAndLogic, and each notifies the other so paired radio
            // buttons stay in sync.
            _useAndLogic = !value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UseAndLogic));
        }
    }

    /// <summary>
    /// Whether a group can be removed (must have at least 1)
    /// </summary>
    public bool CanRemoveGroup => Groups.Count > 1;

    /// <summary>
    /// Initialize the ViewModel by loading available segments and optionally restoring previous criteria
    /// </summary>
    public async Task InitializeAsync(
        CancellationToken ct,
        List<SearchCriteria>? previousCriteria = null,
        bool? previousUseAndLogic = null)
    {
        _availableSegments = await _repo.GetDistinctSegmentsAsync(ct);
        // Sorting matters because a new group preselects Segments[0], so it starts on the first
        // segment in sort order.
        _availableSegments = _availableSegments.OrderBy(s => s).ToList();

        // An empty list is treated like null and gives one blank group. previousUseAndLogic is
        // applied only when there are criteria to restore.
        if (previousCriteria != null && previousCriteria.Count > 0)
        {
            // Restore previous search criteria and logic operator
            if (previousUseAndLogic.HasValue)
                UseAndLogic = previousUseAndLogic.Value;
            
            foreach (var criteria in previousCriteria)
            {
                var group = new SearchCriteriaGroup(_availableSegments, Groups.Count + 1);
                group.RemoveRequested += OnGroupRemoveRequested;
                Groups.Add(group);
                group.RestoreFromCriteria(criteria);
            }
            UpdateGroupNumbers();
            OnPropertyChanged(nameof(CanRemoveGroup));
        }
        else
        {
            // Start with one empty group
            AddGroup();
        }
    }

    /// <summary>
    /// Add a new search criteria group
    /// </summary>
    public void AddGroup()
    {
        var group = new SearchCriteriaGroup(_availableSegments, Groups.Count + 1);
        group.RemoveRequested += OnGroupRemoveRequested;
        Groups.Add(group);
        UpdateGroupNumbers();
        OnPropertyChanged(nameof(CanRemoveGroup));
    }

    private void OnGroupRemoveRequested(SearchCriteriaGroup group)
    {
        RemoveGroup(group);
    }

    /// <summary>
    /// Remove a search criteria group
    /// </summary>
    public void RemoveGroup(SearchCriteriaGroup group)
    {
        // Refuse to remove the last group, keeping the form usable and CanRemoveGroup consistent.
        if (Groups.Count <= 1) return;

        group.RemoveRequested -= OnGroupRemoveRequested;
        Groups.Remove(group);
        UpdateGroupNumbers();
        OnPropertyChanged(nameof(CanRemoveGroup));
    }

    /// <summary>
    /// Update group numbers after add/remove
    /// </summary>
    private void UpdateGroupNumbers()
    {
        for (int i = 0; i < Groups.Count; i++)
        {
            Groups[i].GroupNumber = i + 1;
        }
    }

    /// <summary>
    /// Get a human-readable description of the search
    /// </summary>
    public string GetSearchDescription()
    {
        if (Groups.Count == 0) return "";

        // A single group is returned without parentheses. Two groups give, for example, "(PID-5
        // exists) AND (OBX not exists)".
        if (Groups.Count == 1)
        {
            return Groups[0].GetDescription();
        }

        var descriptions = Groups.Select(g => $"({g.GetDescription()})");
        var logic = UseAndLogic ? " AND " : " OR ";
        return string.Join(logic, descriptions);
    }

    /// <summary>
    /// Check if the current criteria are valid for search
    /// </summary>
    public bool HasValidSearch()
    {
        // Matches the filter in CreateSavedSearchFromCurrentState: only groups with a segment
        // count as search terms.
        return Groups.Any(g => !string.IsNullOrEmpty(g.SelectedSegment));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
