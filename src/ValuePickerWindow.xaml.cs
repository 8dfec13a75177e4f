/*
 * Dialog that lists the distinct values of one message field with their counts and returns the
 * checked ones in SelectedValues. Each row is a CheckableValue whose change notification keeps OK
 * enabled only while at least one row is checked.
 */
using App.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace WelviRo
{
    public partial class ValuePickerWindow : Window
    {
        private readonly List<CheckableValue> _items;

        public List<string> SelectedValues { get; } = new();

        public ValuePickerWindow(List<UniqueValue> values, string segment, int fieldIndex, int componentIndex)
        {
            InitializeComponent();
            ApiPayloads.WindowHelper.a(this);
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
            // A component index of 0 or less shows "PID-3"; otherwise it shows "PID-3.1".
            string fieldText = componentIndex <= 0
                ? $"{segment}-{fieldIndex}"
                : $"{segment}-{fieldIndex}.{componentIndex}";
            Title = "Select Values - " + fieldText;
            HeaderText.Text = "Select one or more values to filter: " + fieldText;

            // Entries with the "(empty)" value are dropped, so they cannot be chosen or counted.
            _items = values
                .Where(v => v.Value != "(empty)")
                .Select(v => new CheckableValue(v.Value, v.Count))
                .ToList();

            foreach (var item in _items)
                item.PropertyChanged += Item_PropertyChanged;

            ValuesList.ItemsSource = _items;
            // Grouped number format, e.g. "1 unique value" or "1,234 unique values".
            CountLabel.Text = $"{_items.Count:N0} unique value" + (_items.Count == 1 ? "" : "s");
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CheckableValue.IsChecked))
                OkButton.IsEnabled = _items.Any(i => i.IsChecked);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Values are added in list order; DialogResult is set only when something is selected,
            // which closes the dialog.
            SelectedValues.AddRange(_items.Where(i => i.IsChecked).Select(i => i.Value));
            if (SelectedValues.Count > 0)
                DialogResult = true;
        }
    }
}
