/*
 * Holds the field indexes and the active condition. FieldLabel combines this model's own field
 * path with, when a condition is set, the condition's field path and its value, using WI() when
 * that value is null or empty.
 */
namespace WelviRo;

public sealed partial class UniqueValuesViewModel
{
    public FieldCondition? ActiveCondition { get; private set; }

    public int FieldIndex { get; }
    public int ComponentIndex { get; }
    public int SubComponentIndex { get; }

    public string FieldLabel
    {
        get
        {
            var label = FieldAt(FieldIndex, ComponentIndex, SubComponentIndex);
            var f = ActiveCondition;
            if (f != null)
                label += $"{Resources2.UiStrings.aNR()}{FieldAt(f.FieldIndex, f.ComponentIndex, f.SubComponentIndex)}" +
                         $"{Resources2.UiStrings.aMe()}{(string.IsNullOrEmpty(f.Value) ? Resources2.UiStrings.WI() : f.Value)}{Resources2.UiStrings.Fl()}";
            return label;
        }
    }
}
