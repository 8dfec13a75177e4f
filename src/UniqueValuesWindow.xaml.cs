/*
 * The distinct values of one field, each with a check box. The document opens it in two ways: with
 * a bulk filter (checked values or blank, under the view model's active condition), or with a
 * filter on one value and an exclusion of the checked values. Each button shows only when its
 * callback was given, and the window closes once the filter is set. Its plainest form offers no
 * condition picker, so the reload and condition-value callbacks and the document are taken but
 * not used.
 */
using System.Windows;

namespace WelviRo;

public partial class UniqueValuesWindow : Window
{
    private readonly UniqueValuesViewModel _vm;
    private readonly Func<List<string>, Task>? _include;
    private readonly Func<List<string>, Task>? _exclude;
    private readonly Func<Task>? _blank;

    public UniqueValuesWindow(UniqueValuesViewModel viewModel,
        Func<List<string>, bool, FieldCondition?, Task> applyFilter,
        Func<FieldCondition?, Task<List<UniqueValue>>> reloadValues,
        Func<FieldCondition?, Task<List<UniqueValue>>> conditionValues,
        DocumentViewModel document)
        : this(viewModel,
               values => applyFilter(values, false, viewModel.ActiveCondition),
               null,
               () => applyFilter([], true, viewModel.ActiveCondition))
    {
    }

    /// <summary>
    /// Filters on one value (the only checked one) or excludes every checked value.
    /// </summary>
    public UniqueValuesWindow(UniqueValuesViewModel viewModel,
        Func<UniqueValue, Task> filterOnValue,
        Func<List<string>, Task> excludeValues)
        : this(viewModel,
               values => values.Count == 1
                   ? filterOnValue(viewModel.Values.First(v => v.IsChecked).Value)
                   : Task.CompletedTask,
               excludeValues,
               null)
    {
    }

    private UniqueValuesWindow(UniqueValuesViewModel viewModel, Func<List<string>, Task> include,
        Func<List<string>, Task>? exclude, Func<Task>? blank)
    {
        InitializeComponent();
        _vm = viewModel;
        _include = include;
        _exclude = exclude;
        _blank = blank;
        ExcludeButton.Visibility = exclude == null ? Visibility.Collapsed : Visibility.Visible;
        BlankButton.Visibility = blank == null ? Visibility.Collapsed : Visibility.Visible;
        DataContext = _vm;
        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
    }

    private List<string> CheckedValues() => _vm.Values.Where(v => v.IsChecked).Select(v => v.Value.Value).ToList();

    private async void FilterChecked_Click(object sender, RoutedEventArgs e)
    {
        var values = CheckedValues();
        if (values.Count > 0) await RunAsync(() => _include!(values));
    }

    private async void ExcludeChecked_Click(object sender, RoutedEventArgs e)
    {
        var values = CheckedValues();
        if (values.Count > 0 && _exclude != null) await RunAsync(() => _exclude(values));
    }

    private async void FilterBlank_Click(object sender, RoutedEventArgs e)
    {
        if (_blank != null) await RunAsync(_blank);
    }

    private async Task RunAsync(Func<Task> apply)
    {
        IsEnabled = false;
        try
        {
            await apply();
            DialogResult = true;
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
