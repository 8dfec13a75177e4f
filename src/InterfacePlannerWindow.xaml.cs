/*
 * The interface planner's window in its plainest form: the view model's steps, lists and
 * commands, with the saved plans listed on opening, and file dialogs that add a spec document and
 * source files.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace WelviRo;

public partial class InterfacePlannerWindow : Window
{
    private readonly InterfacePlannerViewModel vm = new();

    public InterfacePlannerWindow()
    {
        InitializeComponent();
        DataContext = vm;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await vm.InitializePlansAsync();

    private void Window_Closed(object? sender, EventArgs e) => vm.Dispose();

    private void Home_Click(object sender, RoutedEventArgs e) => vm.GoHome();

    private void NewPlan_Click(object sender, RoutedEventArgs e)
    {
        vm.NewPlan();
        vm.EnterWizard();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => vm.GoBack();

    private async void Next_Click(object sender, RoutedEventArgs e) => await vm.GoNextAsync();

    private async void AddSpec_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) == true)
            await vm.AddSpecFileAsync(dialog.FileName, CancellationToken.None);
    }

    // The files go to the event type of the set the button stands in; a file that is not HL7 is reported.
    private async void AddSource_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not EventTypeSourceFiles set) return;
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames)
        {
            try { await vm.AddSourceFileAsync(file, set, CancellationToken.None); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Add source files", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    private async void Extract_Click(object sender, RoutedEventArgs e) => await vm.ExtractFromDocumentAsync();

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await vm.RunAnalysisAsync();

    private void Cancel_Click(object sender, RoutedEventArgs e) => vm.CancelOperation();

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        var bytes = await vm.GenerateReportAsync();
        if (bytes == null) return;
        var dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = vm.InterfacePlanName + ".pdf" };
        if (dialog.ShowDialog(this) == true)
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
    }
}
