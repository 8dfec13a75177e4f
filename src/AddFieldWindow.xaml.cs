/*
 * Builds a dialog that collects the components of one field. The constructor adds the first
 * label-and-textbox rows, and the + Component button appends more. Enter in any box or the Add
 * button accepts the dialog with DialogResult true. Each row's textbox is kept in _componentBoxes
 * in display order, and Components reads them back afterwards, dropping trailing empty boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ApiPayloads;

namespace WelviRo
{
    public partial class AddFieldWindow : Window
    {
        /// <summary>
        /// Textboxes in the same order as the rows in ComponentsPanel, so list position n holds
        /// component number n+1.
        /// </summary>
        private readonly List<TextBox> _componentBoxes = [];
        private readonly IReadOnlyList<string>? _componentNames;
        private readonly string _fieldPath;

        public AddFieldWindow(string fieldLabel, IReadOnlyList<string>? componentNames = null)
        {
            InitializeComponent();
            WindowHelper.Apply(this);
            Loaded += delegate { App.ApplyCurrentTitleBarTheme(this); };
            FieldLabel.Text = "Add field: " + fieldLabel;
            _fieldPath = fieldLabel;
            _componentNames = componentNames;

            // Start with one row per known component (max 8), or 3 empty rows if unknown
            int initialRows = componentNames?.Count > 0 ? Math.Min(componentNames.Count, 8) : 3;
            // For example, 12 known names give 8 rows, and a null or empty list gives 3, so at
            // least one row always exists.
            for (int i = 0; i < initialRows; i++)
                AddComponentRow();

            // Index 0 always exists because the loop above adds at least one row.
            Loaded += delegate { _componentBoxes[0].Focus(); };
        }

        /// <summary>Returns the entered components up to the last non-empty one.</summary>
        public IReadOnlyList<string> Components
        {
            get
            {
                // Whitespace-only text has nonzero length, so it counts as non-empty. For boxes
                // "A", "", "B", "", "" the last non-empty index is 2 and the result is A, empty,
                // B. When every box is empty the result is an empty list.
                var all = _componentBoxes.Select(c => c.Text ?? "").ToList();

                // Trim trailing empties
                int lastNonEmpty = all.FindLastIndex(s => s.Length > 0);
                if (lastNonEmpty < 0)
                    return [];

                return all.Take(lastNonEmpty + 1).ToList();
            }
        }

        private void AddComponentRow()
        {
            // Component numbers are 1-based. With field path PID.5 and two rows already present,
            // this row is labelled PID.5.3 and takes the name at index 2, if the list has one.
            int idx = _componentBoxes.Count + 1;
            string label = $"{_fieldPath}.{idx}";

            // Get the HL7 component name if known
            string? componentName = _componentNames != null && (idx - 1) < _componentNames.Count
                ? _componentNames[idx - 1]
                : null;

            // Display string: label followed by the component name, or just the label if name unknown
            string displayLabel = string.IsNullOrWhiteSpace(componentName)
                ? label
                : label + " (" + componentName + ")";

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // Fixed-width label column; the textbox takes the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lbl = new TextBlock
            {
                Text = displayLabel,
                ToolTip = displayLabel,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("FgMutedBrushKey"),
            };
            Grid.SetColumn(lbl, 0);

            // FindResource throws if the key cannot be found from this window, so both resource
            // keys used here must be reachable from it.
            var tb = new TextBox
            {
                Style = (Style)FindResource("DarkTextBoxStyle"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            tb.KeyDown += ComponentBox_KeyDown;
            Grid.SetColumn(tb, 1);

            grid.Children.Add(lbl);
            grid.Children.Add(tb);
            ComponentsPanel.Children.Add(grid);
            _componentBoxes.Add(tb);
        }

        private void ComponentBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in any box = OK
                Add_Click(sender, e);
                // Marking the key handled stops the Enter from being processed further by the
                // textbox or its ancestors.
                e.Handled = true;
            }
        }

        private void AddComponent_Click(object sender, RoutedEventArgs e)
        {
            AddComponentRow();
            // The new row is last in the list, so focus moves to its textbox.
            _componentBoxes[^1].Focus();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
