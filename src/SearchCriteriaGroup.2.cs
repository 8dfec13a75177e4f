/*
 * Holds the editable state of one search condition: a cascade of segment, field and component
 * choices plus existence, phrase and wildcard settings, all exposed to binding through
 * PropertyChanged. A new segment rebuilds the field list and selects "(Any Field)". That selection
 * in turn rebuilds the component list and selects "(Any Component)", so every segment change
 * resets the lower levels. RestoreFromCriteria depends on this cascade and must set the segment,
 * then the field, then the component. FieldItem and ComponentItem pair an index, where 0 means
 * any, with a display label.
 */
using System.Text;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelviRo;

public class SearchCriteriaGroup : INotifyPropertyChanged
{
    private string? _selectedSegment;
    private FieldItem? _selectedField;
    private ComponentItem? _selectedComponent;
    /// <summary>
    /// A new group defaults to "exists".
    /// </summary>
    private bool _mustExist = true;
    private string? _phrase;
    private bool _wildcardSearch;
    private int _groupNumber;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised by RequestRemove so that the owner performs the removal; the group never removes
    /// itself.
    /// </summary>
    public event Action<SearchCriteriaGroup>? RemoveRequested;

    public SearchCriteriaGroup(List<string> availableSegments, int groupNumber)
    {
        _groupNumber = groupNumber;
        // The segment list is copied into a new collection, so later changes to the caller's list
        // do not reach this group.
        Segments = new ObservableCollection<string>(availableSegments);
        Fields = new ObservableCollection<FieldItem>();
        Components = new ObservableCollection<ComponentItem>();
        
        if (Segments.Count > 0)
        {
            // Going through the setter triggers field loading. With no segments, the segment stays
            // null and the field and component lists stay empty.
            SelectedSegment = Segments[0];
        }
    }

    public int GroupNumber
    {
        get => _groupNumber;
        set
        {
            _groupNumber = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<string> Segments { get; }
    public ObservableCollection<FieldItem> Fields { get; }
    public ObservableCollection<ComponentItem> Components { get; }

    public string? SelectedSegment
    {
        get => _selectedSegment;
        set
        {
            // The guard keeps a repeated assignment of the same segment from wiping the chosen
            // field and component.
            if (_selectedSegment != value)
            {
                _selectedSegment = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSpecificField));
                LoadFieldsForSegment(value);
            }
        }
    }

