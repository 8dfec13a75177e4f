/*
 * Both handlers open the structure comparison for the active document, passing false.
 */
using System.Windows;

namespace WelviRo;

public partial class MainWindow
{
    private async void BackToStructureCompare_Click(object sender, RoutedEventArgs e)
    {
        await OpenStructureCompareAsync(_vm.ActiveDocument, false);
    }

    private async void CompareStructure_Click(object sender, RoutedEventArgs e)
    {
        await OpenStructureCompareAsync(_vm.ActiveDocument, false);
    }
}
