/*
 * Holds one profile-panel row and derives its display text on each read from the immutable
 * positional values. A row can carry two notes: a blank breakdown, which needs both blank counts
 * above zero, and a spelling note, which needs more than one distinct spelling. When both apply,
 * the blank breakdown wins for both the note text and its tooltip. ClickTooltip depends only on
 * Kind. IsSelected is the only mutable state and the only property that raises change
 * notifications.
 */
using System.ComponentModel;

namespace WelviRo;

/// <summary>
/// One row of a profile panel: a value with its count and share. Kind marks rows that can be
/// clicked to filter; the spelling and blank counts feed the row's note.
/// </summary>
public sealed record ProfileRow(
    string Value,
    long Count,
    double Share,
    string PercentText,
    StatsFilterKind Kind = StatsFilterKind.None,
    int DistinctSpellings = 1,
    string Spellings = "",
    long BlankNotSent = 0L,
    long BlankEmptyComponents = 0L) : INotifyPropertyChanged
{
    /// <summary>
    /// This is the backing field for IsSelected. Equality compares only the positional values,
    /// so selecting a row does not change how it compares or hashes.
    /// </summary>
    private bool isSelected;

    /// <summary>
    /// Only the IsSelected setter raises this event. Every other property is computed from values
    /// that never change, so none of them needs a notification.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares the positional values only, leaving out selection state and event handlers.
    /// </summary>
    public bool Equals(ProfileRow? other) =>
        other is not null && Value == other.Value && Count == other.Count && Share.Equals(other.Share)
        && PercentText == other.PercentText && Kind == other.Kind && DistinctSpellings == other.DistinctSpellings
        && Spellings == other.Spellings && BlankNotSent == other.BlankNotSent
        && BlankEmptyComponents == other.BlankEmptyComponents;

    /// <summary>
    /// Hashes the same positional values that <see cref="Equals(ProfileRow?)" /> compares.
    /// </summary>
    public override int GetHashCode() =>
        System.HashCode.Combine(
            System.HashCode.Combine(Value, Count, Share, PercentText, Kind, DistinctSpellings, Spellings, BlankNotSent),
            BlankEmptyComponents);

    /// <summary>
    /// Case-insensitive, trimmed lookup key for this row's value.
    /// </summary>
    public string SelectionKey => Value.Trim().ToUpperInvariant();

    /// <summary>
    /// True when the blanks are split between "not sent" and empty placeholders.
    /// </summary>
    public bool HasBlankBreakdown => BlankNotSent > 0 && BlankEmptyComponents > 0;

    /// <summary>
    /// The breakdown counts as one line, e.g. "3 not sent, 2 empty".
    /// </summary>
    public string BlankBreakdownText => HasBlankBreakdown
        ? $"{BlankNotSent:N0} not sent, {BlankEmptyComponents:N0} empty"
        : "";

    /// <summary>
    /// Per-rule counts behind the mixed-blank row.
    /// </summary>
    public string BlankBreakdownTooltip => HasBlankBreakdown
        ? $"Of the blank values, {BlankNotSent:N0} message{(BlankNotSent == 1 ? " doesn't" : "s don't")} send an admit source at all " +
          $"(acceptable on their own).\n{BlankEmptyComponents:N0} message{(BlankEmptyComponents == 1 ? " sends" : "s send")} an empty placeholder for it instead" +
          " - needs fixing."
        : "";

    /// <summary>
    /// True when the same value appears under more than one spelling.
    /// </summary>
    public bool HasSpellingVariants => DistinctSpellings > 1;

    /// <summary>
    /// The spelling-count note itself, independent of any blank breakdown.
    /// </summary>
    public string SpellingsText => HasSpellingVariants
        ? $"{DistinctSpellings} spellings"
        : "";

    /// <summary>
    /// Every distinct spelling behind the count note.
    /// </summary>
    public string SpellingsTooltip => HasSpellingVariants
        ? $"The same PL1 code is sent under {DistinctSpellings} different spellings " +
          $"(each value is still linked to its code): {Spellings}"
        : "";

    /// <summary>
    /// True if either breakdown applies.
    /// </summary>
    public bool HasNote => HasBlankBreakdown || HasSpellingVariants;

    /// <summary>
    /// A blank-breakdown row's breakdown wins if both apply; otherwise the spellings note shows.
    /// </summary>
    public string NoteText => HasBlankBreakdown ? BlankBreakdownText : SpellingsText;

    /// <summary>
    /// Uses the same precedence as NoteText. For example, with BlankNotSent 3, BlankEmptyComponents
    /// 2 and DistinctSpellings 2, it shows the blank tooltip rather than the spellings list. With
    /// BlankNotSent 5 and BlankEmptyComponents 0, only the spellings tooltip can appear.
    /// </summary>
    public string NoteTooltip => HasBlankBreakdown ? BlankBreakdownTooltip : SpellingsTooltip;

    /// <summary>
    /// True on rows whose value can be used as a filter.
    /// </summary>
    public bool IsFilterable => Kind != StatsFilterKind.None;

    /// <summary>Tooltip hinting that the row is clickable; the text varies by filter kind.</summary>
    public string ClickTooltip => Kind switch
    {
        StatsFilterKind.MessageType => "View messages of this type in Messages",
        StatsFilterKind.SendingFacility => "View messages from this facility in Messages",
        _ => Value,
    };

    /// <summary>
    /// Selection state of the row; changes raise <see cref="PropertyChanged" />.
    /// </summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Returning early on an unchanged value keeps a binding that writes back the current
            // state from raising a redundant PropertyChanged.
            if (isSelected == value)
            {
                return;
            }

            // The field is assigned before the event is raised, so handlers that read IsSelected
            // see the new value.
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
