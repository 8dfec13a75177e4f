using System.ComponentModel;
using System.Windows;
using WelviRo.Services;

namespace WelviRo;

/// <summary>
/// Dialog for selecting one or more unique values from validation results.
/// </summary>
public partial class ValuePickerWindow : Window
{
    private readonly List<PickerItem> _items;
    
    /// <summary>
    /// Gets the selected values.
    /// </summary>
    public List<string> SelectedValues { get; } = [];
    
    /// <summary>
    /// A componentIndex of 0 or less omits the component. Segment "PID" with field 3 gives "PID-3";
    /// with component 4 it gives "PID-3.4". The "(blank)" entry is never offered.
    /// </summary>
    public ValuePickerWindow(List<UniqueValue> values, string segment, int fieldIndex, int componentIndex)
    {
        InitializeComponent();
        
        // Apply the current title bar theme once the window is loaded
        Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
        
        // Build the field path string (e.g. "PID-3" or "PID-3.4")
        var fieldPath = componentIndex > 0 
            ? $"{segment}-{fieldIndex}.{componentIndex}" 
            : $"{segment}-{fieldIndex}";
        
        Title = $"Select Values: {fieldPath}";
        HeaderText.Text = $"Select values for {fieldPath}";
        
        // Convert unique values to picker items (excluding "(blank)")
        _items = values
            .Where(v => v.Value != "(blank)")
            .Select(v => new PickerItem(v.Value, v.Count))
            .ToList();
            
        // Subscribe to checkbox changes
        foreach (var item in _items)
            item.PropertyChanged += Item_PropertyChanged;
        
        ValuesList.ItemsSource = _items;
        CountLabel.Text = $"{_items.Count:n0} value(s)";
    }
    
    /// <summary>
    /// OK starts disabled in XAML and is re-evaluated on every checkbox change, so it is enabled
    /// exactly while at least one value is checked.
    /// </summary>
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PickerItem.IsChecked))
        {
            // Enable OK only if at least one value is selected
            OkButton.IsEnabled = _items.Any(i => i.IsChecked);
        }
    }
    
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedValues.AddRange(_items.Where(i => i.IsChecked).Select(i => i.Value));
        // DialogResult is set only when something was chosen. Otherwise the dialog stays open.
        if (SelectedValues.Count > 0)
        {
            DialogResult = true;
        }
    }
    
}

/// <summary>
/// View model for a picker item with checkbox.
/// </summary>
internal sealed class PickerItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isChecked;
    
    public string Value { get; }
    public int Count { get; }
    
    public bool IsChecked
    {
        get => _isChecked;
        set { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
    }
    
    public PickerItem(string value, int count)
    {
        Value = value;
        Count = count;
    }
    
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
