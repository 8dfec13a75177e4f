/*
 * Holds the helper objects that the view's event handlers and context menus capture. Each one
 * stores the view, a parsed node or a segment and field position, and has a method that passes
 * those values on to DocumentView or its DocumentViewModel. Menu items and callbacks can then be
 * wired up without repeating the coordinates. DelegateCache keeps reusable selectors and
 * predicates. RawMessageScrollState selects text in RawMessageBox and scrolls to it,
 * HighlightRefresher reapplies highlights and then restores the selection, and AddCustomColumn
 * asks the user for a field path and adds it as a grid column.
 */
using ApiPayloads;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WelviRo
{
    public partial class DocumentView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Every static delegate field starts as null. On first use it is set to a method bound to
        /// SharedInstance, and later calls reuse that same delegate instead of allocating a new
        /// one.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            public static Action ParseTreeAction;
            public static Func<ParsedNode, bool> IsSecondFieldPredicate;
            public static Func<ParsedNode, bool> IsNamedSegmentPredicate;
            public static Action NoOpAction;
            public static Func<Cursor> ResetCursorFactory;
            public static Func<MessageRow, long> RowIdSelector;
            public static Func<MessageRow, int> RowNumberSelector;
            public static Func<string, string> TabReplacer;
            public static Func<MessageRow, bool> RowExistsPredicate;
            public static Func<MessageRow, int> RowNumberValueSelector;
            public static Func<CustomFieldColumn, string> FieldPathSelector;
            public static readonly DelegateCache SharedInstance = new DelegateCache();
            /// <summary>
            /// Parses a string from Resources2.UiStrings.BMA() into a tree and discards the result.
            /// </summary>
            internal void ParseMessageTree() => Hl7Parser.ParseToTree(Resources2.UiStrings.BMA(), false);
            internal bool IsSecondField(ParsedNode node) => node.FieldIndex == 2;
            /// <summary>
            /// The match ignores case, so segment names differing only in letter case are treated
            /// as equal.
            /// </summary>
            internal bool IsNamedSegment(ParsedNode node) => node.Segment.Equals(Resources2.UiStrings.it(), StringComparison.OrdinalIgnoreCase);
            internal void DoNothing()
            {
            }
            /// <summary>
            /// Clearing Mouse.OverrideCursor gives control back to each element's own cursor. The
            /// method returns null only so it fits the Func&lt;Cursor&gt; shape.
            /// </summary>
            internal Cursor ClearCursorOverride()
            {
                Mouse.OverrideCursor = null;
                return null;
            }
            internal long GetRowId(MessageRow row) => row.Id;
            internal int GetRowNumber(MessageRow row) => row.RowNumber;
            /// <summary>
            /// A null input is first replaced with the string from Resources2.UiStrings.al(). Every
            /// tab then becomes one space, so the text length is unchanged.
            /// </summary>
            internal string ReplaceTabs(string text) => (text ?? Resources2.UiStrings.al()).Replace('\t', ' ');
            internal bool RowExists(MessageRow row) => row != null;
            internal int SelectRowNumber(MessageRow row) => row.RowNumber;
            internal string GetFieldPath(CustomFieldColumn column) => column.FieldPath;
        }
        /// <summary>
        /// Carries a selection request for RawMessageBox, so it can be applied later as one action.
        /// </summary>
        private sealed class RawMessageScrollState
        {
            public int highlightLength;
            public DocumentView view;
            public int selectionStart;
            public int selectionLength;
            public int selectionEnd;
            /// <summary>
            /// A positive highlightLength takes priority and is selected exactly. Otherwise a
            /// selection longer than MaxSelectionLength is cut to at most 100 characters from
            /// selectionStart. For example, start 40 and end 500 select characters 40 to 140, while
            /// start 40 and end 90 select all 50. Any other case only places the caret at
            /// selectionStart.
            /// </summary>
            internal void ApplySelection()
            {
                if (this.highlightLength > 0)
                {
                    this.view.RawMessageBox.Select(this.selectionStart, this.highlightLength);
                }
                else if (this.selectionLength > MaxSelectionLength)
                {
                    int length = Math.Min(100, this.selectionEnd - this.selectionStart);
                    this.view.RawMessageBox.Select(this.selectionStart, length);
                }
                else
                {
                    this.view.RawMessageBox.Select(this.selectionStart, 0);
                }
                // Scrolling goes to the line that holds selectionStart. If that call throws, the
                // fallback moves the vertical offset so the character's rectangle sits near
                // mid-height: with offset 200, rect.Top 350 and height 300, the new offset is 200
                // + 350 − 150 = 400. Any error from the fallback is ignored too.
                try
                {
                    int line = this.view.RawMessageBox.GetLineIndexFromCharacterIndex(this.selectionStart);
                    if (line >= 0)
                        this.view.RawMessageBox.ScrollToLine(line);
                }
                catch
                {
                    try
                    {
                        Rect rect = this.view.RawMessageBox.GetRectFromCharacterIndex(this.selectionStart);
                        if (!rect.IsEmpty)
                            this.view.RawMessageBox.ScrollToVerticalOffset(this.view.RawMessageBox.VerticalOffset + rect.Top - this.view.RawMessageBox.ActualHeight / 2d);
                    }
                    catch
                    {
                    }
                }
            }
        }
        private sealed class LinkedMessageClosure
        {
            public MessageRow excludedRow;
            public Func<MessageRow, bool> rowPredicate;
            /// <summary>
            /// Compares by reference, so an equal but separate MessageRow instance is not excluded.
            /// </summary>
            internal bool IsNotExcludedRow(MessageRow row) => !ReferenceEquals(row, this.excludedRow);
        }
        private sealed class GridScroller
        {
            public DocumentView view;
            public MessageRow row;
            /// <summary>
            /// An exception from ScrollIntoView is swallowed, so a row that cannot be brought into
            /// view leaves the grid where it was.
            /// </summary>
            internal void ScrollRowIntoView()
            {
                try
                {
                    this.view.MessagesGrid.ScrollIntoView(this.row);
                }
                catch
                {
                }
            }
        }
        private sealed class HighlightRefresher
        {
            public DocumentView view;
            public DocumentViewModel viewModel;
            public int switchGeneration;
            /// <summary>
            /// The segment highlights, search highlights and queued sort indicators are refreshed
            /// in that order. If one throws, the steps after it are skipped and the failure is
            /// logged through OnceLogger under the Resources2.UiStrings.BMa() key.
            /// </summary>
            internal void RefreshHighlights()
            {
                try
                {
                    this.view.UpdateSegmentHighlights();
                    this.view.UpdateSearchHighlights();
                    this.view.QueueSortIndicators();
                }
                catch (Exception ex)
                {
                    OnceLogger.LogOnce(Resources2.UiStrings.BMa(), Resources2.UiStrings.BMB() + AppLogger.Describe(ex));
                }
                finally
                {
                    try
                    {
                        this.view.RestoreRememberedSelection(this.viewModel, this.switchGeneration);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn(Resources2.UiStrings.BMb() + AppLogger.Describe(ex));
                    }
                    this.view.SettleSwitch(this.switchGeneration);
                }
            }
        }
        private sealed class ProgressAnimationArgs
        {
            public DocumentView view;
            public double fromValue;
            public double toValue;
            public double durationMs;
            public bool resetToActual;
            /// <summary>
            /// Passes the captured range, duration and reset flag unchanged to
            /// OnProgressAnimationRequested.
            /// </summary>
            internal void RaiseProgressAnimation() => this.view.OnProgressAnimationRequested(this.fromValue, this.toValue, this.durationMs, this.resetToActual);
        }
        /// <summary>
        /// Segment menu actions for one tree node. The repetition picks which occurrence of
        /// node.Segment is duplicated or deleted, and fieldNode is only read by FieldActions.
        /// </summary>
        private sealed class NodeMenuContext
        {
            public DocumentView view;
            public ParsedNode node;
            public int repetition;
            public ParsedNode fieldNode;
            internal Task DuplicateSegment() => this.view.DoDuplicateSegmentAsync(this.node.Segment, this.repetition);
            internal Task DeleteSegment() => this.view.DoDeleteSegmentAsync(this.node.Segment, this.repetition);
        }
        /// <summary>
        /// Takes the view, segment, segment repetition and field index from the shared
        /// NodeMenuContext, so its fieldNode must be set before any of these actions run. Only the
        /// field repetition is stored here.
        /// </summary>
        private sealed class FieldActions
        {
            public int fieldRepetition;
            public DocumentView.NodeMenuContext nodeMenu;
            internal Task DuplicateField() => this.nodeMenu.view.DoDuplicateFieldAsync(this.nodeMenu.node.Segment, this.nodeMenu.repetition, this.nodeMenu.fieldNode.FieldIndex, this.fieldRepetition);
            internal Task AddField() => this.nodeMenu.view.DoAddFieldAsync(this.nodeMenu.node.Segment, this.nodeMenu.repetition, this.nodeMenu.fieldNode.FieldIndex, this.fieldRepetition);
            internal Task DeleteField() => this.nodeMenu.view.DoDeleteFieldAsync(this.nodeMenu.node.Segment, this.nodeMenu.repetition, this.nodeMenu.fieldNode.FieldIndex, this.fieldRepetition);
        }
        private sealed class AsyncClickHandler
        {
            public Func<Task> action;
            /// <summary>
            /// Lets a Func&lt;Task&gt; act as a click handler. Because the method is async void, an
            /// exception from the awaited task is raised on the UI context and is not returned to
            /// the caller.
            /// </summary>
            internal async void OnClick(object sender, RoutedEventArgs e)
            {
                await this.action();
            }
        }
        private sealed class LookupTargetContext
        {
            public ParsedNode target;
            /// <summary>
            /// True when the node is the target itself or when DocumentView.SubtreeContains finds
            /// the target beneath it, so ancestors of the target match as well.
            /// </summary>
            internal bool MatchesOrContains(ParsedNode node) => ReferenceEquals(node, this.target) || DocumentView.SubtreeContains(node, this.target);
        }
        private sealed class LookupItemContext
        {
            public DocumentView view;
            public Hl7LookupTarget target;
            internal void OpenLookup(object sender, RoutedEventArgs e) => this.view.OpenInLookup(this.target);
        }
        /// <summary>
        /// Holds the segment name and field index shared by SegmentHeaderMenuContext and
        /// FieldOperations. Each of those adds its own repetition numbers.
        /// </summary>
        private sealed class SegmentContext
        {
            public DocumentView view;
            public string segmentName;
            public int fieldIndex;
        }
        private sealed class SegmentHeaderMenuContext
        {
            public string segmentName;
            public int segmentRepetition;
            public DocumentView.SegmentContext context;
            internal Task DuplicateSegment() => this.context.view.DoDuplicateSegmentAsync(this.segmentName, this.segmentRepetition);
            internal Task DeleteSegment() => this.context.view.DoDeleteSegmentAsync(this.segmentName, this.segmentRepetition);
        }
        /// <summary>
        /// The segment repetition and field repetition come from this object, while the segment
        /// name, field index and view come from the shared context.
        /// </summary>
        private sealed class FieldOperations
        {
            public int segmentRepetition;
            public int fieldRepetition;
            public DocumentView.SegmentContext context;
            internal Task DuplicateField() => this.context.view.DoDuplicateFieldAsync(this.context.segmentName, this.segmentRepetition, this.context.fieldIndex, this.fieldRepetition);
            internal Task AddField() => this.context.view.DoAddFieldAsync(this.context.segmentName, this.segmentRepetition, this.context.fieldIndex, this.fieldRepetition);
            internal Task DeleteField() => this.context.view.DoDeleteFieldAsync(this.context.segmentName, this.segmentRepetition, this.context.fieldIndex, this.fieldRepetition);
        }
        private sealed class FieldPathContext
        {
            public DocumentView view;
            public string segmentName;
            public int fieldIndex;
            public int componentIndex;
            public int repetitionIndex;
            /// <summary>
            /// When includeAny is set, a filter is applied that accepts rows matching any of the
            /// values. Otherwise the exclusion filter is applied, passing null for its extra
            /// argument. Both use this context's segment, field, component and repetition.
            /// </summary>
            internal async Task ApplyFieldFilters(List<string> filterValues, bool includeAny, FieldCondition condition)
            {
                if (includeAny)
                    await this.view.ViewModel.ApplyIncludeAnyFieldFiltersAsync(this.segmentName, this.fieldIndex, this.componentIndex, filterValues, this.repetitionIndex, condition);
                else
                    await this.view.ViewModel.ApplyExcludeFieldFiltersAsync(this.segmentName, this.fieldIndex, this.componentIndex, filterValues, this.repetitionIndex, null, condition);
            }
            internal Task<List<UniqueValue>> GetUniqueValues(FieldCondition condition) => this.view.ViewModel.GetUniqueValuesAsync(this.segmentName, this.fieldIndex, this.componentIndex, this.repetitionIndex, condition);
            /// <summary>
            /// Reads unique values for another field index of the same segment. Component 0,
            /// repetition 0 and a null condition are always used, whatever the stored component or
            /// repetition is.
            /// </summary>
            internal Task<List<UniqueValue>> GetUniqueValuesByIndex(int index) => this.view.ViewModel.GetUniqueValuesAsync(this.segmentName, index, 0, 0, null);
        }
        /// <summary>
        /// Works like FieldPathContext, but reads the segment, field and component from the parsed
        /// node each time it is called. Only the repetition is stored separately.
        /// </summary>
        private sealed class ComponentPathContext
        {
            public DocumentView view;
            public ParsedNode node;
            public int repetitionIndex;
            internal async Task ApplyFieldFilters(List<string> filterValues, bool includeAny, FieldCondition condition)
            {
                if (includeAny)
                    await this.view.ViewModel.ApplyIncludeAnyFieldFiltersAsync(this.node.Segment, this.node.FieldIndex, this.node.ComponentIndex, filterValues, this.repetitionIndex, condition);
                else
                    await this.view.ViewModel.ApplyExcludeFieldFiltersAsync(this.node.Segment, this.node.FieldIndex, this.node.ComponentIndex, filterValues, this.repetitionIndex, null, condition);
            }
            internal Task<List<UniqueValue>> GetUniqueValues(FieldCondition condition) => this.view.ViewModel.GetUniqueValuesAsync(this.node.Segment, this.node.FieldIndex, this.node.ComponentIndex, this.repetitionIndex, condition);
            internal Task<List<UniqueValue>> GetUniqueValuesByIndex(int index) => this.view.ViewModel.GetUniqueValuesAsync(this.node.Segment, index, 0, 0, null);
        }
        /// <summary>
        /// Returns silently when there is no view model or repository.
        /// </summary>
        private async void AddCustomColumn()
        {
            DocumentViewModel viewModel = this.ViewModel;
            if (viewModel == null || viewModel.Repository == null)
            {
                return;
            }
            // The paths of the existing custom columns are passed to the picker. Owner is set to
            // the containing window so the dialog opens modally over it.
            var dialog = new FieldPickerDialog(viewModel.Repository, viewModel.CustomFieldColumns.Select(DelegateCache.FieldPathSelector ?? (DelegateCache.FieldPathSelector = new Func<CustomFieldColumn, string>(DelegateCache.SharedInstance.GetFieldPath))));
            dialog.Owner = Window.GetWindow(this);
            Nullable<bool> result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, and both null and false count as a cancel. An
            // empty selected path also ends the method without adding anything.
            if (!result.GetValueOrDefault() || string.IsNullOrEmpty(dialog.SelectedFieldPath))
            {
                return;
            }
            // A missing field name falls back to the Resources2.UiStrings.al() string. Because the
            // method is async void, a failure in AddCustomFieldColumnAsync surfaces on the UI
            // context.
            await viewModel.AddCustomFieldColumnAsync(dialog.SelectedFieldPath, dialog.SelectedFieldName ?? Resources2.UiStrings.al());
        }
    }
}