    public FieldItem? SelectedField
    {
        get => _selectedField;
        set
        {
            _selectedField = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSpecificField));
            // No equality guard here: even reassigning the same field rebuilds the components and
            // resets the choice to "(Any Component)".
            LoadComponentsForField(value);
        }
    }

    public ComponentItem? SelectedComponent
    {
        get => _selectedComponent;
        set
        {
            _selectedComponent = value;
            OnPropertyChanged();
        }
    }

    public bool MustExist
    {
        get => _mustExist;
        set
        {
            _mustExist = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MustNotExist));
        }
    }

    public bool MustNotExist
    {
        get => !_mustExist;
        set
        {
            _mustExist = !value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MustExist));
        }
    }

    public string? Phrase
    {
        get => _phrase;
        set
        {
            _phrase = value;
            OnPropertyChanged();
        }
    }

    public bool WildcardSearch
    {
        get => _wildcardSearch;
        set
        {
            _wildcardSearch = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Returns false for "(Any Field)", because that entry has index 0.
    /// </summary>
    public bool HasSpecificField => !string.IsNullOrEmpty(SelectedSegment) && 
                                     SelectedField != null && 
                                     SelectedField.Index > 0;

    public void RequestRemove()
    {
        // Does nothing when no owner has subscribed.
        RemoveRequested?.Invoke(this);
    }

    /// <summary>
    /// Restore this group's state from a SearchCriteria object
    /// </summary>
    public void RestoreFromCriteria(SearchCriteria criteria)
    {
        // Set segment
        if (Segments.Contains(criteria.Segment))
        {
            // An unknown segment leaves the current one, which is the first from the constructor.
            // The field and component lookups below then search that segment's lists.
            SelectedSegment = criteria.Segment;
        }

        // Set field
        if (criteria.FieldIndex.HasValue && criteria.FieldIndex.Value > 0)
        {
            // This lookup works only because the segment setter above has already filled Fields. A
            // null or 0 index keeps "(Any Field)".
            var field = Fields.FirstOrDefault(f => f.Index == criteria.FieldIndex.Value);
            if (field != null)
            {
                SelectedField = field;
            }
        }

        // Set component
        if (criteria.ComponentIndex.HasValue && criteria.ComponentIndex.Value > 0)
        {
            // Components was filled by the SelectedField setter just above.
            var component = Components.FirstOrDefault(c => c.Index == criteria.ComponentIndex.Value);
            if (component != null)
            {
                SelectedComponent = component;
            }
        }

        // Set other properties
        MustExist = criteria.MustExist;
        // These settings are copied unconditionally, whether or not the segment and field lookups
        // succeeded.
        Phrase = criteria.Phrase;
        WildcardSearch = criteria.WildcardSearch;
    }

    private void LoadFieldsForSegment(string? segment)
    {
        Fields.Clear();
        Components.Clear();
        // Setting the field to null runs LoadComponentsForField(null), which adds and selects
        // "(Any Component)". The next line then clears that selection. For an empty segment, the
        // method returns with that one entry unselected.
        SelectedField = null;
        SelectedComponent = null;

        if (string.IsNullOrEmpty(segment)) return;

        // Index 0 acts as the "any field" sentinel and always heads the list.
        Fields.Add(new FieldItem(0, "(Any Field)"));

        var fields = Hl7FieldNames.GetFieldsForSegment(segment, null);
        foreach (var (index, description) in fields)
        {
            // Each field is labelled like "PID-5: description" for segment PID and index 5.
            Fields.Add(new FieldItem(index, $"{segment}-{index}: {description}"));
        }

        if (Fields.Count > 0)
        {
            // Selecting "(Any Field)" cascades into LoadComponentsForField, which fills the
            // components.
            SelectedField = Fields[0];
        }
    }

    private void LoadComponentsForField(FieldItem? field)
    {
        Components.Clear();
        SelectedComponent = null;
        // This entry is added before any early return, so Components[0] always exists on both exit
        // paths.
        Components.Add(new ComponentItem(0, "(Any Component)"));

        if (field == null || field.Index == 0 || string.IsNullOrEmpty(_selectedSegment))
        {
            SelectedComponent = Components[0];
            return;
        }

        // The segment and field are joined as "PID-5" to look up the field's data type.
        var fieldRef = $"{_selectedSegment}-{field.Index}";
        var dataType = Hl7FieldNames.GetDataTypeForField(fieldRef);

        if (!string.IsNullOrEmpty(dataType))
        {
            var components = Hl7FieldNames.GetComponentsForDataType(dataType, null);
            foreach (var (index, description) in components)
            {
                // Components are labelled like "PID-5.1: description".
                Components.Add(new ComponentItem(index, $"{_selectedSegment}-{field.Index}.{index}: {description}"));
            }
        }
        else
        {
            // Default: show components 1-10 if no data type found
            for (int i = 1; i <= 10; i++)
            {
                // With no known data type, ten numbered components are offered without
                // descriptions.
                Components.Add(new ComponentItem(i, $"{_selectedSegment}-{field.Index}.{i}"));
            }
        }

        SelectedComponent = Components[0];
    }

    /// <summary>
    /// Example: segment PID, field 5, component 1, MustExist set, phrase "abc" with wildcard gives
    /// `PID-5.1 exists = "abc"*`. A component appears only when a specific field is chosen.
    /// </summary>
    public string GetDescription()
    {
        var sb = new StringBuilder();
        
        if (!string.IsNullOrEmpty(SelectedSegment))
        {
            sb.Append(SelectedSegment);
            if (SelectedField != null && SelectedField.Index > 0)
            {
                sb.Append($"-{SelectedField.Index}");
                if (SelectedComponent != null && SelectedComponent.Index > 0)
                {
                    sb.Append($".{SelectedComponent.Index}");
                }
            }
        }
        
        // The existence word is appended even when no segment is set.
        sb.Append(MustExist ? " exists" : " not exists");
        
        if (!string.IsNullOrEmpty(Phrase))
        {
            sb.Append($" = \"{Phrase}\"");
            // The asterisk goes after the closing quote and only when a phrase is present.
            if (WildcardSearch) sb.Append("*");
        }

        return sb.ToString();
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// ToString returns the label, so anything that shows the item as text displays DisplayName.
/// </summary>
public class FieldItem
{
    public int Index { get; }
    public string DisplayName { get; }

    public FieldItem(int index, string displayName)
    {
        Index = index;
        DisplayName = displayName;
    }

    public override string ToString() => DisplayName;
}

/// <summary>
/// Same shape as FieldItem; index 0 stands for "(Any Component)".
/// </summary>
public class ComponentItem
{
    public int Index { get; }
    public string DisplayName { get; }

    public ComponentItem(int index, string displayName)
    {
        Index = index;
        DisplayName = displayName;
    }

    public override string ToString() => DisplayName;
}
