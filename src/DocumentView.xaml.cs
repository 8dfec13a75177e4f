/*
 * Keeps the message screen in step with its DocumentViewModel. Each DataContext switch unhooks the
 * old view model's events, rebuilds the custom columns and resets search and right-click state.
 * Changes to the raw message flow from view-model property notifications into a highlight adorner,
 * created on first use, that paints segment colors and search hits. Searching within a message
 * collects every match in the text and steps through them one search at a time. The import
 * progress bar switches between its XAML binding and eased animations that the view model
 * requests, and the recent-search handlers save each query before running the search.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using ApiPayloads;

namespace WelviRo;
public partial class DocumentView : UserControl
{
    /// <summary>
    /// Row, column and header flag recorded on a right-click. They are cleared on every DataContext
    /// switch, so a row from the previous document is never acted on.
    /// </summary>
    MessageRow? _rightClickedRow;
    DataGridColumn? _rightClickedColumn;
    bool _rightClickedOnHeader;
    string? _chipContextCopyValue;
    /// <summary>
    /// Set by the first Loaded event, so the template pre-warm runs once per control even when the
    /// view is unloaded and loaded again.
    /// </summary>
    bool _preWarmed;
    /// <summary>
    /// Created lazily by EnsureHighlightAdorner, because the adorner layer may not exist until the
    /// text box is in a loaded visual tree. It is null until then, so every caller goes through
    /// that method or a null check.
    /// </summary>
    TextBoxHighlightAdorner? _highlightAdorner;
    /// <summary>
    /// The view model whose events are currently hooked. It is kept apart from DataContext because,
    /// by the time DataContextChanged fires, DataContext already holds the new value and the old
    /// one must still be unhooked.
    /// </summary>
    DocumentViewModel? _subscribedViewModel;

    // Each DataContext change bumps the generation; a switch counts as settled once the
    // settled generation catches up with it.
    int _switchGeneration;
    int _switchSettledGeneration;

    /// <summary>
    /// Example: two quick switches raise the generation to 2. A late SettleSwitch(1) is ignored,
    /// and this stays true until SettleSwitch(2) runs.
    /// </summary>
    bool IsSwitchInProgress => _switchSettledGeneration != _switchGeneration;

    BindingBase? _progressValueBinding;

    // Prevents FitPageToWindow catch blocks from flooding the log every frame.
    bool _pageFitFailureLogged;

    bool _suppressTreeHighlight;
    bool _suppressTableHighlight;

    // Coalesces sort-indicator updates into one dispatcher pass.
    bool _sortIndicatorsQueued;

    const int MaxSelectionLength = 50000;

    // Last query searched in the current message; a different query restarts the match scan.
    string? _lastSearchText;

    /// <summary>
    /// Start offsets of every case-insensitive match of _lastSearchText in the raw text, in
    /// ascending order. When non-empty it also tells UpdateSearchHighlightsCore that an in-message
    /// search owns the highlights.
    /// </summary>
    readonly List<int> _matchPositions = new();
    /// <summary>
    /// Index into _matchPositions of the selected match. -1 means none yet, so the first search
    /// step lands on index 0.
    /// </summary>
    int _currentMatchIdx = -1;

    double _cachedLineHeight;

    bool _countingForEdit;
    double _parsedTableValueUserWidth;
    double _parsedTableValueLastSetWidth = double.NaN;
    bool _isSnapping;
    readonly Dictionary<DataGridColumn, string> _customColumnPaths = new();
    string? _lastFieldLocationTooltip;
    ClickedLocation? _rightClickedLocation;

    public DocumentView()
    {
        InitializeComponent();

        // Both a viewport resize and any layout pass re-fit the page. The LayoutUpdated hook would
        // loop if FitPageToWindow wrote the height every time, which its half-pixel change check
        // prevents.
        PageScroller.SizeChanged += (_, _) => FitPageToWindow();
        PageRoot.LayoutUpdated += (_, _) => FitPageToWindow();

        // Cache the XAML-declared Value binding so it can be restored after an animation
        // has taken over the progress bar's Value.
        _progressValueBinding = BindingOperations.GetBindingBase(
            ImportProgressBar, RangeBase.ValueProperty);

        // Registered with handledEventsToo set to true, so these handlers still run when the tree
        // or its items have already marked the mouse press handled.
        ParsedTree.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(ParsedTree_PreviewMouseLeftButtonDown),
            true);
        ParsedTree.AddHandler(
            UIElement.PreviewMouseRightButtonDownEvent,
            new MouseButtonEventHandler(ParsedTree_PreviewMouseRightButtonDown),
            true);

        Loaded += DocumentView_Loaded;
        PreviewMouseDown += DocumentView_PreviewMouseDown;
        PreviewKeyDown += DocumentView_PreviewKeyDown;
        // Wire the Copy command to our custom clipboard logic.
        RawMessageBox.CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Copy,
            RawMessageBox_CopyExecuted,
            RawMessageBox_CopyCanExecute));
        DataContextChanged += DocumentView_DataContextChanged;
    }

    /// <summary>
    /// Sets PageRoot's height to fill the scroller viewport (minus PageRoot's vertical margins),
    /// but never below the sum of its row heights, so short messages fill the page and longer
    /// ones scroll.
    /// </summary>
    void FitPageToWindow()
    {
        try
        {
            // ViewportHeight is zero or NaN before the scroller has been measured. Sizing then
            // would collapse the page, so the fit waits for a later pass.
            double viewport = PageScroller.ViewportHeight;
            if (viewport <= 0 || double.IsNaN(viewport) || double.IsInfinity(viewport))
            {
                return;
            }

            // Use the row definitions' MinHeight for star rows to stay immune to our own
            // writes to PageRoot.Height.
            double floor = 0;
            foreach (var row in PageRoot.RowDefinitions)
            {
                // A star row's ActualHeight grows with the page height written below, so counting
                // it would ratchet the floor upward. Its MinHeight is a fixed lower bound instead.
                floor += row.Height.IsStar ? row.MinHeight : row.ActualHeight;
            }

            // Example: a viewport of 800 with margins of 10 and 10 leaves 780 available. If the
            // rows sum to 600 the page becomes 780 tall; if they sum to 900 it becomes 900 and the
            // outer scroller scrolls.
            double available = viewport - PageRoot.Margin.Top - PageRoot.Margin.Bottom;

            // Fill the viewport when it's taller than the rows; otherwise grow to the rows'
            // height and let the outer ScrollViewer scroll.
            double target = Math.Max(floor, available);

            // Only reassign when the chosen height actually changes - every reassign
            // kicks off a full layout pass and LayoutUpdated fires FitPageToWindow again.
            if (target > 0 &&
                (double.IsNaN(PageRoot.Height) || Math.Abs(PageRoot.Height - target) > 0.5))
            {
                PageRoot.Height = target;
            }
        }
        catch (Exception fitEx)
        {
            // Only the first failure is logged. The flag is never reset, so later failures stay
            // silent for this control's lifetime.
            if (!_pageFitFailureLogged)
            {
                _pageFitFailureLogged = true;
                AppLogger.Warn("FitPageToWindow failed: " + AppLogger.Describe(fitEx));
            }
        }
    }

    /// <summary>
    /// CanExecute for the Copy command - enabled while the raw-message TextBox
    /// has a selection.
    /// </summary>
    void RawMessageBox_CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = RawMessageBox.SelectionLength > 0;
        // Marked handled so the TextBox's built-in Copy handling does not also decide CanExecute.
        e.Handled = true;
    }

    /// <summary>
    /// Clipboard override for Copy on the raw-message TextBox. A full-text selection copies
    /// the view model's SelectedRawMessage; otherwise the selected substring is copied.
    /// </summary>
    void RawMessageBox_CopyExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        try
        {
            var tb = RawMessageBox;
            int selLen = tb.SelectionLength;
            int selStart = tb.SelectionStart;
            string full = tb.Text ?? "";
            // Only a selection covering the whole displayed text switches to the view model's
            // SelectedRawMessage, whose content may differ from what is displayed. An empty
            // canonical value falls through to copying the visible substring.
            if (selLen > 0 && selLen == full.Length)
            {
                string canonical = ViewModel?.SelectedRawMessage ?? "";
                if (!string.IsNullOrEmpty(canonical))
                {
                    Clipboard.SetText(canonical);
                    e.Handled = true;
                    return;
                }
            }
            if (selLen > 0)
            {
                Clipboard.SetText(full.Substring(selStart, selLen));
                e.Handled = true;
            }
        }
        catch
        {
            // Clipboard busy; a failed copy is ignored.
        }
    }

    void DocumentView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+A = select the whole raw message, unless another text input has focus.
        if (e.Key != Key.A || Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // Input elements that own their own selection must keep it.
        var focused = Keyboard.FocusedElement;
        // Checked before the empty-text test, so Ctrl+A in the search box or any other editor
        // keeps its normal select-all.
        if (focused is TextBox or PasswordBox or RichTextBox)
        {
            return;
        }
        if (string.IsNullOrEmpty(RawMessageBox.Text))
        {
            return;
        }

        // Focus comes first so the selection is shown and later Copy commands route to
        // RawMessageBox's own command binding.
        RawMessageBox.Focus();
        RawMessageBox.SelectAll();
        e.Handled = true;
    }

    /// <summary>
    /// Clicking anywhere outside the SearchTextBox or RecentSearches popup closes the popup.
    /// </summary>
    void DocumentView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!RecentSearchesPopup.IsOpen)
        {
            return;
        }

        // OriginalSource is the innermost element hit, so the ancestor walks below still find the
        // search box or the popup content when a template part inside them was clicked.
        var clicked = e.OriginalSource as DependencyObject;
        bool insideSearchBox = IsDescendantOf(clicked, SearchTextBox);
        // The popup's content lives in its own visual tree, so it needs a separate check: walking
        // up from a click inside it never reaches SearchTextBox.
        bool insidePopup = IsDescendantOf(clicked, RecentSearchesPopup.Child);
        if (!insideSearchBox && !insidePopup)
        {
            RecentSearchesPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// True when element or one of its visual-tree ancestors is parent.
    /// </summary>
    static bool IsDescendantOf(DependencyObject? element, DependencyObject? parent)
    {
        // A null argument yields false, so a popup without a Child never counts as containing the
        // click.
        if (element is null || parent is null)
        {
            return false;
        }
        while (element is not null)
        {
            if (ReferenceEquals(element, parent))
            {
                return true;
            }
            // Walks visual parents only and ends when the root's parent comes back null.
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    void DocumentView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_preWarmed)
        {
            return;
        }

        _preWarmed = true;

        // Deferred to Background priority so the pre-warm runs after the first render and pending
        // input rather than during load.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (ViewModel == null)
            {
                return;
            }

            // Build a 2-level tree (segment node + field node), lay it out once and remove it again.
            var rootChildCount = ViewModel.ParsedRoot.Children.Count;
            // Adding one temporary segment node with one field child and forcing a layout makes
            // the tree build containers for a two-level item before a real message arrives.
            if (rootChildCount > 1)
            {
                return; // a message is already shown - leave the tree alone
            }
            // With exactly one root child the temporary node is skipped, but the background
            // warm-up below still runs.
            if (rootChildCount == 0)
            {
                var previewSegment = new ParsedNode
                {
                    Display = "[Preview]",
                    Segment = "MSH",
                    FieldIndex = 0,
                    DataType = null
                };
                previewSegment.Children.Add(new ParsedNode
                {
                    Display = "MSH.1",
                    Segment = "MSH",
                    FieldIndex = 1,
                    Value = "character-escape-value",
                    DataType = "ST"
                });
                ViewModel.ParsedRoot.Children.Add(previewSegment);
                ParsedTree.UpdateLayout();
                // Clear removes every root child. It is only reached when the root started empty,
                // so no real node is removed.
                ViewModel.ParsedRoot.Children.Clear();
            }

            // DataTemplateWarmer runs on a thread-pool thread and its task is discarded, so
            // exceptions from it are not observed here.
            _ = Task.Run(() => DataTemplateWarmer.EnsureWarmed());
        });
    }

    DocumentViewModel? ViewModel => DataContext as DocumentViewModel;

    void DocumentView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Taken before any other work, so a step queued later can tell whether another switch has
        // overtaken it.
        var generation = ++_switchGeneration;

        // Unsubscribe from the previous viewmodel.
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _subscribedViewModel.CustomFieldColumns.CollectionChanged -= CustomFieldColumns_CollectionChanged;
            _subscribedViewModel.ProgressAnimationRequested -= OnProgressAnimationRequested;
            _subscribedViewModel = null;
        }

        // Custom columns belong to the previous document.
        RemoveAllCustomColumns();

        // Clear the previous document's highlights; hide the adorner while progress is shown.
        _highlightAdorner?.ClearAllHighlights();
        // The adorner follows the incoming view model's progress state at once, because the old
        // view model's IsBusy handler has already been unhooked.
        if (_highlightAdorner is not null)
        {
            _highlightAdorner.Visibility = (e.NewValue as DocumentViewModel)?.IsProgressVisible == true
                ? Visibility.Hidden : Visibility.Visible;
        }

        // Reset in-message search and right-click state.
        _matchPositions.Clear();
        // The match list belongs to the previous message text. Clearing _lastSearchText forces a
        // fresh scan on the next search.
        _currentMatchIdx = -1;
        _lastSearchText = null;
        _rightClickedRow = null;
        _rightClickedColumn = null;
        _rightClickedOnHeader = false;

        switch (e.NewValue)
        {
            case DocumentViewModel vm:
                _subscribedViewModel = vm;
                vm.PropertyChanged += ViewModel_PropertyChanged;
                vm.CustomFieldColumns.CollectionChanged += CustomFieldColumns_CollectionChanged;
                vm.ProgressAnimationRequested += OnProgressAnimationRequested;

                // Rebuild the document's custom columns from their definitions.
                foreach (var col in vm.CustomFieldColumns)
                {
                    // Columns are rebuilt from the new view model's definitions after the previous
                    // ones were removed, so each document shows only its own.
                    AddCustomColumnToGrid(col);
                }

                // Finishing is deferred to Loaded priority so bindings and the grid's items update
                // for the new DataContext first. The switch stays unsettled until then.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => FinishPendingSwitch(e.NewValue));
                break;
            default:
                // A null or foreign DataContext has nothing to finish, so the switch settles at
                // once.
                SettleSwitch(generation);
                break;
        }
    }

    /// <summary>
    /// When exactly one of the view model's selection rows is selected in the grid, adds the
    /// other selection rows to the grid selection. Skipped if a newer switch has happened or
    /// the grid no longer shows this view model's rows.
    /// </summary>
    void RestoreRememberedSelection(DocumentViewModel? vm, int generation)
    {
        // If any of these checks fails, the grid now reflects a different context or items source,
        // and adding rows would mix two documents' selections.
        if (generation != _switchGeneration
            || !ReferenceEquals(DataContext, vm)
            || !ReferenceEquals(MessagesGrid.ItemsSource, vm?.Rows))
        {
            return;
        }

        var visible = vm!.GetSelectionRows();
        // With fewer than two remembered rows there is nothing extra to add.
        if (visible.Count < 2)
        {
            return;
        }

        var selected = MessagesGrid.SelectedItems;
        MessageRow? focused = null;
        // The restore only applies when the grid holds exactly one of the remembered rows. Any
        // other selection, including an empty one or a row outside the set, is left as the user
        // made it.
        if (selected.Count == 1 && selected[0] is MessageRow row && visible.Contains(row))
        {
            focused = row;
        }
        else
        {
            return;
        }

        // Example: with remembered rows A, B and C and only B selected, A and C are added, leaving
        // all three selected.
        foreach (var r in visible)
        {
            if (!ReferenceEquals(r, focused))
            {
                selected.Add(r);
            }
        }
    }

    /// <summary>
    /// Marks the switch of the given generation as settled, unless a newer switch has started.
    /// </summary>
    void SettleSwitch(int generation)
    {
        // A settle for an older generation that arrives late is ignored, so IsSwitchInProgress
        // stays true for the newer switch.
        if (generation == _switchGeneration)
        {
            _switchSettledGeneration = generation;
        }
    }

    /// <summary>
    /// Coalesces sort-indicator updates into one dispatcher pass.
    /// </summary>
    void QueueSortIndicators()
    {
        if (_sortIndicatorsQueued)
        {
            return;
        }

        _sortIndicatorsQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The flag is cleared before ApplySortIndicators runs, so a DisplayRows change raised
            // during it queues a new pass instead of being dropped.
            _sortIndicatorsQueued = false;
            try
            {
                ApplySortIndicators();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("QueueSortIndicators: " + AppLogger.Describe(ex));
            }
        });
    }

    void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentViewModel.Rows))
        {
            QueueSortIndicators();
        }

        if (e.PropertyName == nameof(DocumentViewModel.SelectedRawMessageDisplay))
        {
            // Positions found in the previous text do not apply to the new one.
            ClearMatchState();
            // The binding target is refreshed before highlighting, so the adorner reads the new
            // Text and not the old.
            RawMessageBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            UpdateSegmentHighlights();
            UpdateSearchHighlights();
        }
        else if (e.PropertyName == nameof(DocumentViewModel.SelectedRawMessage))
        {
            RawMessageBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            UpdateSearchHighlights();
        }
        else if (e.PropertyName == nameof(DocumentViewModel.IsBusy))
        {
            if (_highlightAdorner is not null)
            {
                // Visibility follows IsProgressVisible rather than IsBusy itself; the IsBusy
                // notification only triggers the re-read.
                bool progressOn = ViewModel?.IsProgressVisible == true;
                _highlightAdorner.Visibility = progressOn ? Visibility.Hidden : Visibility.Visible;
            }
            // Once progress is hidden, clearing the animation hands Value back to its base value,
            // and the cached binding is restored if it had been removed.
            if (ViewModel?.IsProgressVisible != true)
            {
                // End any running animation and restore the bound Value.
                ImportProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
                RestoreProgressValueBinding();
            }
        }
    }

    void OnProgressAnimationRequested(double actualFraction, double predictedTarget, double durationMs, bool resetToActual)
    {
        // The event may be raised off the UI thread, so the call re-posts itself with the same
        // arguments.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() =>
                OnProgressAnimationRequested(actualFraction, predictedTarget, durationMs, resetToActual)));
            return;
        }

        double from;
        // A reset starts from the reported fraction even if the bar was ahead. Otherwise the bar
        // never moves backward, because it starts from the higher of its current value and the
        // fraction.
        if (resetToActual)
        {
            ImportProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
            RestoreProgressValueBinding();
            from = actualFraction;
        }
        else
        {
            from = Math.Max(ImportProgressBar.Value, actualFraction);
        }
        // Example: with the bar at 0.35, actual 0.3, predicted 0.6 and a 100 ms duration, it
        // animates from 0.35 to 0.6 over 150 ms. A predicted target below the start simply holds
        // the bar still.
        double to = Math.Max(from, predictedTarget);
        // Durations are clamped to between 150 ms and 60 s.
        double durationClamp = Math.Max(150, Math.Min(60_000, durationMs));
        // HoldEnd keeps the bar at the target after the animation ends, until a new animation or a
        // null BeginAnimation replaces it.
        var anim = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromMilliseconds(durationClamp),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        ImportProgressBar.BeginAnimation(RangeBase.ValueProperty, anim);
    }

    void RestoreProgressValueBinding()
    {
        if (_progressValueBinding is null)
        {
            return;
        }
        var prop = RangeBase.ValueProperty;
        // An existing binding is left in place and SetBinding is skipped.
        if (BindingOperations.GetBindingBase(ImportProgressBar, prop) is not null)
        {
            return;
        }
        BindingOperations.SetBinding(ImportProgressBar, prop, _progressValueBinding);
    }

    /// <summary>
    /// Reloads adorner brushes from the active theme resources and repaints the segment highlights.
    /// </summary>
    public void RefreshSyntaxHighlights()
    {
        // Brushes are reloaded before repainting, so the segment colors painted next use the new
        // theme.
        _highlightAdorner?.LoadThemeBrushes();
        UpdateSegmentHighlights();
    }

    void UpdateSegmentHighlights()
    {
        try
        {
            UpdateSegmentHighlightsCore();
        }
        catch (Exception ex)
        {
            // Never let this propagate - it runs on the dispatcher and a throw here crashes the app.
            OnceLogger.LogOnce("UpdateSegmentHighlights", "UpdateSegmentHighlights: " + AppLogger.Describe(ex));
        }
    }

    void UpdateSegmentHighlightsCore()
    {
        // Null while the adorner layer is unavailable. The highlights are then skipped and applied
        // by a later text or property change.
        var adorner = EnsureHighlightAdorner();
        if (adorner is null)
        {
            return;
        }

        var text = RawMessageBox.Text;
        if (string.IsNullOrEmpty(text))
        {
            adorner.ClearSegmentHighlights();
            return;
        }

        adorner.SetSegmentHighlights(text);

        // Note once when the adorner is not visible although no progress is shown.
        if (adorner.Visibility != Visibility.Visible)
        {
            // Being hidden is expected while import progress shows, so only a hidden adorner
            // outside that state is logged, and only once.
            if (ViewModel?.IsProgressVisible != true)
            {
                OnceLogger.LogOnce("SegmentHighlightsHidden", "Segment highlights set while the highlight adorner is not visible");
            }
        }
    }

    /// <summary>
    /// Creates the highlight adorner on first use and wires its refresh handlers.
    /// </summary>
    TextBoxHighlightAdorner? EnsureHighlightAdorner()
    {
        if (_highlightAdorner is not null)
        {
            return _highlightAdorner;
        }

        // GetAdornerLayer returns null until the text box sits under an adorner decorator in a
        // loaded tree, so creation is retried on later calls.
        var layer = AdornerLayer.GetAdornerLayer(RawMessageBox);
        if (layer is null)
        {
            if (RawMessageBox.IsLoaded && RawMessageBox.IsVisible)
            {
                OnceLogger.LogOnce("EnsureHighlightAdorner", "TextBoxHighlightAdorner deferred: RawMessageBox.IsVisible=true but AdornerLayer.GetAdornerLayer returned null");
            }
            return null;
        }

        // Starts hidden when import progress is showing, matching the rule applied on IsBusy
        // changes.
        _highlightAdorner = new TextBoxHighlightAdorner(RawMessageBox)
        {
            Visibility = ViewModel?.IsProgressVisible == true ? Visibility.Hidden : Visibility.Visible
        };
        layer.Add(_highlightAdorner);

        // The handlers are attached once, since this path runs only when the adorner is first
        // created.
        RawMessageBox.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, e) =>
            {
                // Skip the refresh while snapping or when a snap was just started; the snap
                // re-fires ScrollChanged.
                if (!_isSnapping && !SnapScrollToLineBoundary(e))
                {
                    _highlightAdorner?.Refresh();
                }
            }));

        // A selection move changes only what the adorner draws, so a repaint is enough.
        RawMessageBox.SelectionChanged += (_, _) =>
        {
            _highlightAdorner?.Refresh();
        };
        // Text edits recompute both the segment marks and the search marks.
        RawMessageBox.TextChanged += (_, _) =>
        {
            UpdateSegmentHighlights();
            UpdateSearchHighlights();
        };

        return _highlightAdorner;
    }

    void UpdateSearchHighlights()
    {
        try
        {
            UpdateSearchHighlightsCore();
        }
        catch (Exception ex)
        {
            // Never let this propagate - it runs on the dispatcher and a throw here crashes the app.
            OnceLogger.LogOnce("UpdateSearchHighlights", "UpdateSearchHighlights: " + AppLogger.Describe(ex));
        }
    }

    void UpdateSearchHighlightsCore()
    {
        var adorner = EnsureHighlightAdorner();
        if (adorner is null)
        {
            return;
        }
        var vm = ViewModel;

        if (vm is null)
        {
            adorner.ClearAllHighlights();
            return;
        }

        // While an in-message search has matches, SearchInCurrentMessage owns the highlights and
        // the current-match mark. The multi-query pass is skipped so it does not overwrite them.
        if (vm.SearchThisMessageOnly && _matchPositions.Count > 0)
        {
            return;
        }

        var text = RawMessageBox.Text;
        if (!string.IsNullOrEmpty(text))
        {
            // Each query gets its own brush from the cycle, and all of that query's
            // space-separated terms share that brush.
            var allMarks = new List<(string, Brush)>();
            int colorIdx = 0;

            for (int qi = 0; qi < vm.SearchQueries.Count; qi++)
            {
                var terms = DocumentViewModel.ExtractHighlightTerms(vm.SearchQueries[qi]);
                if (string.IsNullOrEmpty(terms))
                {
                    continue;
                }

                // colorIdx advances only for queries that produced terms, so empty queries leave
                // no gaps in the colors.
                var brush = GetSearchHighlightBrush(colorIdx++);
                foreach (var term in terms.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    allMarks.Add((term, brush));
                }
            }

            // Advanced-search conditions that must exist get their own colors, continuing
            // the same color cycle as the main search terms.
            if (vm.HasAdvancedSearch)
            {
                foreach (var g in vm.LastAdvancedSearchGroups)
                {
                    if (!g.MustExist || string.IsNullOrWhiteSpace(g.Phrase))
                    {
                        continue;
                    }
                    var brush = GetSearchHighlightBrush(colorIdx++);
                    // A wildcard phrase, or one without a pipe, is highlighted as a single phrase.
                    // Otherwise each trimmed pipe-separated alternative gets the group's brush;
                    // for example, "ADT|ORU" marks both ADT and ORU in the same color.
                    var phrases = g.WildcardSearch || !g.Phrase.Contains('|')
                        ? [g.Phrase]
                        : g.Phrase.Split('|', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var p in phrases)
                    {
                        var trimmed = p.Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            allMarks.Add((trimmed, brush));
                        }
                    }
                }
            }

            // Any collected mark takes precedence over the single-query fallback below.
            if (allMarks.Count > 0)
            {
                adorner.SetMultiHighlights(allMarks, text);
                return;
            }
        }

        // Single-query fallback when only the main search box is active.
        var query = vm.ActiveHighlightQuery;
        // Also reached when the raw text is empty, in which case the highlights are cleared.
        if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(text))
        {
            adorner.ClearHighlights();
            return;
        }

        // Only the first space-separated term of the active query is highlighted here.
        var highlightTerms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (highlightTerms.Length >= 1)
        {
            adorner.SetHighlights(highlightTerms[0], text);
        }
    }

    Brush GetSearchHighlightBrush(int queryIndex)
    {
        // Example: index 6 gives 6 % 6 + 1 = 1, so the seventh query reuses SearchHighlightBrush1.
        var resourceKey = $"SearchHighlightBrush{queryIndex % 6 + 1}";  // Cycle 1-6
        // TryFindResource searches up the element tree and then the application resources, so a
        // theme can override each brush.
        if (TryFindResource(resourceKey) is Brush brush)
        {
            return brush;
        }
        // Fallback if the resource is missing
        return new SolidColorBrush(Color.FromArgb(128, 255, 255, 0));  // plain yellow
    }

    async void Search_Click(object sender, RoutedEventArgs e)
    {
        _pendingSearchEnterQueue.Clear();
        if (ViewModel is not null)
        {
            // The chosen column is committed and any advanced-search groups are cleared, so this
            // search runs as a plain query on that column.
            ViewModel.CommittedSearchColumn = ViewModel.SearchColumn;
            ViewModel.AdvancedSearchGroups.Clear();
        }

        // Close the advanced search window so the message is visible when results appear.
        CloseAdvancedSearch();

        // The query is saved only when the recent list already has entries and App.FocusBak does
        // not match it.
        if (ViewModel!.RecentSearches.Count > 0)
        {
            string currentQuery = SearchTextBox.Text;

            bool skipSaveBak = App.FocusBak.IsMatch(currentQuery);

            if (!skipSaveBak)
            {
                const int QueryMaxLen = 500;
                // A query longer than 500 characters is cut to 500 in the box itself before
                // saving, so the saved entry and the box agree.
                if (currentQuery.Length > QueryMaxLen)
                {
                    SearchTextBox.Text = currentQuery.Substring(0, QueryMaxLen);
                }
                await App.RecentSearchService.AddAsync(DocumentSearchPaths.Get(ViewModel!.EffectiveSearchColumn), SearchTextBox.Text);
            }
        }
        // The search step runs after the save completes, or at once when nothing was saved.
        SearchInCurrentMessage();
    }

    /// <summary>
    /// Runs the search in the current message when the user presses Enter in the search box.
    /// </summary>
    async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // While progress is visible, Y and N presses are left to other handlers.
        if (ViewModel!.IsProgressVisible && e.Key is Key.Y or Key.N)
        {
            return;
        }

        // Ctrl+Enter with recent searches appends a comma separator and moves the caret to the end
        // instead of searching.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control
            && ViewModel?.RecentSearches.Count > 0)
        {
            SearchTextBox.Text += ", ";
            SearchTextBox.SelectionStart = SearchTextBox.Text.Length;
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        if (App.SettingsService.Load().ShowRecentSearches
            && RecentSearchesPopup.IsOpen
            && ViewModel?.RecentSearches.Count > 0
            && RecentSearchesList.SelectedIndex >= 0
            && RecentSearchesList.SelectedIndex < ViewModel.RecentSearches.Count
            && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchTextBox.Text = ViewModel.RecentSearches[RecentSearchesList.SelectedIndex];
            SearchTextBox.SelectionStart = SearchTextBox.Text.Length;
            e.Handled = true;
            return;
        }

        var committedQuery = SearchTextBox.Text;
        // Every plain Enter saves the query under the current effective column before the search
        // runs.
        await App.RecentSearchService.AddAsync(DocumentSearchPaths.Get(ViewModel!.EffectiveSearchColumn), committedQuery);

        // SearchColumn is reset to the committed column, so this search uses the column last
        // committed by Search_Click.
        ViewModel?.SearchColumn = ViewModel.CommittedSearchColumn;
        SearchInCurrentMessage();
    }

    void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Focus alone doesn't open the popup; it opens on a click in the search box.
    }

    void SearchTextBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ShowRecentSearchesPopup();
    }

    /// <summary>
    /// Opens the recent searches popup if the setting is enabled and recent searches exist.
    /// Clears the list selection first.
    /// </summary>
    void ShowRecentSearchesPopup()
    {
        if (App.SettingsService.Load().ShowRecentSearches && ViewModel?.RecentSearches.Count > 0 && RecentSearchesPopup.IsOpen == false)
        {
            // The list selection is cleared first so that picking the same entry again still
            // raises SelectionChanged.
            RecentSearchesList.SelectedItem = null;
            RecentSearchesPopup.IsOpen = true;
        }
    }

    /// <summary>
    /// Closes the recent-searches popup.
    /// </summary>
    public void CloseRecentSearchesPopup()
    {
        RecentSearchesPopup.IsOpen = false;
    }

    void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Defer the check until the focus move has settled, then close the popup unless
        // focus went into the recent searches list.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Background priority lets the focus move finish first. Without the delay,
            // IsKeyboardFocusWithin would still be false while focus moves into the list, and the
            // popup would close under the click.
            if (RecentSearchesList.IsKeyboardFocusWithin == false)
            {
                RecentSearchesPopup.IsOpen = false;
            }
        });
    }

    /// <summary>
    /// Applies the selection from the recent searches list and closes the popup.
    /// </summary>
    async void RecentSearchesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing SelectedItem also raises SelectionChanged with index -1, which this guard
        // ignores.
        if ((e.AddedItems.Count == 0 && e.RemovedItems.Count == 0) || RecentSearchesList.SelectedIndex < 0 || RecentSearchesList.SelectedIndex >= ViewModel!.RecentSearches.Count)
        {
            return;
        }

        var selectedQuery = (string)RecentSearchesList.SelectedItem;
        ViewModel?.SelectedOptionSearchQuery = selectedQuery;
        SearchTextBox.Text = selectedQuery;
        RecentSearchesPopup.IsOpen = false;

        await App.RecentSearchService.AddAsync(DocumentSearchPaths.Get(ViewModel!.EffectiveSearchColumn), selectedQuery);
        App.FocusBak.Clear();

        SearchInCurrentMessage();
    }

    void SearchInCurrentMessage()
    {
        // Without a message loaded, select the top row if the grid is populated and retry.
        if (ViewModel == null || string.IsNullOrWhiteSpace(ViewModel.QueryText))
        {
            return;
        }
        // The trimmed query is what gets scanned and compared with _lastSearchText, so surrounding
        // spaces do not restart the scan.
        var query = ViewModel.QueryText.Trim();
        var text = RawMessageBox.Text;
        // If the text box is empty but rows exist, the first row is selected and the search is
        // retried at Background priority, after the selection has had time to load the message
        // text.
        if (string.IsNullOrEmpty(text) && ViewModel.Rows.Count > 0)
        {
            ViewModel.SelectedRow = ViewModel.Rows[0];

            // Retry once the selection change finishes layout
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => SearchInCurrentMessage());
            return;
        }
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // A new query triggers a rescan; the same query just advances to the next match, so
        // repeated searches cycle through the hits.
        if (_lastSearchText != query)
        {
            _matchPositions.Clear();
            _currentMatchIdx = -1;
            _lastSearchText = query;

            var pos = 0;
            while ((pos = text.IndexOf(query, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                _matchPositions.Add(pos);
                // Advancing by one instead of by the query length finds overlapping matches: "aa"
                // in "aaa" yields positions 0 and 1.
                pos += 1;
            }

            ViewModel.TotalMatchCount = _matchPositions.Count;

            var adorner = EnsureHighlightAdorner();
            adorner?.SetHighlights(query, text);
        }

        // With no matches the counters reset and a message box reports it. _lastSearchText stays
        // set, so repeating the same query shows the box again without rescanning.
        if (_matchPositions.Count == 0)
        {
            ViewModel.CurrentMatchIndex = 0;
            ViewModel.TotalMatchCount = 0;
            EnsureHighlightAdorner()?.ClearHighlights();
            MessageBox.Show($"No matches found for '{query}' in any of the message segments.", "Search Results", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Wraps around: with three matches and the index at 2, the next step gives 0, shown as
        // match 1 of 3.
        _currentMatchIdx = (_currentMatchIdx + 1) % _matchPositions.Count;
        ViewModel.CurrentMatchIndex = _currentMatchIdx + 1;
        EnsureHighlightAdorner()?.SetCurrentMatchIndex(_currentMatchIdx);
        // Scroll and select so the match is visible and "currently focused"
        var matchStart = _matchPositions[_currentMatchIdx];
        // Focus moves before Select so the selection is shown, and scrolling to the match's line
        // brings it into view.
        RawMessageBox.Focus();
        RawMessageBox.Select(matchStart, query.Length);
        RawMessageBox.ScrollToLine(RawMessageBox.GetLineIndexFromCharacterIndex(matchStart));
    }
}
