/*
 * Holds one row of the two-sided difference view: the text, background brush and indicator for
 * each side, the row's DiffType and index, and whether navigation currently points at it. Only
 * IsCurrentNavigation raises PropertyChanged, so changes to the other values after the row is
 * bound do not reach the view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

/// <summary>
/// Represents a line in the diff view with its content and highlighting info.
/// </summary>
public sealed class DiffLine : INotifyPropertyChanged
{
    private string _leftText = UiStrings.al();
    private string _rightText = UiStrings.al();
    private Brush _leftBackground = Brushes.Transparent;
    private Brush _rightBackground = Brushes.Transparent;
    private string _leftIndicator = UiStrings.al();
    private string _rightIndicator = UiStrings.al();
    private Brush _indicatorColor = Brushes.Transparent;
    private bool _isCurrentNavigation;
    private DiffType _type;
    private int _lineIndex;

    public string LeftText { get => _leftText; set { _leftText = value; } }
    public string RightText { get => _rightText; set { _rightText = value; } }
    public Brush LeftBackground { get => _leftBackground; set { _leftBackground = value; } }
    public Brush RightBackground { get => _rightBackground; set { _rightBackground = value; } }
    public string LeftIndicator { get => _leftIndicator; set { _leftIndicator = value; } }
    public string RightIndicator { get => _rightIndicator; set { _rightIndicator = value; } }
    public Brush IndicatorColor { get => _indicatorColor; set { _indicatorColor = value; } }
    /// <summary>
    /// Derived from LeftIndicator: null or empty gives false, any other text gives true.
    /// </summary>
    public bool ShowLeftIndicator => !string.IsNullOrEmpty(LeftIndicator);
    public bool ShowRightIndicator => !string.IsNullOrEmpty(RightIndicator);
    public DiffType Type { get => _type; set { _type = value; } }
    public int LineIndex { get => _lineIndex; set { _lineIndex = value; } }

    public bool IsCurrentNavigation
    {
        get => _isCurrentNavigation;
        set
        {
            // Notifies only on a real change, so setting the same value again raises nothing.
            if (_isCurrentNavigation != value)
            {
                _isCurrentNavigation = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(UiStrings.aTt()));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(UiStrings.aTU()));
            }
        }
    }

    /// <summary>
    /// Two units of border when this row is the navigation target and none otherwise; it has no
    /// setter and changes only with IsCurrentNavigation.
    /// </summary>
    public Thickness NavigationBorderThickness
        => _isCurrentNavigation ? new Thickness(2) : new Thickness(0);

    public event PropertyChangedEventHandler? PropertyChanged;
}
