using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WelviRo;

/// <summary>
/// Represents the type of difference for a diff line.
/// </summary>
public enum DiffType
{
    /// <summary>No difference - lines are identical.</summary>
    Equal,
    /// <summary>Line was inserted (only in right side).</summary>
    Inserted,
    /// <summary>Line was deleted (only in left side).</summary>
    Deleted,
    /// <summary>Line was modified (different content).</summary>
    Modified
}

/// <summary>
/// Represents a single line in the diff result.
/// </summary>
public sealed class DiffLine : INotifyPropertyChanged
{
    private bool _isCurrentNavigation;

    /// <summary>The text content for the left (original) side.</summary>
    public string LeftText { get; set; } = "";

    /// <summary>The text content for the right (modified) side.</summary>
    public string RightText { get; set; } = "";

    /// <summary>The type of difference for this line.</summary>
    public DiffType Type { get; set; }

    /// <summary>The background color for the left side.</summary>
    public Brush LeftBackground { get; set; } = Brushes.Transparent;

    /// <summary>The background color for the right side.</summary>
    public Brush RightBackground { get; set; } = Brushes.Transparent;

    /// <summary>The indicator symbol for the left side (-, *, or empty).</summary>
    public string LeftIndicator { get; set; } = "";

    /// <summary>The indicator symbol for the right side (+, *, or empty).</summary>
    public string RightIndicator { get; set; } = "";

    /// <summary>True if this line has a left-side indicator to show.</summary>
    public bool ShowLeftIndicator => !string.IsNullOrEmpty(LeftIndicator);

    /// <summary>True if this line has a right-side indicator to show.</summary>
    public bool ShowRightIndicator => !string.IsNullOrEmpty(RightIndicator);

    /// <summary>The foreground color for the change indicator.</summary>
    public Brush IndicatorColor { get; set; } = Brushes.Transparent;

    /// <summary>The 0-based line index for navigation within its section.</summary>
    public int LineIndex { get; set; }

    /// <summary>True if this line is the current navigation target.</summary>
    public bool IsCurrentNavigation
    {
        get => _isCurrentNavigation;
        set
        {
            // Skipping unchanged values means clearing the flag on a line that is not current
            // raises no events.
            if (_isCurrentNavigation != value)
            {
                // The field is set before either event fires, so handlers that read
                // IsCurrentNavigation or NavigationBorderThickness see the new value.
                _isCurrentNavigation = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrentNavigation)));
                // NavigationBorderThickness is computed from _isCurrentNavigation and has no
                // setter, so bindings to it only refresh when this event is raised here.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NavigationBorderThickness)));
            }
        }
    }

    /// <summary>Border thickness for navigation highlight - 2px when current, 0 otherwise.</summary>
    public Thickness NavigationBorderThickness => _isCurrentNavigation ? new Thickness(2) : new Thickness(0);

    /// <summary>
    /// Only IsCurrentNavigation raises this event; the other properties are plain auto-properties,
    /// so changes made to them after binding do not reach the view.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
