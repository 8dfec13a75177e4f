/*
 * Immutable record holding the display data for one active-filter chip; Index defaults to -1, and
 * brushes, tooltip and copy value default to null.
 */
using System.Windows.Media;

namespace WelviRo
{
  public record ActiveFilter(
    string Label, string FilterType, int Index = -1,
    Brush? ChipBorderBrush = null, Brush? ChipBackgroundBrush = null, string? Tooltip = null, string? CopyValue = null);
}
