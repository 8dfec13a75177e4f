/*
 * Modal dialog that collects a name and a description for a saved definition. Names passed in at
 * construction feed a case-insensitive set that only drives a warning while typing, so a duplicate
 * name can still be saved. On Save the trimmed name and description are copied into the public
 * properties, which callers read once DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ApiPayloads;

namespace WelviRo
{
    public partial class SaveDefinitionDialog : Window
    {
        public string DefinitionName { get; private set; } = Resources2.UiStrings.al();
        public string Description { get; private set; } = Resources2.UiStrings.al();

        /// <summary>
        /// Uses OrdinalIgnoreCase, so "ADT" and "adt" count as the same existing name.
        /// </summary>
        private readonly HashSet<string> _existingNames;

        public SaveDefinitionDialog(
            IEnumerable<string>?existingNames = null,
            string? suggestedName = null)
        {
            InitializeComponent();

            WindowHelper.a(this);
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);

            // A null argument gives an empty set, so the warning never shows.
            _existingNames = new HashSet<string>(
                existingNames ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase
            );

            if (!string.IsNullOrWhiteSpace(suggestedName))
            {
                // Setting Text raises TextChanged, which applies the same button and warning logic
                // as typing.
                NameTextBox.Text = suggestedName;
                NameTextBox.SelectAll();
            }
        }

        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var name = NameTextBox.Text?.Trim() ?? Resources2.UiStrings.al();
            SaveButton.IsEnabled = name.Length > 0;

            // The warning only informs the user and does not disable Save.
            if (name.Length > 0
                && _existingNames.Contains(name))
            {
                WarningText.Text =
                    Resources2.UiStrings.aYk();

                WarningText.Visibility =
                    Visibility.Visible;

            }
            else
            {
                WarningText.Visibility =
                    Visibility.Collapsed;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameTextBox.Text?.Trim();

            // Blank names return without closing. This also covers a click made before any
            // TextChanged has run.
            if (string.IsNullOrEmpty(name))
                return;

            DefinitionName = name;

            Description =
                DescriptionTextBox.Text?.Trim()
                ?? Resources2.UiStrings.al();

            DialogResult = true;
            Close();
        }
    }
}
