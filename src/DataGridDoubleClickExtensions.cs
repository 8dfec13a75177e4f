/*
 * DataGrid.AddDoubleClickAction: runs the action with the item of the row that was double-clicked;
 * a double-click outside a row (header, empty space) does nothing.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace WelviRo;

internal static class DataGridDoubleClickExtensions
{
    internal static void AddDoubleClickAction(this DataGrid grid, Action<object> action)
    {
        grid.MouseDoubleClick += (_, e) =>
        {
            for (var d = e.OriginalSource as System.Windows.DependencyObject; d != null && d != grid; d = d is Visual ? VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d))
            {
                if (d is DataGridRow row)
                {
                    action(row.Item);
                    return;
                }
            }
        };
    }
}
