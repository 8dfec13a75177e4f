/*
 * An attached int property on an ItemsControl; setting it to a line index brings that item into
 * view through the control's VirtualizingStackPanel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelviRo;

/// <summary>
/// Scrolls an example ItemsControl so a given line is in view.
/// </summary>
public static class StructureExampleScroll
{
    /// <summary>
    /// The default of -1 means no line. The callback runs only when the value changes, so setting
    /// the same line again does not scroll again.
    /// </summary>
    public static readonly DependencyProperty ToLineProperty =
        DependencyProperty.RegisterAttached(
            "ToLine",
            typeof(int),
            typeof(StructureExampleScroll),
            new PropertyMetadata(-1, OnChanged));

    public static int GetToLine(DependencyObject element) => (int)element.GetValue(ToLineProperty);

    public static void SetToLine(DependencyObject element, int value) => element.SetValue(ToLineProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Controls that are not an ItemsControl, and negative lines, are ignored.
        if (d is not ItemsControl itemsControl || e.NewValue is not int line || line < 0)
            return;
        // After layout, so the items and their panel exist.
        itemsControl.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (line >= itemsControl.Items.Count)
                return;
            var panel = FindDescendantPanel(itemsControl);
            // When no panel is found, nothing happens.
            panel?.BringIndexIntoViewPublic(line);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Searches depth first in visual child order and returns the first VirtualizingStackPanel
    /// found, or null.
    /// </summary>
    private static VirtualizingStackPanel? FindDescendantPanel(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is VirtualizingStackPanel panel)
                return panel;
            var nested = FindDescendantPanel(child);
            if (nested != null)
                return nested;
        }
        return null;
    }
}
