using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WelviRo;

/// <summary>
/// Calls a handler with the item under a double-click in a list or grid. A double-click on a
/// header, scroll bar or empty space hits no item container and calls nothing.
/// </summary>
public static class SelectorDoubleClickBinder
{
    public static void Attach(Selector selector, Action<object> onItem)
    {
        selector.MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            for (var node = e.OriginalSource as DependencyObject; node != null && node != selector; node = Parent(node))
            {
                if (node is DataGridRow or ListBoxItem)
                {
                    onItem(((FrameworkElement)node).DataContext);
                    e.Handled = true;
                    return;
                }
            }
        };
    }

    public static void Bind(Selector selector, Action<object> onItem) => Attach(selector, onItem);

    private static DependencyObject? Parent(DependencyObject node)
        => node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
}
