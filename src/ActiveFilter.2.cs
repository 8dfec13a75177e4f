using System.Windows.Media;

namespace WelviRo;

/// <summary>
/// Represents a single applied filter from the advanced filter list.
/// Used for inline colour-coded display in the search bar.
/// </summary>
public record ActiveFilter(
    string Label,
    string FilterType,
    int Index = -1,
    Brush? ChipBorderBrush = null,
    Brush? ChipBackgroundBrush = null
);
