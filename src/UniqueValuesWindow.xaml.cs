/*
 * The distinct values of one field, each with a check box. Filter on checked hands the checked
 * values, with the view model's active condition, to the document's bulk field filter; Filter on
 * blank asks for the messages where the field is empty. The window closes once the filter is set.
 * Its plainest form offers no condition picker, so the reload and condition-value callbacks and
 * the document are taken but not used.
 */
using System.Windows;

namespace WelviRo;

public partial class UniqueValuesWindow : Window
{
    private readonly UniqueValuesViewModel _vm;
    private readonly Func<List<string>, bool, FieldCondition?, Task> _applyFilter;

    public UniqueValuesWindow(UniqueValuesViewModel viewModel,
        Func<List<string>, bool, FieldCondition?, Task> applyFilter,
        Func<FieldCondition?, Task<List<UniqueValue>>> reloadValues,
        Func<FieldCondition?, Task<List<UniqueValue>>> conditionValues,
        DocumentViewModel document)
    {
        InitializeComponent();
        _vm = viewModel;
        _applyFilter = applyFilter;
        DataContext = _vm;
        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
    }

    private async void FilterChecked_Click(object sender, RoutedEventArgs e)
    {
        var values = _vm.Values.Where(v => v.IsChecked).Select(v => v.Value.Value).ToList();
        if (values.Count == 0) return;
        await ApplyAsync(values, false);
    }

    private async void FilterBlank_Click(object sender, RoutedEventArgs e) => await ApplyAsync([], true);

    private async Task ApplyAsync(List<string> values, bool isBlank)
    {
        IsEnabled = false;
        try
        {
            await _applyFilter(values, isBlank, _vm.ActiveCondition);
            DialogResult = true;
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
