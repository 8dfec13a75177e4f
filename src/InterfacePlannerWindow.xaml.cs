/*
 * The interface planner's window in its plainest form: the view model's steps, lists and
 * commands, with the saved plans listed on opening and on the way home (open, refresh, delete),
 * file dialogs that add a spec document and source files, each step's remove, reuse and
 * go-to actions, and the tab of the step shown as the step changes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WelviRo;

public partial class InterfacePlannerWindow : Window
{
    private readonly InterfacePlannerViewModel vm = new();

    public InterfacePlannerWindow()
    {
        InitializeComponent();
        DataContext = vm;
        vm.PropertyChanged += OnStepChanged;
    }

    // The tab shown follows the step: Plans on the home screen, else the step's tab (steps 4 and 5 share Results).
    private void OnStepChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(vm.CurrentStep) or nameof(vm.IsOnHomeScreen))
            StepTabs.SelectedIndex = vm.IsOnHomeScreen ? 0 : Math.Min(vm.CurrentStep, 4);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await vm.InitializePlansAsync();

    private void Window_Closed(object? sender, EventArgs e) => vm.Dispose();

    // Plans saved since the window opened are listed again on the way home.
    private async void Home_Click(object sender, RoutedEventArgs e)
    {
        vm.GoHome();
        await vm.LoadExistingPlansAsync();
    }

    private async void OpenPlan_Click(object sender, RoutedEventArgs e)
    {
        if (vm.SelectedExistingPlan is not { } plan) return;
        await vm.OpenPlanAsync(plan);
        vm.EnterWizard();
    }

    private async void RefreshPlan_Click(object sender, RoutedEventArgs e)
    {
        if (vm.SelectedExistingPlan is not { } plan) return;
        await vm.OpenPlanAsync(plan);
        vm.EnterWizard();
        await vm.RefreshPlanAsync();
    }

    private async void DeletePlan_Click(object sender, RoutedEventArgs e)
    {
        if (vm.SelectedExistingPlan is { } plan
            && MessageBox.Show(this, $"Delete the plan \"{plan.Name}\"?", "Delete plan", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await vm.DeletePlanAsync(plan);
    }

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

    private void RemoveSpec_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is SpecDocument document) vm.RemoveSpecDocument(document);
    }

    // The spec documents of the saved plans, each offered with its plan's name.
    private async void ReuseSpec_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var (document, planName) in await vm.GetReusableSpecDocumentsAsync())
        {
            var item = new MenuItem { Header = $"{document.FileName} ({planName})" };
            item.Click += (_, _) => vm.ReuseSpecDocument(document);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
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

    private void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SourceFile file) return;
        vm.RemoveSourceFile(vm.SourceFileSets.First(s => s.Files.Contains(file)), file);
    }

    private async void RetryAdvanced_Click(object sender, RoutedEventArgs e) => await vm.RetryWithAdvancedAiAsync();

    private async void ClearExtraction_Click(object sender, RoutedEventArgs e) => await vm.ReRunExtractionAsync();

    private void GoToSourceFiles_Click(object sender, RoutedEventArgs e) => vm.GoToSourceFiles();

    private void ReAnalyze_Click(object sender, RoutedEventArgs e) => vm.GoToReAnalyze();

    private void NewSpec_Click(object sender, RoutedEventArgs e) => vm.GoToNewSpec();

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
