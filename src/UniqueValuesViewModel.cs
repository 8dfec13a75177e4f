/*
 * Wraps each distinct field value in a checkable item and exposes the list, a count caption and a
 * field label. CheckableUniqueValue raises a change notification whenever IsChecked is set.
 * UniqueValuesViewModel is built with a segment and field, component and sub-component indexes,
 * and fills Values once. ReplaceValues later swaps in a new collection together with the active
 * condition and clears any visible-count override.
 */
using System.Collections.ObjectModel;
using ApiPayloads;

namespace WelviRo;

public sealed class CheckableUniqueValue : System.ComponentModel.INotifyPropertyChanged
{
    public UniqueValue Value { get; }
    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        // The notification is raised on every set, even when the value does not change.
        set { _isChecked = value; Raise(Resources2.UiStrings.ash()); }
    }
    public CheckableUniqueValue(UniqueValue value) => Value = value;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new(name));
}

public sealed partial class UniqueValuesViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The setter is private so that ReplaceValues can swap the whole collection, and bindings only
    /// see the new collection through the change notification it raises.
    /// </summary>
    public ObservableCollection<CheckableUniqueValue> Values { get; private set; } = [];
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Null means there is no visible-count override, so CountText shows only the total.
    /// </summary>
    int? _visibleCount;
    public void SetVisibleCount(int? visible) { _visibleCount = visible; Raise(Resources2.UiStrings.asI()); }
    public string CountText {
        get {
            // The visible-and-total form is used only when a visible count is set and differs from
            // the total. For example, 3 visible of 10 uses it, while 10 of 10 or null falls
            // through to the plain total. The plain form picks asi() for exactly 1 and aIQ()
            // otherwise.
            if (_visibleCount is int visible && visible != Values.Count)
                return $"{visible.ToString(Resources2.UiStrings.fT())}{Resources2.UiStrings.FO()}" +
                       $"{Values.Count.ToString(Resources2.UiStrings.fT())}{Resources2.UiStrings.FK()}" +
                       $"{Pluralizer.ChooseForm(Values.Count, Resources2.UiStrings.asi(), null!)}";
            return $"{Values.Count.ToString(Resources2.UiStrings.fT())}{Resources2.UiStrings.FK()}" +
                   $"{(Values.Count == 1 ? Resources2.UiStrings.asi() : Resources2.UiStrings.aIQ())}";
        }
    }
    readonly string _segment;
    public string Segment => _segment;

    public UniqueValuesViewModel(IEnumerable<UniqueValue> values, string segment, int fieldIndex,
        int componentIndex, int subComponentIndex = 0)
    {
        _segment = segment;
        FieldIndex = fieldIndex;
        ComponentIndex = componentIndex;
        SubComponentIndex = subComponentIndex;
        foreach (var v in values) Values.Add(new CheckableUniqueValue(v));
        Raise(Resources2.UiStrings.asI());
    }

    string FieldAt(int f, int c, int s)
    {
        // A sub-component index above zero always adds both the component and the sub-component,
        // even when c is 0. Otherwise the component is added only when c is above zero, so (3, 0,
        // 0) gives just the segment, GQ() and 3.
        if (s > 0) return $"{Segment}{Resources2.UiStrings.GQ()}{f}{Resources2.UiStrings.ay()}{c}{Resources2.UiStrings.ay()}{s}";
        return c > 0 ? $"{Segment}{Resources2.UiStrings.GQ()}{f}{Resources2.UiStrings.ay()}{c}"
                     : $"{Segment}{Resources2.UiStrings.GQ()}{f}";
    }

    public void ReplaceValues(System.Collections.Generic.IEnumerable<UniqueValue> values,
                              FieldCondition condition)
    {
        // The new collection is built before it is assigned, so the old collection is never
        // changed in place.
        var fresh = new ObservableCollection<CheckableUniqueValue>();
        foreach (var v in values) fresh.Add(new CheckableUniqueValue(v));
        Values = fresh; Raise(Resources2.UiStrings.asJ());
        ActiveCondition = condition;
        // The old visible count refers to the previous list, so it is cleared before CountText is
        // raised.
        _visibleCount = null;
        Raise(Resources2.UiStrings.asj()); Raise(Resources2.UiStrings.asI()); Raise(Resources2.UiStrings.asK());
    }

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new(name));
}
