/*
 * Context-menu handlers in the document view turn a clicked field location into a filter, a
 * distinct-values list or a new search, all run through the view model. Header and field items
 * carry a ParsedNode in the menu item's Tag. Child-table rows carry an Hl7TableRow, whose Field
 * path ParseFieldPath splits into segment, field, component and subcomponent. Every handler
 * rejects a location that has no segment or no positive field index. Around each awaited
 * view-model call, a handler shows a wait cursor and status text, then calls ShowReady and clears
 * the cursor afterwards. The unique-values handlers open a modal window whose callbacks capture
 * that same location, so any filter applied from the window targets the field that was clicked.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelviRo
{
    public partial class DocumentView : UserControl
    {
        // ── Search-this-message ───────────────────────────────────────────

        private async void MenuSearchThisMessage_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the clicked node; if the sender is not a MenuItem or its Tag is
            // something else, the click does nothing.
            if (sender is not MenuItem mi || mi.Tag is not ParsedNode pn) return;
            if (ViewModel is null) return;

            // A field index of zero or less means the node has no parsed location, so the user is
            // asked to re-import rather than given a key such as "PID.0".
            if (pn.FieldIndex <= 0 || string.IsNullOrWhiteSpace(pn.Segment))
            {
                MessageBox.Show(Window.GetWindow(this),
                    "This field has no segment or field location. Re-import the document to parse it.",
                    "Search this field only", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This key ignores the subcomponent and has two or three parts: segment PID, field 5,
            // component 1 gives "PID.5.1", while component 0 gives "PID.5".
            string fieldKey = pn.ComponentIndex > 0
                ? $"{pn.Segment}.{pn.FieldIndex}.{pn.ComponentIndex}"
                : $"{pn.Segment}.{pn.FieldIndex}";

            var dlg = new SearchFieldWindow(fieldKey)
            {
                Owner = Window.GetWindow(this),
            };
            // If the dialog is cancelled or the value is empty, the handler returns before the
            // cursor or status text is touched.
            if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.SearchValue)) return;

            // The wait cursor and status are set before the await and reset only after the filter
            // task completes, so they cover the whole query.
            Mouse.OverrideCursor = Cursors.Wait;
            ViewModel.StatusText = $"Searching {fieldKey} = {dlg.SearchValue}…";
            await ViewModel.ApplyFieldFilterAsync(
                pn.Segment, pn.FieldIndex, pn.ComponentIndex, dlg.SearchValue);
            ViewModel.ShowReady();
            Mouse.OverrideCursor = null;
        }

        // ── Search this message ───────────────────────────────────────────

        private async void MenuSearchInMessage_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null) return;

            // Record the current query in the recent-searches dropdown
            if (!string.IsNullOrWhiteSpace(ViewModel.QueryText))
                ViewModel.AddRecentSearch(ViewModel.QueryText);

            // The query is added to recent searches before this branch, so both the in-message
            // path and the new-search path keep it.
            if (ViewModel.SearchThisMessageOnly)
            {
                SearchInCurrentMessage();
                return;
            }

            // The query is stored as a search and the text box is cleared before NewSearchAsync
            // runs, so that search starts from an empty query.
            ViewModel.AddSearchQuery(ViewModel.QueryText ?? "");
            ViewModel.QueryText = "";
            await ViewModel.NewSearchAsync();
        }

        // ── Child row context-menu handlers ───────────────────────────────

        /// <summary>Show unique values for a child table cell (Count / Segment.Field.Comp).</summary>
        private async void MenuChildValues_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not Hl7TableRow row) return;
            if (ViewModel is null) return;

            // The same location check as the header handlers applies here, but to the four parts
            // parsed from the row's Field string.
            var (segment, fieldIndex, comp, sub) = ParseFieldPath(row.Field);
            if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segment))
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Field path is unavailable for this child row.  Re-import the document to parse it.",
                    "Unique Values", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The label shows only the levels that are set; with sub 2 and comp 1 it reads
            // "OBX.5.1.2", and the component is still printed when sub is positive.
            string displayField = sub > 0 ? $"{segment}.{fieldIndex}.{comp}.{sub}"
                                : comp > 0 ? $"{segment}.{fieldIndex}.{comp}"
                                : $"{segment}.{fieldIndex}";

            Mouse.OverrideCursor = Cursors.Wait;
            ViewModel.StatusText = $"Loading values for {displayField}…";
            // The first list is loaded without filter text and only after that is the window built
            // from it.
            var values = await ViewModel.GetUniqueValuesAsync(segment, fieldIndex, comp, sub);
            ViewModel.ShowReady();
            Mouse.OverrideCursor = null;

            // The window gets three callbacks: apply a bulk filter with the chosen values, blank
            // flag and condition; reload values that match filter text; and a third that here
            // always yields an empty list.
            var uvm = new UniqueValuesViewModel(values, segment, fieldIndex, comp, sub);
            new UniqueValuesWindow(uvm,
                (vals, isBlank, cond) => ViewModel.ApplyBulkFieldFilterAsync(
                    segment, fieldIndex, comp, sub, vals, isBlank, cond),
                filter => ViewModel.GetUniqueValuesAsync(segment, fieldIndex, comp, sub, filter),
                _ => Task.FromResult(new List<UniqueValue>()),
                ViewModel)
            {
                // Setting Owner ties the modal dialog to the hosting window, and ShowDialog blocks
                // until it closes.
                Owner = Window.GetWindow(this),
                Title = $"Unique Values — {uvm.FieldLabel}",
            }.ShowDialog();
        }

        // ── "Field Is Not Null" from child rows ───────────────────────────

        private async void MenuChildExistsFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not Hl7TableRow row) return;
            if (ViewModel is null) return;

            var (segment, fieldIndex, comp, sub) = ParseFieldPath(row.Field);
            if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segment))
            {
                MessageBox.Show(Window.GetWindow(this),
                    "Field path is unavailable for this child row.  Re-import the document to parse it.",
                    "Filter", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The label uses the same level-by-level format as the unique-values label above.
            string displayField = sub > 0 ? $"{segment}.{fieldIndex}.{comp}.{sub}"
                                : comp > 0 ? $"{segment}.{fieldIndex}.{comp}"
                                : $"{segment}.{fieldIndex}";
            Mouse.OverrideCursor = Cursors.Wait;
            ViewModel.StatusText = $"Filtering {displayField} Is Not Null…";
            // The exists filter receives all four indices, so it can target a single subcomponent.
            await ViewModel.ApplyExistsFieldFilterAsync(segment, fieldIndex, comp, sub);
            ViewModel.ShowReady();
            Mouse.OverrideCursor = null;
        }

        // ── "Field Is Not Null" from header columns ───────────────────────

        private async void MenuHeaderExistsFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not ParsedNode pn) return;
            if (ViewModel is null) return;

            if (pn.FieldIndex <= 0 || string.IsNullOrWhiteSpace(pn.Segment))
            {
                MessageBox.Show(Window.GetWindow(this),
                    "This field has no segment or field location. Re-import the document to parse it.",
                    "Filter", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Unlike the search-this-message key, this label includes the subcomponent when the
            // node has one.
            string displayField = pn.SubComponentIndex > 0 ? $"{pn.Segment}.{pn.FieldIndex}.{pn.ComponentIndex}.{pn.SubComponentIndex}"
                                : pn.ComponentIndex > 0    ? $"{pn.Segment}.{pn.FieldIndex}.{pn.ComponentIndex}"
                                : $"{pn.Segment}.{pn.FieldIndex}";

            Mouse.OverrideCursor = Cursors.Wait;
            ViewModel.StatusText = $"Filtering {displayField} Is Not Null…";
            await ViewModel.ApplyExistsFieldFilterAsync(pn.Segment, pn.FieldIndex, pn.ComponentIndex, pn.SubComponentIndex);
            ViewModel.ShowReady();
            Mouse.OverrideCursor = null;
        }

        // ── "See unique values" from header columns ───────────────────────

        private async void MenuHeaderSeeUnique_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not ParsedNode pn) return;
            if (ViewModel is null) return;

            if (pn.FieldIndex <= 0 || string.IsNullOrWhiteSpace(pn.Segment))
            {
                MessageBox.Show(Window.GetWindow(this),
                    "This field has no segment or field location. Re-import the document to parse it.",
                    "Unique Values", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string displayField = pn.SubComponentIndex > 0 ? $"{pn.Segment}.{pn.FieldIndex}.{pn.ComponentIndex}.{pn.SubComponentIndex}"
                                : pn.ComponentIndex > 0    ? $"{pn.Segment}.{pn.FieldIndex}.{pn.ComponentIndex}"
                                : $"{pn.Segment}.{pn.FieldIndex}";

            Mouse.OverrideCursor = Cursors.Wait;
            ViewModel.StatusText = $"Loading values for {displayField}…";

            // The node's own indices are passed here, so no path parsing is needed for header
            // columns.
            List<UniqueValue> values = await ViewModel.GetUniqueValuesAsync(
                pn.Segment, pn.FieldIndex, pn.ComponentIndex, pn.SubComponentIndex);

            ViewModel.ShowReady();
            Mouse.OverrideCursor = null;

            var uvm = new UniqueValuesViewModel(values, pn.Segment, pn.FieldIndex,
                pn.ComponentIndex, pn.SubComponentIndex);
            // The lambdas capture pn, so filters and reloads run from the window always use the
            // clicked header's location.
            new UniqueValuesWindow(uvm,
                (vals, isBlank, cond) => ViewModel.ApplyBulkFieldFilterAsync(
                    pn.Segment, pn.FieldIndex, pn.ComponentIndex, pn.SubComponentIndex,
                    vals, isBlank, cond),
                filter => ViewModel.GetUniqueValuesAsync(
                    pn.Segment, pn.FieldIndex, pn.ComponentIndex, pn.SubComponentIndex, filter),
                _ => Task.FromResult(new List<UniqueValue>()),
                ViewModel)
            {
                Owner = Window.GetWindow(this),
                Title = $"Unique Values — {uvm.FieldLabel}",
            }.ShowDialog();
        }
    }
}
