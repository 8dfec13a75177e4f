/*
 * Holds the editable state of one criteria group. That state is a segment chosen from a copy of
 * the supplied list, a field and a component from lists that are rebuilt on each choice, a must or
 * must-not-exist flag, a phrase, and a case-insensitive flag. Choices cascade. Setting
 * SelectedSegment rebuilds Fields from Hl7FieldNames and selects the "Any" field, and that
 * selection rebuilds Components and selects the "Any" component. Because each step resets the
 * next, anything that sets them, as RestoreFromCriteria does, must go segment, then field, then
 * component. Index 0 means "Any" in both lists. GetDescription renders the state as text, and
 * RequestRemove hands removal to whoever handles RemoveRequested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;

namespace WelviRo
{
    /// <summary>
    /// Represents a group of search criteria that can filter messages by segment and phrase
    /// </summary>
    public class SearchCriteriaGroup : INotifyPropertyChanged
    {
        // Data storage for segments (PID, PV1, EVN, etc.)
        private readonly ObservableCollection<string> _segments;
        
        // What segment the user selected (like "PID")
        private string _selectedSegment;
        
        // The phrase to search for
        private string _phrase;

        // Whether the search is case-insensitive
        private bool _wildcardSearch;

        // True means "must exist", false means "must not exist"
        private bool _mustExist = true;
        
        // Which group number this is (1, 2, 3, 4)
        private int _groupNumber;

        // Field selection
        private readonly ObservableCollection<FieldItem> _fields;
        /// <summary>
        /// This is null while no segment is selected.
        /// </summary>
        private FieldItem _selectedField;

        // Component selection
        private readonly ObservableCollection<ComponentItem> _components;
        private ComponentItem _selectedComponent;
        
        // Called when the remove button is clicked
        public event Action<SearchCriteriaGroup> RemoveRequested;

        /// <summary>
        /// Set up everything when the group is created
        /// </summary>
        public SearchCriteriaGroup(List<string> availableSegments, int groupNumber)
        {
            // Set through the field without notification, since nothing can be subscribed yet.
            _groupNumber = groupNumber;
            
            // Create the dropdowns for the UI
            _segments = new ObservableCollection<string>(availableSegments);

            // Both lists must exist before a segment is selected below, because the
            // SelectedSegment setter fills them.
            _fields = new ObservableCollection<FieldItem>();
            _components = new ObservableCollection<ComponentItem>();

            // Pick the first segment by default
            if (_segments.Count > 0)
            {
                // Going through the property loads the fields. With an empty list, the segment
                // stays null and Fields and Components stay empty.
                SelectedSegment = _segments[0];
            }
        }

        /// <summary>
        /// Current group number - used to display "Group 1", "Group 2", etc.
        /// </summary>
        public int GroupNumber
        {
            get { return _groupNumber; }
            set
            {
                _groupNumber = value;
                OnPropertyChanged(nameof(GroupNumber));
            }
        }

        /// <summary>
        /// All available segment names (PID, PV1, EVN, etc.) for the dropdown
        /// </summary>
        public ObservableCollection<string> Segments => _segments;

        /// <summary>
        /// All available fields for the dropdown
        /// </summary>
        public ObservableCollection<FieldItem> Fields => _fields;

        /// <summary>
        /// All available components for the dropdown
        /// </summary>
        public ObservableCollection<ComponentItem> Components => _components;

        /// <summary>
        /// What segment the user chose (like "PID")
        /// </summary>
        public string SelectedSegment
        {
            get { return _selectedSegment; }
            set
            {
                // Reselecting the same segment does nothing, so the current field and component
                // choices survive. SelectedField has no such check.
                if (_selectedSegment != value)
                {
                    _selectedSegment = value;
                    OnPropertyChanged(nameof(SelectedSegment));
                    OnPropertyChanged(nameof(HasSpecificField));
                    // The reload runs after the notifications and replaces both dependent lists
                    // and their selections.
                    LoadFieldsForSelectedSegment(value);
                }
            }
        }

        /// <summary>
        /// The field that was selected
        /// </summary>
        public FieldItem SelectedField
        {
            get { return _selectedField; }
            set
            {
                // There is no equality check, so assigning the same field again still rebuilds
                // Components and resets the component to "Any".
                _selectedField = value;
                OnPropertyChanged(nameof(SelectedField));
                OnPropertyChanged(nameof(HasSpecificField));
                LoadComponentsForSelectedField(value);
            }
        }

        /// <summary>
        /// The component that was selected
        /// </summary>
        public ComponentItem SelectedComponent
        {
            get { return _selectedComponent; }
            set
            {
                _selectedComponent = value;
                OnPropertyChanged(nameof(SelectedComponent));
            }
        }

        /// <summary>
        /// True if user wants to find messages that HAVE this
        /// </summary>
        public bool MustExist
        {
            get { return _mustExist; }
            set
            {
                // MustNotExist is derived from the same flag, so both are raised.
                _mustExist = value;
                OnPropertyChanged(nameof(MustExist));
                OnPropertyChanged(nameof(MustNotExist));
            }
        }

        /// <summary>
        /// For radio buttons (opposite of MustExist)
        /// </summary>
        public bool MustNotExist
        {
            get { return !_mustExist; }
            set
            {
                // This writes the flag behind MustExist, inverted, so the two radio buttons stay
                // opposite.
                _mustExist = !value;
                OnPropertyChanged(nameof(MustNotExist));
                OnPropertyChanged(nameof(MustExist));
            }
        }

        /// <summary>
        /// The text that the user wants to search for inside the selected segment
        /// </summary>
        public string Phrase
        {
            get { return _phrase; }
            set
            {
                _phrase = value;
                OnPropertyChanged(nameof(Phrase));
            }
        }

        /// <summary>
        /// True if the search is case-insensitive
        /// </summary>
        public bool WildcardSearch
        {
            get { return _wildcardSearch; }
            set
            {
                _wildcardSearch = value;
                OnPropertyChanged(nameof(WildcardSearch));
            }
        }

        /// <summary>
        /// True if a specific field is selected (not "Any")
        /// </summary>
        public bool HasSpecificField
        {
            // Index 0 is the "Any" entry, so it does not count as a specific field.
            get { return !string.IsNullOrEmpty(SelectedSegment) && SelectedField != null && SelectedField.Index > 0; }
        }

        /// <summary>
        /// A group takes part in a search only once a segment is chosen.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(SelectedSegment);

        /// <summary>
        /// The saved form of this group. An unselected field or component becomes null, while the
        /// "Any" choice becomes index 0.
        /// </summary>
        public SearchCriteria ToSearchCriteria() => new SearchCriteria(
            SelectedSegment,
            SelectedField?.Index,
            SelectedComponent?.Index,
            MustExist,
            Phrase,
            WildcardSearch);

        /// <summary>
        /// Tell the parent window to remove this group
        /// </summary>
        public void RequestRemove()
        {
            // If no handler is attached, nothing happens. The owner may still refuse, since the
            // view model never removes its last group.
            RemoveRequested?.Invoke(this);
        }

        /// <summary>
        /// Restore the UI state from a saved SearchCriteria object
        /// </summary>
        public void RestoreFromCriteria(SearchCriteria criteria)
        {
            // Select the saved segment if it's available
            if (Segments.Contains(criteria.Segment))
            {
                // If the saved segment is missing, the current selection stays, and the field and
                // component lookups below search that segment's lists instead.
                SelectedSegment = criteria.Segment;
            }

            // Select the saved field if it matches
            if (criteria.FieldIndex.HasValue && criteria.FieldIndex.Value > 0)
            {
                // Fields has just been rebuilt for the new segment. If the segment was unchanged,
                // the setter skipped the rebuild and the existing list is searched. A null or zero
                // index leaves "Any" selected.
                var matchingField = Fields.FirstOrDefault(f => f.Index == criteria.FieldIndex.Value);
                if (matchingField != null)
                {
                    // This rebuilds Components, so the component lookup below must come after it.
                    SelectedField = matchingField;
                }
            }

            // Select the saved component if it matches
            if (criteria.ComponentIndex.HasValue && criteria.ComponentIndex.Value > 0)
            {
                // This matches against the components of the field selected just above, or against
                // the lone "Any" entry if no field matched.
                var matchingComponent = Components.FirstOrDefault(c => c.Index == criteria.ComponentIndex.Value);
                if (matchingComponent != null)
                {
                    SelectedComponent = matchingComponent;
                }
            }

            // Set the remaining properties
            MustExist = criteria.MustExist;
            // The phrase and flags are restored even when the segment or field could not be
            // matched.
            Phrase = criteria.Phrase;
            WildcardSearch = criteria.WildcardSearch;
        }

        /// <summary>
        /// Load field definitions from Hl7FieldNames for the given segment name
        /// </summary>
        void LoadFieldsForSelectedSegment(string segmentName)
        {
            // Setting SelectedField to null calls LoadComponentsForSelectedField(null), which puts
            // the "Any" component back and selects it. The next line then clears that selection.
            // So for an empty segment the method returns with no fields and one unselected "Any"
            // component.
            Fields.Clear();
            Components.Clear();
            SelectedField = null;
            SelectedComponent = null;

            if (string.IsNullOrEmpty(segmentName))
                return;

            // Always add the "Any" option first (index 0)
            Fields.Add(new FieldItem(0, BoundTextStrings.Advanced_AnyField));

            // Load fields from Hl7FieldNames
            var fieldDefinitions = Hl7FieldNames.GetFieldsForSegment(segmentName);
            // Each label is built as segment, index and name, for example "PID.3: " followed by
            // the name from Hl7FieldNames.
            foreach (var (index, name) in fieldDefinitions)
            {
                Fields.Add(new FieldItem(index, $"{segmentName}.{index}: {name}"));
            }

            // Select the first field (Any) by default
            if (Fields.Count > 0)
            {
                // The list always holds at least the "Any" entry here. Selecting it triggers the
                // component reload.
                SelectedField = Fields[0];
            }
        }

        /// <summary>
        /// Load component definitions based on the selected field's data type
        /// </summary>
        void LoadComponentsForSelectedField(FieldItem field)
        {
            // The list is cleared before the "Any" entry is added, so "Any" is always first, at
            // index 0.
            Components.Clear();
            SelectedComponent = null;

            // Always add the "Any" option first (index 0)
            Components.Add(new ComponentItem(0, BoundTextStrings.Advanced_AnyComponent));

            // With no field, the "Any" field or no segment, only the "Any" component is offered.
            if (field == null || field.Index == 0 || string.IsNullOrEmpty(SelectedSegment))
            {
                SelectedComponent = Components[0];
                return;
            }

            // Look up the data type for the selected field
            var fieldKey = $"{SelectedSegment}.{field.Index}";
            // The key has the form "PID.3", the same text used in the field labels.
            var dataType = Hl7FieldNames.GetDataTypeForField(fieldKey);

            if (!string.IsNullOrEmpty(dataType))
            {
                // Load component names from known data type
                var componentDefinitions = Hl7FieldNames.GetComponentsForDataType(dataType);
                // Labels extend the field key, so component 2 of "PID.3" reads "PID.3.2: "
                // followed by its name.
                foreach (var (index, name) in componentDefinitions)
                {
                    Components.Add(new ComponentItem(index, $"{fieldKey}.{index}: {name}"));
                }
            }
            else
            {
                // Fall back to generic component names (1 through 10)
                for (int i = 1; i <= 10; i++)
                {
                    // When no data type is known, ten unnamed entries from ".1" to ".10" are
                    // offered.
                    Components.Add(new ComponentItem(i, $"{fieldKey}.{i}"));
                }
            }

            // Select "Any" component by default
            SelectedComponent = Components[0];
        }

        /// <summary>
        /// Build description like "PID must exist with phrase 'test'"
        /// </summary>
        public string GetDescription()
        {
            // The output looks like this: segment PID, field 3, component 2, must exist, phrase x
            // gives "PID.3.2" plus the must-exist text, then the phrase text around x. The
            // component is shown only when a specific field is selected. The case-insensitive note
            // appears only when there is a phrase.
            var sb = new StringBuilder();
            
            // Start with the segment name
            if (!string.IsNullOrEmpty(SelectedSegment))
            {
                sb.Append(SelectedSegment);

                // Add field qualifier if a specific field is selected
                if (SelectedField != null && SelectedField.Index > 0)
                {
                    sb.Append($".{SelectedField.Index}");

                    // Add component qualifier if a specific component is selected
                    if (SelectedComponent != null && SelectedComponent.Index > 0)
                    {
                        sb.Append($".{SelectedComponent.Index}");
                    }
                }
            }
            
            // Add whether this must exist or not
            sb.Append(MustExist ? BoundTextStrings.Advanced_MustExist : BoundTextStrings.Advanced_MustNotExist);
            
            // Add the phrase if there is one
            if (!string.IsNullOrEmpty(Phrase))
            {
                sb.Append(BoundTextStrings.Advanced_WithPhrase + Phrase + BoundTextStrings.Advanced_PhraseEndQuote);

                // Add case-insensitive note if wildcard search is enabled
                if (WildcardSearch)
                {
                    sb.Append(BoundTextStrings.Advanced_CaseInsensitive);
                }
            }
            
            return sb.ToString();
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

    /// <summary>
    /// A field item for the Field dropdown
    /// </summary>
    public class FieldItem
    {
        /// <summary>
        /// Index 0 marks the "Any" entry; other values are field positions taken from
        /// Hl7FieldNames.
        /// </summary>
        public int Index { get; }
        public string DisplayName { get; }

        public FieldItem(int index, string displayName)
        {
            Index = index;
            DisplayName = displayName;
        }

        /// <summary>
        /// WPF lists show an item's ToString when no display path is set, so this returns the
        /// label.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// A component item for the Component dropdown
    /// </summary>
    public class ComponentItem
    {
        /// <summary>
        /// Index 0 marks the "Any" entry; other values are component positions.
        /// </summary>
        public int Index { get; }
        public string DisplayName { get; }

        public ComponentItem(int index, string displayName)
        {
            Index = index;
            DisplayName = displayName;
        }

        /// <summary>
        /// This returns the label for the same reason as FieldItem.ToString.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
