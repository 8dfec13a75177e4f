/*
 * Lists the saved feed definitions as grid rows, lets the user import one from a JSON file, and
 * returns the chosen one through SelectedDefinition with a true dialog result. ReloadAsync
 * rebuilds the rows when the window loads and again after each import. Selection changes drive the
 * Choose button and the detail line. Both the Choose button and a double-click on the selected row
 * end in Choose_Click.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ApiPayloads;
using Microsoft.Win32;

namespace WelviRo
{
    public partial class DefinitionPickerDialog : Window
    {
        private readonly FeedDefinitionService _service;
        /// <summary>
        /// This collection is the grid's ItemsSource, so clearing and refilling it is how the
        /// visible list refreshes.
        /// </summary>
        private readonly ObservableCollection<DefinitionRow> _rows = new();

        /// <summary>
        /// Stays null unless Choose_Click ran, so callers read it only after ShowDialog returns
        /// true.
        /// </summary>
        public FeedDefinition? SelectedDefinition { get; private set; }

        public DefinitionPickerDialog(FeedDefinitionService service, string? prompt = null)
        {
            InitializeComponent();
            WindowHelper.ApplyToElement(this);
            SelectorDoubleClickBinder.Attach(DefinitionsGrid, DefinitionsGrid_DoubleClick);
            Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
            _service = service ?? throw new ArgumentNullException(nameof(service));
            DefinitionsGrid.ItemsSource = _rows;
            if (!string.IsNullOrWhiteSpace(prompt))
                PromptText.Text = prompt;
            // Loading waits for Loaded so the window can own any warning box. This handler is
            // added after the title-bar one, so it runs second.
            Loaded += async (_, _) => await ReloadAsync();
        }

        private async System.Threading.Tasks.Task ReloadAsync(string? selectId = null)
        {
            System.Collections.Generic.List<FeedDefinition> definitions;
            try
            {
                definitions = await _service.LoadAllAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not load saved feed definitions: " + ex.Message,
                    "WelviRo", MessageBoxButton.OK, MessageBoxImage.Warning);
                // A failed load carries on with an empty list, so the grid is emptied and the
                // empty-state text shows instead of stale rows.
                definitions = new System.Collections.Generic.List<FeedDefinition>();
            }

            _rows.Clear();
            foreach (var d in definitions)
                _rows.Add(new DefinitionRow(d));

            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // After an import, the new definition's row is selected and scrolled to. If no row has
            // that id, nothing is selected and Choose stays disabled. Without an id, the first row
            // is picked.
            if (selectId != null)
            {
                var match = _rows.FirstOrDefault(r => r.Definition.Id == selectId);
                if (match != null)
                {
                    DefinitionsGrid.SelectedItem = match;
                    DefinitionsGrid.ScrollIntoView(match);
                }
            }
            else if (_rows.Count > 0)
                DefinitionsGrid.SelectedIndex = 0;
        }

        private void DefinitionsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the rows also arrives here with no selection, which disables Choose and
            // blanks the detail line.
            if (DefinitionsGrid.SelectedItem is not DefinitionRow row)
            {
                ChooseButton.IsEnabled = false;
                DetailText.Text = string.Empty;
                return;
            }

            ChooseButton.IsEnabled = true;
            DetailText.Text = row.Detail;
        }

        private void DefinitionsGrid_DoubleClick(object item)
        {
            // Only a double-click on the row that is already selected counts. It goes through
            // Choose_Click so both paths set the result the same way.
            if (item is DefinitionRow && DefinitionsGrid.SelectedItem == item)
                Choose_Click(DefinitionsGrid, new RoutedEventArgs());
        }

        private void Choose_Click(object sender, RoutedEventArgs e)
        {
            if (DefinitionsGrid.SelectedItem is not DefinitionRow row)
                return;
            SelectedDefinition = row.Definition;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Because this handler is async void, failures from the import or the reload that follows
        /// must be caught here, or they would reach the dispatcher unhandled.
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import a saved feed definition",
                Filter = "WelviRo definition (*.json)|*.json|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                var imported = await _service.ImportAsync(dlg.FileName);
                await ReloadAsync(imported.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not import that definition: " + ex.Message,
                    "Import a saved feed definition", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Read-only row wrapper that formats a definition's fields for the grid columns and the
        /// detail line.
        /// </summary>
        private sealed class DefinitionRow
        {
            public DefinitionRow(FeedDefinition definition) => Definition = definition;
            public FeedDefinition Definition { get; }
            public string Name => string.IsNullOrWhiteSpace(Definition.Name) ? "(unnamed)" : Definition.Name;
            /// <summary>
            /// Only a UTC-kind value is converted to local time; Local or Unspecified values are
            /// shown as stored.
            /// </summary>
            public string CapturedDisplay => (Definition.CapturedUtc.Kind == DateTimeKind.Utc ? Definition.CapturedUtc.ToLocalTime() : Definition.CapturedUtc).ToString("ddd, d MMM yyyy HH:mm:ss");
            /// <summary>
            /// N0 groups digits and drops decimals, so 12345 becomes 12,345 under an English
            /// culture.
            /// </summary>
            public string MessagesDisplay => Definition.Provenance.TotalMessages.ToString("N0");
            public string FilesDisplay => Definition.Provenance.SourceFiles.Count.ToString("N0");
            public string TypesDisplay => Definition.MessageTypes.Count.ToString("N0");

            public string Detail
            {
                get
                {
                    var sources = Definition.Provenance.SourceFiles;
                    var lines = new System.Collections.Generic.List<string>();
                    if (!string.IsNullOrWhiteSpace(Definition.Description))
                        lines.Add(Definition.Description!.Trim());
                    // With three source files this gives the first path followed by "(+2 more)".
                    if (sources.Count > 0)
                        lines.Add(sources.Count == 1 ? sources[0].FullPath : $"{sources[0].FullPath} (+{sources.Count - 1:N0} more)");
                    if (!string.IsNullOrWhiteSpace(Definition.AppVersion))
                        lines.Add("App " + Definition.AppVersion);
                    // Empty parts are skipped, so a definition with no description, no files and
                    // no app version gives an empty string.
                    return string.Join("   ·   ", lines);
                }
            }
        }
    }
}
