/*
 * Shows the saved shape definitions returned by FeedDefinitionService in a list and, for the
 * chosen one, its statistics, sources and a filterable table of segment and field rows. Selecting
 * a list entry sets _selected, which every action reads, and the message-type combo, scope combo
 * and filter box then rebuild the table through RefreshItems. Table rows wrap the definition's own
 * segment and field objects, so marking expectations edits _selected in place before the whole
 * definition is saved. Import, rename and delete go through the service and then reload the list,
 * reselecting by Id. The _ready and _suppressReload flags stop selection events from acting during
 * construction and bulk updates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ApiPayloads;
using Microsoft.Win32;

namespace WelviRo;

/// <summary>
/// Het bewaarbibliotheek-venster voor vormdefinities. Lijst links; detail rechts met metadata,
/// provenance en een tabel met segmenten en velden, te filteren op scope en tekst. Hier ook:
/// verwachtingen zetten, hernoemen, verwijderen, importeren / exporteren (JSON), PDF-rapport en vergelijken.
/// </summary>
public partial class DefinitionsWindow : Window
{
    /// <summary>
    /// Defaults to a new FeedDefinitionService when the caller passes none.
    /// </summary>
    private readonly FeedDefinitionService _service;
    private readonly ObservableCollection<LibraryEntry> _library = new();
    /// <summary>
    /// Rebuilt from scratch by RefreshItems, so row objects never outlive a filter, scope or type
    /// change.
    /// </summary>
    private readonly ObservableCollection<ItemRow> _items = new();
    /// <summary>
    /// The definition behind the detail panel and the one every button acts on; null disables those
    /// buttons.
    /// </summary>
    private FeedDefinition? _selected;
    /// <summary>
    /// While true, the list and message-type combo selection handlers return at once, so clearing
    /// or refilling their sources does not redraw the detail panel or table.
    /// </summary>
    private bool _suppressReload;
    /// <summary>
    /// Set only at the end of the constructor. InitializeComponent applies ScopeCombo's
    /// SelectedIndex from the markup, which raises SelectionChanged before the item sources are
    /// wired, so the handlers must do nothing until then.
    /// </summary>
    private readonly bool _ready;

    public DefinitionsWindow(FeedDefinitionService? service = null)
    {
        InitializeComponent();
        WindowHelper.Apply(this);
        // Two Loaded handlers are attached: this one applies the title bar theme, and the last one
        // fills the list once the window is shown.
        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
        _service = service ?? new FeedDefinitionService();
        DefinitionsList.ItemsSource = _library;
        ItemsGrid.ItemsSource = _items;
        _ready = true;
        Loaded += async (_, _) => await ReloadLibraryAsync();
    }

    /// <summary>
    /// Reselects selectId if given, otherwise the currently selected definition's Id, otherwise the
    /// first entry. A failed load shows a warning and continues with an empty list, so the window
    /// still opens.
    /// </summary>
    private async Task ReloadLibraryAsync(string? selectId = null)
    {
        string? keepId = selectId ?? _selected?.Id;
        List<FeedDefinition> all;
        try { all = await _service.LoadAllAsync(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Laden van het bewaarbibliotheek mislukte:\n" + ex.Message, AppStrings.W("def.lib"), MessageBoxButton.OK, MessageBoxImage.Warning);
            all = new List<FeedDefinition>();
        }
        // Clearing and refilling the list would otherwise fire SelectionChanged for each change
        // and collapse the detail panel mid-rebuild.
        _suppressReload = true;
        _library.Clear();
        foreach (var d in all) _library.Add(new LibraryEntry(d));
        _suppressReload = false;

        EmptyLibraryText.Visibility = _library.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // One entry shows the singular noun, any other count adds the plural "s"; the service
        // directory is shown in both branches.
        StatusText.Text = _library.Count > 0 ? $"{_library.Count:N0} definitie{(_library.Count == 1 ? "" : "s")} · {_service.Directory}" : "Nog geen definities. Maak ze in de Logviewer via \"Vormdefinitie opbouwen\" + \"Opslaan als…\", of importeer hier een .json. " + _service.Directory;

        var target = keepId != null ? _library.FirstOrDefault(x => x.Definition.Id == keepId) : null;
        // New LibraryEntry objects replace the old ones, so this assignment changes the selection
        // and, with suppression off, drives DefinitionsList_SelectionChanged to redraw the detail.
        DefinitionsList.SelectedItem = target ?? _library.FirstOrDefault();
        if (DefinitionsList.SelectedItem == null) DefinitionsList_SelectionChanged(DefinitionsList, null!);
    }

    /// <summary>
    /// All per-definition buttons follow whether a definition is selected; the detail and table are
    /// drawn only when one is.
    /// </summary>
    private void DefinitionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _suppressReload) return;
        _selected = (DefinitionsList.SelectedItem as LibraryEntry)?.Definition;
        bool has = _selected != null;
        DetailPanel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        ExportButton.IsEnabled = has;
        ExportPdfButton.IsEnabled = has;
        CompareButton.IsEnabled = has;
        RenameButton.IsEnabled = has;
        DeleteButton.IsEnabled = has;
        if (_selected == null) return;

        ShowDetail(_selected);
        PopulateMessageTypes(_selected);
    }

    private void ShowDetail(FeedDefinition d)
    {
        // A blank name falls back to the shared unnamed label, the same one LibraryEntry.Name
        // uses.
        DetailNameText.Text = string.IsNullOrWhiteSpace(d.Name) ? AppStrings.W("def.list.unnamed") : d.Name;
        DetailDescriptionText.Text = d.Description ?? "";
        DetailDescriptionText.Visibility = string.IsNullOrWhiteSpace(d.Description) ? Visibility.Collapsed : Visibility.Visible;

        var p = d.Provenance;
        var statsParts = new List<string>
        {
            Pluralizer.FormatWithCount(p.TotalMessages, "bericht", null),
            $"{d.MessageTypes.Count:N0} berichttype{(d.MessageTypes.Count == 1 ? "" : "s")}",
            AppStrings.WF("def.captured", Local(d.CapturedUtc).ToString("g"))
        };
        // The app version is appended only when it is present, so older definitions show just
        // three parts.
        if (!string.IsNullOrWhiteSpace(d.AppVersion)) statsParts.Add("Appversie " + d.AppVersion);
        DetailStatsText.Text = string.Join(" · ", statsParts);

        // Each source file is listed with its message count only when that count is known, e.g.
        // "a.hl7 (12 berichten), b.hl7"; no files shows a dash.
        DetailFilesText.Text = p.SourceFiles.Count == 0 ? "—" : string.Join(", ", p.SourceFiles.Select(f => f.MessageCount.HasValue ? f.FullPath + " (" + Pluralizer.FormatWithCount(f.MessageCount.Value, "bericht", null) + ")" : f.FullPath));
        DetailCaveatText.Text = p.PerFileCountsNote ?? "";
        // The caveat note is shown only when per-file counts are flagged unavailable and the note
        // has text.
        DetailCaveatText.Visibility = (p.PerFileCountsUnavailable && !string.IsNullOrWhiteSpace(p.PerFileCountsNote)) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Types are sorted by ordinal comparison and the first is selected. Suppression turns the
    /// combo's own SelectionChanged into a no-op so the table is built exactly once, by the call
    /// below.
    /// </summary>
    private void PopulateMessageTypes(FeedDefinition d)
    {
        _suppressReload = true;
        MessageTypeCombo.ItemsSource = d.MessageTypes.Select(t => t.MessageType).OrderBy(t => t, StringComparer.Ordinal).ToList();
        MessageTypeCombo.SelectedIndex = d.MessageTypes.Count > 0 ? 0 : -1;
        _suppressReload = false;
        RefreshItems();
    }

    private void MessageTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_ready && !_suppressReload) RefreshItems(); }
    private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_ready && !_suppressReload) RefreshItems(); }
    /// <summary>
    /// Guarded only by _ready, so typing refreshes the table even during a bulk update.
    /// </summary>
    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) { if (_ready) RefreshItems(); }

    /// <summary>
    /// Finds the type matching the combo's text; with no selection or no match the table stays
    /// empty and the status text blank.
    /// </summary>
    private void RefreshItems()
    {
        _items.Clear();
        CurationStatusText.Text = "";
        if (_selected == null) return;
        var type = _selected.MessageTypes.FirstOrDefault(t => t.MessageType == MessageTypeCombo.SelectedItem as string);
        if (type == null) return;

        // Scope 1 skips the fields block and scope 2 skips the segments block; scope 0 runs both,
        // listing segments before fields.
        int scope = ScopeCombo.SelectedIndex; // 0 = alles, 1 = alleen segmenten, 2 = alleen velden
        string filter = (FilterBox.Text ?? "").Trim();

        if (scope != 2)
        {
            // Segments appear in their average position in the message, with ties broken by
            // ordinal name.
            foreach (var s in type.Segments.OrderBy(x => x.AverageFirstLine).ThenBy(x => x.Name, StringComparer.Ordinal))
                if (Matches(s.Name, filter)) _items.Add(new ItemRow(s));
        }
        if (scope != 1)
        {
            // A field row is kept when either its path or its name contains the filter, e.g.
            // filter "pid" keeps path "PID-3" regardless of its name.
            foreach (var f in type.Fields.OrderBy(x => x.SegmentName, StringComparer.Ordinal).ThenBy(x => x.FieldIndex).ThenBy(x => x.ComponentIndex))
                if (Matches(f.FieldPath, filter) || Matches(f.FieldName, filter)) _items.Add(new ItemRow(f));
        }

        // The counts cover only the rows now shown, after scope and filter, not the whole message
        // type.
        int required = _items.Count(i => i.Expectation == DefinitionExpectation.Required);
        int ignored = _items.Count(i => i.Expectation == DefinitionExpectation.Ignore);
        CurationStatusText.Text = $"{_items.Count:N0} items, {required:N0} verplicht, {ignored:N0} genegeerd";
    }

    /// <summary>
    /// An empty filter keeps every row; a null value is compared as an empty string, so it matches
    /// only the empty filter.
    /// </summary>
    private static bool Matches(string? value, string filter) => filter.Length == 0 || (value ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase);

    private async void SetRequired_Click(object sender, RoutedEventArgs e) { await SetExpectationAsync(DefinitionExpectation.Required); }
    private async void SetOptional_Click(object sender, RoutedEventArgs e) { await SetExpectationAsync(DefinitionExpectation.Optional); }
    private async void SetIgnore_Click(object sender, RoutedEventArgs e) { await SetExpectationAsync(DefinitionExpectation.Ignore); }

    /// <summary>
    /// Writes the expectation through each selected row into the segment or field objects of
    /// _selected, then saves the whole definition. If saving fails, each row is reset to the value
    /// it had when the row was built, and the warning is shown.
    /// </summary>
    private async Task SetExpectationAsync(DefinitionExpectation expectation)
    {
        if (_selected == null) return;

        var selected = ItemsGrid.SelectedItems.OfType<ItemRow>().ToList();
        if (selected.Count == 0)
        {
            CurationStatusText.Text = "Selecteer eerst een of meer items in de tabel hieronder.";
            return;
        }

        foreach (var item in selected) item.Expectation = expectation;
        try
        {
            await _service.SaveAsync(_selected);
        }
        catch (Exception ex)
        {
            foreach (var item in selected) item.ResetExpectation();
            MessageBox.Show(this, "Opslaan van de definitie mislukte:\n" + ex.Message, AppStrings.W("def.lib"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // RefreshItems rebuilds every row, so the grid selection is cleared and the new rows take
        // the saved values as their rollback point.
        ItemsGrid.Items.Refresh();
        RefreshItems();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Importeer Vormdefinitie", Filter = "WelviRo-definitie (*.json)|*.json|Alle bestanden|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var imported = await _service.ImportAsync(dialog.FileName);
            // The imported definition's Id is passed so it becomes the selected entry after the
            // reload.
            await ReloadLibraryAsync(imported.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Importeren mislukte:\n" + ex.Message, "Importeer Vormdefinitie", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // The suggested file name is the definition name with invalid characters replaced.
        var dialog = new SaveFileDialog { Title = "Exporteer Vormdefinitie", Filter = "WelviRo-definitie (*.json)|*.json", FileName = SafeFileName(_selected.Name + ".json") };
        if (dialog.ShowDialog(this) != true) return;
        try { await _service.ExportAsync(_selected, dialog.FileName); StatusText.Text = "Definitie geëxporteerd."; }
        catch (Exception ex) { MessageBox.Show(this, "Exporteren mislukte:\n" + ex.Message, "Exporteer Vormdefinitie", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        StatusText.Text = AppStrings.W("def.exportpdf.working");
        Mouse.OverrideCursor = Cursors.AppStarting;
        try
        {
            // The reference is captured before the await so the background task and the preview
            // title use the same definition even if the selection changes meanwhile.
            FeedDefinition snapshot = _selected;
            // Report generation runs on a thread-pool thread so the window keeps responding while
            // the PDF is built.
            byte[] bytes = await Task.Run(() => StructurePdfReportGenerator.GenerateDefinitionReport(snapshot));
            StatusText.Text = AppStrings.W("common.pdf.ready");
            // The busy cursor is cleared before the modal preview opens; finally clears it again
            // when generation throws.
            Mouse.OverrideCursor = null;
            new PdfViewerWindow(bytes, SafeFileName(snapshot.Name + ".pdf"), AppStrings.WF("def.exportpdf.preview", snapshot.Name)) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText.Text = AppStrings.W("def.exportpdf");
            MessageBox.Show(this, AppStrings.WF("def.exportpdf.failed", ex.Message), AppStrings.W("def.exportpdf"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void Compare_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        var pick = new DefinitionPickerDialog(_service, "Kies de definitie om met '" + _selected.Name + "' te vergelijken") { Owner = this };
        if (pick.ShowDialog() != true || pick.SelectedDefinition == null) return;
        var other = pick.SelectedDefinition;
        // Comparing a definition with itself is refused by matching Id, not name.
        if (other.Id == _selected.Id) { MessageBox.Show(this, "Kies een andere definitie om te vergelijken (niet dezelfde).", AppStrings.W("def.compare"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var result = FeedDefinitionComparer.Compare(_selected, other);
        new DefinitionComparisonWindow(result) { Owner = this }.ShowDialog();
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // The dialog gets the names of all other definitions, so keeping the current name is
        // allowed.
        var dlg = new SaveDefinitionDialog(_library.Where(x => x.Definition.Id != _selected.Id).Select(x => x.Definition.Name), _selected.Name) { Owner = this, Title = "Hernoemen void-bak" };
        if (dlg.ShowDialog() != true) return;
        string oldName = _selected.Name;
        string? oldDescription = _selected.Description;
        _selected.Name = dlg.DefinitionName;
        // A blank description from the dialog leaves the existing one unchanged.
        if (!string.IsNullOrWhiteSpace(dlg.Description)) _selected.Description = dlg.Description;
        // The reload rebuilds the list entries so the new name appears, and selects the same
        // definition again by Id.
        try { await _service.SaveAsync(_selected); await ReloadLibraryAsync(_selected.Id); }
        catch (Exception ex) { _selected.Name = oldName; _selected.Description = oldDescription; MessageBox.Show(this, "Hernoemen mislukte:\n" + ex.Message, "Hernoemen void-bak", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // The confirmation defaults to No, so only an explicit Yes deletes.
        if (MessageBox.Show(this, "Verwijder de definitie '" + _selected.Name + "'?", "Verwijderen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Clearing _selected first means the reload has no Id to keep and selects the first
        // remaining entry.
        try { await _service.DeleteAsync(_selected.Id); _selected = null; await ReloadLibraryAsync(); }
        catch (Exception ex) { MessageBox.Show(this, "Verwijderen mislukte:\n" + ex.Message, "Verwijderen", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Every invalid file-name character becomes '-', e.g. "A/B.json" becomes "A-B.json", and the
    /// result is cut to at most 150 characters.
    /// </summary>
    private static string SafeFileName(string name) { foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-'); return name.Length <= 150 ? name : name[..150]; }
    /// <summary>
    /// Only values marked Utc are converted; Local or Unspecified values are shown unchanged.
    /// </summary>
    private static DateTime Local(DateTime utc) => utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;

    /// <summary>
    /// Wraps one definition for the list template. The subtitle joins capture time, total message
    /// count and source count, e.g. "… · 40 berichten · 2 bronnen", with "bron" for exactly one
    /// source.
    /// </summary>
    private sealed class LibraryEntry // library row
    {
        public LibraryEntry(FeedDefinition definition) { Definition = definition; }

        public FeedDefinition Definition { get; }
        public string Name => string.IsNullOrWhiteSpace(Definition.Name) ? AppStrings.W("def.list.unnamed") : Definition.Name;
        public string SubtitleDisplay => Local(Definition.CapturedUtc).ToString("g") + " · " + Pluralizer.FormatWithCount(Definition.Provenance.TotalMessages, "bericht", null) + " · " + Definition.Provenance.SourceFiles.Count.ToString("N0") + " bron" + (Definition.Provenance.SourceFiles.Count == 1 ? "" : "en");
    }

    /// <summary>
    /// Exactly one of segment or field is set, depending on which constructor ran, and every
    /// property below reads from that one.
    /// </summary>
    private sealed class ItemRow // detail row (a segment or a field)
    {
        private readonly DefinitionSegment? segment;
        private readonly DefinitionField? field;
        /// <summary>
        /// The expectation as it was when the row was built; ResetExpectation restores it after a
        /// failed save.
        /// </summary>
        private readonly DefinitionExpectation previousExpectation;

        public ItemRow(DefinitionSegment segment)
        {
            this.segment = segment;
            previousExpectation = segment.Expectation;
        }

        public ItemRow(DefinitionField field)
        {
            this.field = field;
            previousExpectation = field.Expectation;
        }

        public string KindDisplay => segment != null ? AppStrings.W("def.item.segment") : AppStrings.W("def.item.field");
        public string Path => segment?.Name ?? this.field!.FieldPath;
        /// <summary>
        /// A segment shows the repeats label only when it repeats, otherwise an empty name.
        /// </summary>
        public string ItemName => segment != null ? (segment.IsRepeating ? AppStrings.W("def.item.repeats") : "") : this.field!.FieldName;
        public string RateDisplay => PercentFormat.Rate(segment?.PercentPresent ?? this.field!.PercentPresent);
        public string CountDisplay => (segment?.MessagesWithSegment ?? this.field!.MessagesWithField).ToString("N0");
        /// <summary>
        /// Reads and writes go straight to the wrapped model object, so changes land in the
        /// definition that SaveAsync writes.
        /// </summary>
        public DefinitionExpectation Expectation
        {
            get => segment?.Expectation ?? this.field!.Expectation;
            set
            {
                if (segment != null) segment.Expectation = value;
                else this.field!.Expectation = value;
            }
        }
        /// <summary>
        /// Any value other than Required or Ignore is shown with the optional badge.
        /// </summary>
        public string ExpectationDisplay => Expectation switch
        {
            DefinitionExpectation.Required => AppStrings.W("def.badge.required"),
            DefinitionExpectation.Ignore => AppStrings.W("def.badge.ignored"),
            _ => AppStrings.W("def.badge.optional")
        };

        public void ResetExpectation() => Expectation = previousExpectation;
    }
}
