/*
 * Code-behind for a WPF view that shows a message grid, the selected HL7 message as raw text, and
 * a parsed tree or table of that message, and keeps the raw text and the parsed views pointing at
 * the same spot. Raw text is mapped to a location by splitting it on Environment.NewLine and
 * counting '|', '~' and '^' characters. The reverse path, from a tree node or table row, walks the
 * same separators to a character range, which SelectAndScrollRawMessage then selects. In-message
 * search keeps its own match list, index and query text, which the search, next and previous
 * handlers and the highlight adorner share. Changes to the displayed message or the highlight
 * query reset that state and trigger a highlight refresh. Filtering, paging, import, deletion and
 * PDF display are passed on to the view model or the main window.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MessageBoxWpf = System.Windows.MessageBox;

namespace WelviRo;

public partial class DocumentView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set when a row of the message grid is right-clicked, or taken from the grid's SelectedItem
    /// when the menu opens. The copy, compare and delete menu handlers act on it and do nothing
    /// while it is null.
    /// </summary>
    private MessageRow? _rightClickedRow;
    /// <summary>
    /// Set on the first Loaded event, so the pre-warm work runs once even if Loaded is raised again
    /// when the control is re-added to the visual tree.
    /// </summary>
    private bool _preWarmed;
    /// <summary>
    /// Created lazily by EnsureHighlightAdorner and reused afterwards, so the scroll handler that
    /// refreshes it is attached only once.
    /// </summary>
    private TextBoxHighlightAdorner? _highlightAdorner;
    /// <summary>
    /// The view model whose PropertyChanged event this view listens to. It is kept so the handler
    /// can be detached from exactly that instance when DataContext changes.
    /// </summary>
    private DocumentViewModel? _subscribedViewModel;

    // Match state for in-message search
    private List<int> _matchPositions = [];
    /// <summary>
    /// -1 means no match has been visited yet. The first step, (idx + 1) % count, then lands on
    /// match 0.
    /// </summary>
    private int _currentMatchIdx = -1;
    /// <summary>
    /// The trimmed query that _matchPositions was built from. Searching again with the same text
    /// steps to the next match. Different text rescans the message.
    /// </summary>
    private string? _lastSearchText;

    // Selecting extremely large ranges freezes the UI because
    // TextPointer operations are O(n) from document start.
    private const int MaxSelectionLength = 50000;

    // Field location tooltip
    private string? _lastFieldLocationTooltip;
    
    /// <summary>
    /// Wires event handlers. Pre-warm, popup closing, view model subscription and tree click
    /// handling all hang off these registrations.
    /// </summary>
    public DocumentView()
    {
        // Must run before the handler registrations below, because ParsedTree and the other named
        // elements only exist after the XAML has loaded.
        InitializeComponent();
        
        // Handle tree view clicks even when child elements already handled them
        ParsedTree.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ParsedTree_PreviewMouseLeftButtonDown), true);
        // The final true argument (handledEventsToo) makes these handlers run even after a child
        // element inside a TreeViewItem has marked the preview event handled.
        ParsedTree.AddHandler(UIElement.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(ParsedTree_PreviewMouseRightButtonDown), true);
        
        // Pre-warm the parser and UI components to eliminate first-preview lag
        Loaded += DocumentView_Loaded;
        
        // Close recent searches popup when clicking outside
        PreviewMouseDown += DocumentView_PreviewMouseDown;

        // Keeps the PropertyChanged subscription pointed at whichever DocumentViewModel is
        // current, including when DataContext is replaced or cleared.
        DataContextChanged += DocumentView_DataContextChanged;
    }
    
    /// <summary>
    /// Tunnelling mouse-down over the whole control. It is the only place outside the search box
    /// handlers that closes the recent-searches popup on a click.
    /// </summary>
    private void DocumentView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Close recent searches popup if clicking outside of it
        if (RecentSearchesPopup.IsOpen)
        {
            // OriginalSource is the innermost element that was hit. If it is not a
            // DependencyObject, the cast yields null, IsDescendantOf returns false for both
            // checks, and the popup closes.
            var clickedElement = e.OriginalSource as DependencyObject;
            
            // Check if click is on the search textbox (don't close in this case)
            var isSearchBox = IsDescendantOf(clickedElement, SearchTextBox);
            // The popup's Child is tested separately because popup content is hosted outside the
            // control's own visual tree, so walking up from a list item never reaches
            // SearchTextBox.
            var isPopup = IsDescendantOf(clickedElement, RecentSearchesPopup.Child);
            
            // Only a click that is in neither area closes the popup. Clicking the box again or
            // picking an entry leaves it to the other handlers.
            if (!isSearchBox && !isPopup)
            {
                RecentSearchesPopup.IsOpen = false;
            }
        }
    }

    /// <summary>
    /// Walks up the visual parents from element. The element itself counts as a match, so a click
    /// directly on the parent returns true. A null element or parent returns false at once.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? element, DependencyObject? parent)
    {
        if (element == null || parent == null) return false;
        
        while (element != null)
        {
            if (element == parent) return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    /// <summary>
    /// Pre-warms the tree and the parser after the view first loads, so that the first real message
    /// does not pay the one-time start-up cost.
    /// </summary>
    private void DocumentView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_preWarmed) return;
        _preWarmed = true;
        
        // Pre-warm the parser in the background to avoid first-run JIT lag
        // Then pre-warm the tree/table views with dummy data
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Queued at Background priority, so it runs after loading and first rendering. With
            // more than one root child it does nothing. With exactly one child it skips the dummy
            // tree but still warms the parser. With none it does both.
            if (ViewModel == null) return;

            // Skip when the tree is already populated
            if (ViewModel.ParsedRoot.Children.Count > 1) return;
            
            // If tree still empty, pre-warm with minimal dummy tree
            if (ViewModel.ParsedRoot.Children.Count == 0)
            {
                // Create a minimal dummy tree structure to warm up the TreeView
                var dummySegment = new ParsedNode 
                { 
                    Display = "MSH - Message Header",
                    Segment = "MSH",
                    FieldIndex = 0,
                    DataType = null
                };
                
                // Add a dummy child field
                var dummyField = new ParsedNode
                {
                    Display = "MSH-1 Field Separator (ST)",
                    Segment = "MSH",
                    FieldIndex = 1,
                    Value = "|",
                    DataType = "ST"
                };
                // A segment with one child field makes the TreeView build a nested container, not
                // only a top-level one, during the forced layout below.
                dummySegment.Children.Add(dummyField);
                
                // Add to tree temporarily to warm up rendering
                ViewModel.ParsedRoot.Children.Add(dummySegment);
                
                // Force layout and render
                ParsedTree.UpdateLayout();
                
                // Remove dummy data immediately (prevents user confusion)
                ViewModel.ParsedRoot.Children.Clear();
            }
            
            // Pre-warm parser in background to avoid first-run JIT on actual messages
            Task.Run(() =>
            {
                // Runs on a thread-pool thread and the result is thrown away. The call exists only
                // so the parser code has run once before a real message arrives.
                Hl7Parser.ParseToTree("MSH|^~\\&|App|Fac|App|Fac|20240101||ADT^A01|123|P|2.5\rPID|||123||Doe^John", false);
            });
            
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
    
    /// <summary>
    /// Re-read from DataContext on every access. It is null whenever DataContext is missing or is
    /// another type, which is why almost every handler checks it first.
    /// </summary>
    private DocumentViewModel? ViewModel => DataContext as DocumentViewModel;

    /// <summary>
    /// Detaches from the old view model before attaching to the new one, so a replaced view model
    /// no longer drives this view and the handler is never attached twice.
    /// </summary>
    private void DocumentView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _subscribedViewModel = null;
        }
        if (e.NewValue is DocumentViewModel vm)
        {
            _subscribedViewModel = vm;
            vm.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    /// <summary>
    /// Only the displayed raw message and the active highlight query matter here. Both refresh
    /// highlights at Loaded priority, after the TextBox has taken its new text.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentViewModel.SelectedRawMessageDisplay))
        {
            // Positions found in the previous text do not apply to the new one
            _matchPositions.Clear();
            // Clearing the positions also matters for UpdateSearchHighlights: its "this message
            // only" early return needs a non-empty match list, so the new message gets the normal
            // query highlights.
            _currentMatchIdx = -1;
            _lastSearchText = null;
            // Delay slightly to ensure TextBox has content rendered
            Dispatcher.BeginInvoke(new Action(UpdateSearchHighlights), 
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (e.PropertyName == nameof(DocumentViewModel.ActiveHighlightQuery))
        {
            // Query changed (new search or field filter), update highlights
            Dispatcher.BeginInvoke(new Action(UpdateSearchHighlights), 
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Returns the shared adorner, creating it on first use. While RawMessageBox has no adorner
    /// layer (for example before it is in the visual tree), it returns null and callers skip
    /// highlighting. The next call tries again.
    /// </summary>
    private TextBoxHighlightAdorner? EnsureHighlightAdorner()
    {
        if (_highlightAdorner != null) return _highlightAdorner;

        var adornerLayer = AdornerLayer.GetAdornerLayer(RawMessageBox);
        if (adornerLayer == null) return null;

        _highlightAdorner = new TextBoxHighlightAdorner(RawMessageBox);
        adornerLayer.Add(_highlightAdorner);
        // Highlight rectangles are drawn in adorner coordinates, so they must be recomputed
        // whenever the text box scrolls. Otherwise they would stay put while the text moves.
        RawMessageBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => _highlightAdorner?.Refresh()));
        return _highlightAdorner;
    }

    /// <summary>
    /// Picks one highlight source, in order: every query in SearchQueries, each with its own
    /// colour. Then only the first word of ActiveHighlightQuery. Otherwise highlights are cleared.
    /// </summary>
    private void UpdateSearchHighlights()
    {
        var adorner = EnsureHighlightAdorner();
        // With no adorner layer there is nothing to draw on, so no highlight state changes.
        if (adorner == null) return;

        var vm = ViewModel;
        if (vm == null)
        {
            adorner.ClearHighlights();
            return;
        }

        // Don't apply highlights when "search this message only" mode is active
        // Custom highlighting is handled separately in SearchInCurrentMessage()
        if (vm.SearchThisMessageOnly && _matchPositions.Count > 0)
        {
            // Custom highlighting already applied, don't overwrite it
            return;
        }

        // Get the message text
        var messageText = RawMessageBox.Text;

        // Check if there are search queries to highlight
        if (vm.SearchQueries.Count > 0 && !string.IsNullOrEmpty(messageText))
        {
            // Build multi-highlight ranges for all search queries
            var ranges = new List<(string searchTerm, Brush brush)>();
            // The brush index follows the query's position in SearchQueries, and every word of one
            // query shares that brush. Example: queries "smith john" and "ADT" give (smith, brush
            // 1), (john, brush 1), (ADT, brush 2).
            for (int i = 0; i < vm.SearchQueries.Count; i++)
            {
                var query = vm.SearchQueries[i];
                // A query that yields no highlight term is skipped, but i still advances, so the
                // queries after it keep the colours matching their positions.
                var highlightTerm = DocumentViewModel.ExtractHighlightTerms(query);
                if (!string.IsNullOrEmpty(highlightTerm))
                {
                    var brush = GetSearchHighlightBrush(i);
                    // Split multi-word queries into individual terms
                    var queryTerms = highlightTerm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var term in queryTerms)
                    {
                        ranges.Add((term, brush));
                    }
                }
            }

            // If no query produced a term, this falls through to the single ActiveHighlightQuery
            // path below.
            if (ranges.Count > 0)
            {
                adorner.SetMultiHighlights(ranges, messageText);
                return;
            }
        }

        // Fallback: Check for field filter highlighting (single query mode from tree selection)
        var highlightQuery = vm.ActiveHighlightQuery;

        // Any empty input clears old highlights instead of leaving the previous message's marks in
        // place.
        if (string.IsNullOrEmpty(highlightQuery) || string.IsNullOrEmpty(messageText))
        {
            adorner.ClearHighlights();
            return;
        }
        
        // Highlight just the extracted value itself (no segment prefix needed)
        var terms = highlightQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Splitting a whitespace-only query with RemoveEmptyEntries gives no entries, hence the
        // guard. Only the first word is highlighted in this mode.
        if (terms.Length >= 1)
        {
            adorner.SetHighlights(terms[0], messageText);
        }
    }

    /// <summary>
    /// Cycles through six theme brushes: index 0 uses SearchHighlight1Brush, 5 uses
    /// SearchHighlight6Brush, 6 wraps back to SearchHighlight1Brush. A missing resource gives a new
    /// half-transparent yellow brush (alpha 128).
    /// </summary>
    private Brush GetSearchHighlightBrush(int queryIndex)
    {
        var resourceKey = $"SearchHighlight{(queryIndex % 6) + 1}Brush";
        if (TryFindResource(resourceKey) is Brush brush)
        {
            return brush;
        }
        // Fallback to default yellow
        return new SolidColorBrush(Color.FromArgb(128, 255, 255, 0));
    }

    /// <summary>
    /// Search button. In "this message only" mode it steps through matches in the raw text.
    /// Otherwise it adds the text as a filter query, empties the box and runs the search again.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // Only non-blank text goes into the recent-searches list.
        if (!string.IsNullOrWhiteSpace(ViewModel.QueryText))
            ViewModel.AddRecentSearch(ViewModel.QueryText);
        if (ViewModel.SearchThisMessageOnly)
        {
            SearchInCurrentMessage();
        }
        else
        {
            // The query now lives in SearchQueries, so QueryText is cleared before the async
            // search, leaving the box free for the next term.
            ViewModel.AddSearchQuery(ViewModel.QueryText ?? "");
            ViewModel.QueryText = "";
            await ViewModel.NewSearchAsync();
        }
    }

    /// <summary>
    /// Enter only acts when there is non-blank text and a view model. Escape always closes the
    /// recent-searches popup. Both set Handled so the key goes no further.
    /// </summary>
    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && ViewModel is not null && !string.IsNullOrWhiteSpace(ViewModel.QueryText))
        {
            ViewModel.AddRecentSearch(ViewModel.QueryText);
            RecentSearchesPopup.IsOpen = false;
            if (ViewModel.SearchThisMessageOnly)
            {
                SearchInCurrentMessage();
            }
            else
            {
                ViewModel.AddSearchQuery(ViewModel.QueryText ?? "");
                ViewModel.QueryText = "";
                await ViewModel.NewSearchAsync();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RecentSearchesPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Opening on mouse-up, not on focus, lets a click on a box that already has focus bring the
    /// list back.
    /// </summary>
    private void SearchTextBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ShowRecentSearchesPopup();
    }

    /// <summary>
    /// Reads the settings on every call, so a change to ShowRecentSearches applies at once. The
    /// popup opens only when there are entries and it is not already open.
    /// </summary>
    private void ShowRecentSearchesPopup()
    {
        var settings = App.SettingsService.Load();
        if (!settings.ShowRecentSearches) return;
        if (ViewModel?.RecentSearches.Count > 0 && !RecentSearchesPopup.IsOpen)
        {
            // Without this, choosing the same entry as last time would not change the selection,
            // and SelectionChanged would not fire.
            RecentSearchesList.SelectedItem = null; // allow re-selecting last item
            RecentSearchesPopup.IsOpen = true;
        }
    }

    /// <summary>Close the recent searches popup.</summary>
    public void CloseRecentSearchesPopup()
    {
        // Public so that code outside this view can close the popup.
        RecentSearchesPopup.IsOpen = false;
    }

    /// <summary>
    /// Deferred to Background priority so keyboard focus has finished moving. If focus went into
    /// the list, the popup stays open long enough for the click to select an entry.
    /// </summary>
    private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!RecentSearchesList.IsKeyboardFocusWithin)
                RecentSearchesPopup.IsOpen = false;
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Choosing a recent search puts it in the box with the caret at the end and runs it. In filter
    /// mode it calls NewSearchAsync with QueryText filled in and does not call AddSearchQuery.
    /// </summary>
    private async void RecentSearchesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RecentSearchesList.SelectedItem is string query && ViewModel is not null)
        {
            ViewModel.QueryText = query;
            RecentSearchesPopup.IsOpen = false;
            SearchTextBox.Focus();
            // Text can be null for a TextBox, so the length falls back to 0 and the caret goes to
            // the start.
            SearchTextBox.CaretIndex = SearchTextBox.Text?.Length ?? 0;
            ViewModel.AddRecentSearch(query);
            if (ViewModel.SearchThisMessageOnly)
            {
                SearchInCurrentMessage();
            }
            else
            {
                await ViewModel.NewSearchAsync();
            }
        }
    }

    /// <summary>
    /// Each call with the same query moves to the next match and wraps around. A new query rescans
    /// first. Matching ignores case, and overlapping hits count because the scan moves on by one
    /// character: "aa" in "aaa" is found at 0 and 1.
    /// </summary>
    private void SearchInCurrentMessage()
    {
        if (ViewModel is null || string.IsNullOrWhiteSpace(ViewModel.QueryText)) return;

        var searchText = ViewModel.QueryText.Trim();
        var rawMessage = RawMessageBox.Text;
        // If the text box is empty but rows exist, the first row is selected and the search is
        // queued again at Background priority, after the binding has filled RawMessageBox.
        if (string.IsNullOrEmpty(rawMessage) && ViewModel.Rows.Count > 0)
        {
            ViewModel.SelectedRow = ViewModel.Rows[0];
            Dispatcher.BeginInvoke(new Action(() => SearchInCurrentMessage()), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }
        if (string.IsNullOrEmpty(rawMessage)) return;

        // A rescan happens only when the query differs from the one the positions came from.
        // Otherwise the stored positions are reused and the index just advances.
        if (_lastSearchText != searchText)
        {
            _matchPositions.Clear();
            _currentMatchIdx = -1;
            _lastSearchText = searchText;
            int pos = 0;
            while ((pos = rawMessage.IndexOf(searchText, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                _matchPositions.Add(pos);
                pos++;
            }
            // The total is published right away, so the counter shows it even before the first
            // match is selected below.
            ViewModel.TotalMatchCount = _matchPositions.Count;
            
            // Apply highlights to ALL occurrences immediately when search is performed
            var adorner = EnsureHighlightAdorner();
            if (adorner != null)
            {
                // Marks every occurrence. SetCurrentMatchIndex below then makes the active one
                // stand out.
                adorner.SetHighlights(searchText, rawMessage);
            }
        }

        // With no matches the counters and highlights are reset and the user is told.
        // _lastSearchText stays set, so repeating the same query shows the message again without
        // rescanning.
        if (_matchPositions.Count == 0)
        {
            ViewModel.CurrentMatchIndex = 0;
            ViewModel.TotalMatchCount = 0;
            var adorner = EnsureHighlightAdorner();
            adorner?.ClearHighlights();
            MessageBoxWpf.Show($"'{searchText}' not found in this message.", "Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Wraps with modulo: with 3 matches the index runs 0, 1, 2, 0. CurrentMatchIndex is
        // 1-based for display, so match 0 shows as 1.
        _currentMatchIdx = (_currentMatchIdx + 1) % _matchPositions.Count;
        ViewModel.CurrentMatchIndex = _currentMatchIdx + 1;
        
        // Update adorner to highlight current match differently
        var currentAdorner = EnsureHighlightAdorner();
        currentAdorner?.SetCurrentMatchIndex(_currentMatchIdx);
        
        var charIdx = _matchPositions[_currentMatchIdx];

        // Focus comes before Select because a WPF TextBox normally does not show its selection
        // while it is unfocused.
        RawMessageBox.Focus();
        RawMessageBox.Select(charIdx, searchText.Length);
        RawMessageBox.ScrollToLine(
            RawMessageBox.GetLineIndexFromCharacterIndex(charIdx));
    }

    /// <summary>
    /// Steps forward through the positions that SearchInCurrentMessage found. It never rescans, and
    /// it uses the current query text only for the selection length.
    /// </summary>
    private void NextMatch_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || _matchPositions.Count == 0) return;
        var searchText = ViewModel.QueryText?.Trim() ?? "";
        if (string.IsNullOrEmpty(searchText)) return;

        // With 4 matches and the index at 3, (3 + 1) % 4 wraps to 0.
        _currentMatchIdx = (_currentMatchIdx + 1) % _matchPositions.Count;
        ViewModel.CurrentMatchIndex = _currentMatchIdx + 1;
        NavigateToCurrentMatch(searchText);
    }

    private void PrevMatch_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || _matchPositions.Count == 0) return;
        var searchText = ViewModel.QueryText?.Trim() ?? "";
        if (string.IsNullOrEmpty(searchText)) return;

        // Adding Count before the modulo keeps the result non-negative: from 0 with 4 matches, (0
        // - 1 + 4) % 4 = 3, the last match.
        _currentMatchIdx = (_currentMatchIdx - 1 + _matchPositions.Count) % _matchPositions.Count;
        ViewModel.CurrentMatchIndex = _currentMatchIdx + 1;
        NavigateToCurrentMatch(searchText);
    }

    /// <summary>
    /// Selects the current match in the raw text, then works out its segment, field and component
    /// so the tree or table can follow. focusTreeView is false there, so keyboard focus stays in
    /// the text box.
    /// </summary>
    private void NavigateToCurrentMatch(string searchText)
    {
        // Guards against an index from an older match list, such as -1 right after a reset.
        if (_currentMatchIdx < 0 || _currentMatchIdx >= _matchPositions.Count) return;
        
        // Update adorner to highlight current match differently
        var adorner = EnsureHighlightAdorner();
        adorner?.SetCurrentMatchIndex(_currentMatchIdx);
        
        var charIdx = _matchPositions[_currentMatchIdx];
        var matchLength = searchText.Length;

        // Get raw message text to parse the segment/field/component position
        var rawMessage = RawMessageBox.Text;

        RawMessageBox.Focus();
        RawMessageBox.Select(charIdx, matchLength);
        var lineIndex = RawMessageBox.GetLineIndexFromCharacterIndex(charIdx);
        // A negative line index is never passed to ScrollToLine.
        if (lineIndex >= 0)
            RawMessageBox.ScrollToLine(lineIndex);

        // Highlight corresponding position in tree view or table view
        if (ViewModel == null || string.IsNullOrEmpty(rawMessage)) return;
        
        // Parse the segment/field/component from the raw message at the match position
        var (segment, segmentRepetition, fieldIndex, componentIndex) = 
            ParsePositionInRawMessage(rawMessage, charIdx);
        
        // A match inside a segment name (field 0) or on a line that could not be parsed has no
        // field to show, so the parsed views are left alone.
        if (string.IsNullOrEmpty(segment) || fieldIndex <= 0) return;
        
        // Only highlight in tree or table view
        if (ViewModel.IsTreeViewMode)
        {
            ExpandAndSelectTreeViewItem(segment, segmentRepetition, fieldIndex, componentIndex, false);
        }
        else if (ViewModel.IsTableViewMode)
        {
            SelectTableViewRow(segment, segmentRepetition, fieldIndex, componentIndex);
        }
    }

    /// <summary>
    /// Parses a character index in the raw message text to find the segment location
    /// (segment, repetition, field, component).
    /// </summary>
    private (string segment, int segmentRepetition, int fieldIndex, int componentIndex) 
        ParsePositionInRawMessage(string rawText, int charIndex)
    {
        // Split the raw text into lines (each segment is on its own line)
        var lines = rawText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        
        // currentPos tracks each line's start offset in the full text. Each line takes Length plus
        // the newline's length. With "\r\n" and a first line "MSH|a", the second line starts at 7.
        int currentPos = 0;
        string? currentLine = null;
        int posInLine = 0;
        int lineIndex = 0;
        
        // An index equal to lineEnd, the first character of the line break, belongs to this line.
        // The last line takes any index past the end.
        for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
        {
            var line = lines[lineIdx];
            var lineEnd = currentPos + line.Length;
            
            // Check if charIndex is within this line (or at the start of the next one)
            if (charIndex <= lineEnd || lineIdx == lines.Length - 1)
            {
                lineIndex = lineIdx;
                currentLine = line;
                posInLine = charIndex - currentPos;
                break;
            }
            
            currentPos = lineEnd + Environment.NewLine.Length;
        }
        
        // Lines shorter than three characters, or with no pipe after at least one character, give
        // ("", 1, 0, 0). The caller reads that as "no location".
        if (currentLine == null || currentLine.Length < 3)
            return ("", 1, 0, 0);
        
        // Segment name is everything before the first pipe
        var pipePos = currentLine.IndexOf('|');
        if (pipePos < 1)
            return ("", 1, 0, 0);
        
        var segmentName = currentLine.Substring(0, pipePos);
        var isMshSegment = segmentName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
        
        // Count which repetition of this segment type this is
        int segmentRepetition = 0;
        // Counts the lines up to and including this one whose text before the first pipe matches
        // the name, so the second PID line gives 2.
        for (int i = 0; i <= lineIndex; i++)
        {
            var otherLine = lines[i];
            var otherPipePos = otherLine.IndexOf('|');
            if (otherPipePos > 0 && otherLine.Substring(0, otherPipePos).Equals(segmentName, StringComparison.OrdinalIgnoreCase))
                segmentRepetition++;
        }
        
        // Find which field and component this position is in
        int fieldIndex = 0;
        int fieldStart = 0;
        int fieldEnd = currentLine.Length;
        
        // The field number is the count of pipes before the position. fieldStart is just past the
        // last of them and fieldEnd is the next pipe or the line end. Example "PID|1|X^Y",
        // position 8 (Y): pipes at 3 and 5 give field 2, start 6, end 9.
        for (int i = 0; i < currentLine.Length; i++)
        {
            if (currentLine[i] == '|')
            {
                if (i < posInLine)
                {
                    fieldIndex++;
                    fieldStart = i + 1;
                }
                else
                {
                    fieldEnd = i;
                    break;
                }
            }
        }
        
        // For MSH segment, actual field index is field_idx + 1 because pipe is field 1
        if (isMshSegment && fieldIndex > 0)
        {
            // In MSH the pipe after the name is itself MSH-1, so text after the first pipe is
            // MSH-2. Example: in "MSH|^~\&|App" the text "App" has two pipes before it and becomes
            // MSH-3.
            fieldIndex++;
        }
        
        // Now find component within the field
        int componentIndex = 0;
        // MSH-2 holds the encoding characters, so its '^' does not split components. For other
        // fields the component number is carets before the position plus one: in "X^Y", Y is
        // component 2. Text before the first caret stays 0, meaning the whole field.
        if (fieldIndex > 0)
        {
            if (isMshSegment && fieldIndex == 2)
                componentIndex = 0;
            else
            {
                int compIdx = 0;
                for (int i = fieldStart; i < fieldEnd && i < posInLine; i++)
                {
                    if (currentLine[i] == '^')
                        compIdx++;
                }
                if (compIdx > 0)
                    componentIndex = compIdx + 1;
            }
        }
        
        return (segmentName, segmentRepetition, fieldIndex, componentIndex);
    }

    /// <summary>
    /// Resets in-message search: positions, index, remembered query, drawn highlights and the view
    /// model counters. The filter handlers call it before changing the result set.
    /// </summary>
    private void ClearMatchState()
    {
        _matchPositions.Clear();
        _currentMatchIdx = -1;
        _lastSearchText = null;
        _highlightAdorner?.ClearHighlights();
        if (ViewModel != null)
        {
            ViewModel.TotalMatchCount = 0;
            ViewModel.CurrentMatchIndex = 0;
        }
    }

    /// <summary>
    /// Clears every search filter and reruns the search. Match state is cleared first so stale
    /// highlights and counters do not survive.
    /// </summary>
    private async void ClearAllFilters_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        ClearMatchState();
        ViewModel.ClearSearch();
        await ViewModel.NewSearchAsync();
    }

    /// <summary>
    /// The clicked chip's Tag holds the ActiveFilter that says which filter to drop. An unknown
    /// FilterType only clears match state. The excludeField and advanced cases await their own view
    /// model methods instead of calling NewSearchAsync here.
    /// </summary>
    private async void RemoveFilter_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        if ((sender as FrameworkElement)?.Tag is not ActiveFilter filter) return;
        ClearMatchState();

        switch (filter.FilterType)
        {
            case "query":
                ViewModel.RemoveSearchQuery(filter.Index);
                await ViewModel.NewSearchAsync();
                break;
            case "messageType":
                ViewModel.ClearMessageTypeFilter();
                await ViewModel.NewSearchAsync();
                break;
            case "field":
                ViewModel.RemoveSingleFieldFilter(filter.Index);
                await ViewModel.NewSearchAsync();
                break;
            case "excludeField":
                await ViewModel.RemoveExcludeFieldFiltersAsync(filter.Index);
                break;
            case "advanced":
                // A non-negative Index removes one advanced group. A negative Index clears the
                // whole advanced search.
                if (filter.Index >= 0)
                    await ViewModel.RemoveAdvancedSearchGroupAsync(filter.Index);
                else
                    await ViewModel.ClearAdvancedSearchAsync();
                break;
        }
    }

    /// <summary>
    /// Dismissing the no-results notice clears all search criteria and runs the search again.
    /// </summary>
    private async void DismissNoResults_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ClearMatchState();
            ViewModel.ClearSearch();
            await ViewModel.NewSearchAsync();
        }
    }

    /// <summary>
    /// The four paging buttons only pass the request to the matching view model method once a view
    /// model is present.
    /// </summary>
    private async void FirstPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        await ViewModel.GoToFirstPageAsync();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        await ViewModel.GoToPreviousPageAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        await ViewModel.GoToNextPageAsync();
    }

    private async void LastPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        await ViewModel.GoToLastPageAsync();
    }

    /// <summary>
    /// Asks the view model to stop an import in progress. With no view model it does nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.CancelImport();
    }

    // --- Keep tree selection on left-click (prevents auto-deselect) ---

    private void ParsedTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selecting and focusing in the preview phase makes the item under the pointer selected
        // even if a template element inside it handles the click. A click with no enclosing
        // TreeViewItem changes nothing.
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (item is null) return;
        item.IsSelected = true;
        item.Focus();
    }

    /// <summary>
    /// Builds a new context menu on every right-click, each item tagged with the clicked node so
    /// its click handler knows the target. "Filter on this value" only appears when the node has a
    /// value.
    /// </summary>
    private void ParsedTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is not ParsedNode node) return;
        item.IsSelected = true;

        var contextMenu = new ContextMenu();
        
        var editItem = new MenuItem { Header = "Edit...", Tag = node };
        editItem.Click += EditField_Click;
        contextMenu.Items.Add(editItem);
        
        // Add separator
        contextMenu.Items.Add(new Separator());
        
        // Add "Show unique values" menu item
        var uniqueValuesItem = new MenuItem { Header = "Show unique values", Tag = node };
        uniqueValuesItem.Click += ShowUniqueValues_Click;
        contextMenu.Items.Add(uniqueValuesItem);
        
        // Add "Search..." menu item for generic field search
        var searchItem = new MenuItem { Header = "Search...", Tag = node };
        searchItem.Click += SearchField_Click;
        contextMenu.Items.Add(searchItem);
        
        // Add "Filter on this value" menu item
        if (!string.IsNullOrEmpty(node.Value))
        {
            var filterItem = new MenuItem { Header = "Filter on this value", Tag = node };
            filterItem.Click += FilterOnValue_Click;
            contextMenu.Items.Add(filterItem);
        }
        
        // Add separator
        contextMenu.Items.Add(new Separator());
        
        // Add "Copy Value" menu item
        var copyItem = new MenuItem { Header = "Copy Value", Tag = node };
        copyItem.Click += CopyValue_Click;
        contextMenu.Items.Add(copyItem);
        
        // The menu is only attached here. The event is not marked handled, so the normal
        // right-click handling still opens it.
        item.ContextMenu = contextMenu;
    }

    /// <summary>
    /// Right-click menu for table rows. Segment header rows and rows whose path has no field number
    /// get no menu. Unlike the tree, it opens the menu itself and marks the event handled.
    /// </summary>
    private void ParsedTable_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row?.DataContext is not Hl7TableRow tableRow) return;
        
        // Prevent showing context menu for segment headers
        if (tableRow.IsSegmentHeader) return;
        
        // Select the row
        ParsedTable.SelectedItem = tableRow;
        
        // Parse the field path
        var (segment, fieldIndex, componentIndex, _) = ParseFieldPath(tableRow.Field);
        if (fieldIndex <= 0) return;
        
        var contextMenu = new ContextMenu();
        
        var editItem = new MenuItem { Header = "Edit...", Tag = tableRow };
        editItem.Click += EditFieldFromTable_Click;
        contextMenu.Items.Add(editItem);
        
        contextMenu.Items.Add(new Separator());
        
        var uniqueValuesItem = new MenuItem { Header = "Show unique values", Tag = tableRow };
        uniqueValuesItem.Click += ShowUniqueValuesFromTable_Click;
        contextMenu.Items.Add(uniqueValuesItem);
        
        var searchItem = new MenuItem { Header = "Search...", Tag = tableRow };
        searchItem.Click += SearchFieldFromTable_Click;
        contextMenu.Items.Add(searchItem);
        
        if (!string.IsNullOrEmpty(tableRow.Value))
        {
            // The header repeats the value, cut to at most 30 characters by TruncateForMenu so
            // long values do not widen the menu.
            var filterItem = new MenuItem { Header = $"Filter on \"{TruncateForMenu(tableRow.Value)}\"", Tag = tableRow };
            filterItem.Click += FilterOnValueFromTable_Click;
            contextMenu.Items.Add(filterItem);
        }
        
        contextMenu.Items.Add(new Separator());
        
        // The copy item is always present but disabled when the row has no value.
        var copyItem = new MenuItem { Header = "Copy value", Tag = tableRow, IsEnabled = !string.IsNullOrEmpty(tableRow.Value) };
        copyItem.Click += CopyValueFromTable_Click;
        contextMenu.Items.Add(copyItem);
        
        row.ContextMenu = contextMenu;
        contextMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Parses a field path like "PID-5.1" or "PV1-3" into its components.
    /// Returns (segment, fieldIndex, componentIndex, subComponentIndex); missing parts are 0.
    /// </summary>
    private static (string segment, int field, int component, int subcomponent) ParseFieldPath(string? fieldPath)
    {
        // Example: "OBX-5.1 (2)" becomes "OBX-5.1" and then ("OBX", 5, 1, 0). "PID" alone gives
        // ("PID", 0, 0, 0). A part that is not a number leaves 0, because a failed int.TryParse
        // sets its output to 0.
        if (string.IsNullOrEmpty(fieldPath)) return ("", 0, 0, 0);
        
        // Strip repetition marker like " (1)" or " (2)" before parsing
        var cleaned = System.Text.RegularExpressions.Regex.Replace(fieldPath, @"\s*\(\d+\)", "");
        
        var dashIdx = cleaned.IndexOf('-');
        if (dashIdx < 0) return (cleaned, 0, 0, 0);
        
        var segment = cleaned.Substring(0, dashIdx);
        var fieldPart = cleaned.Substring(dashIdx + 1);
        
        var parts = fieldPart.Split('.');
        int.TryParse(parts[0], out var fieldIndex);
        int componentIndex = 0;
        int subComponentIndex = 0;
        
        // Parse component and sub-component separately
        if (parts.Length > 1)
            int.TryParse(parts[1], out componentIndex);
        
        if (parts.Length > 2)
            int.TryParse(parts[2], out subComponentIndex);
        
        return (segment, fieldIndex, componentIndex, subComponentIndex);
    }

    private void CopyValueFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow tableRow) return;
        
        // Rows without a value are ignored, matching the disabled menu item.
        if (string.IsNullOrEmpty(tableRow.Value)) return;
        
        try
        {
            System.Windows.Clipboard.SetText(tableRow.Value);
            if (ViewModel != null)
                ViewModel.StatusText = $"Value copied to clipboard.";
        }
        catch (Exception ex)
        {
            // Clipboard calls can throw when another process holds the clipboard, so failures are
            // reported instead of escaping the click handler.
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"Failed to copy: {ex.Message}", "Copy", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Find the 1-based repetition number (e.g. OBX repetition 2) for a node in the tree.</summary>
    private int FindSegmentRepetition(ParsedNode fieldOrComponentNode)
    {
        // Counts root segments with the node's name in tree order and returns the count at the
        // segment that holds the node, as a field or one level deeper as a component. With no view
        // model, or when the node is not found, it returns 1.
        if (ViewModel == null) return 1;
        var segmentName = fieldOrComponentNode.Segment;
        
        int count = 0;
        foreach (var node in ViewModel.ParsedRoot.Children)
        {
            if (node.Segment.Equals(segmentName, StringComparison.OrdinalIgnoreCase))
            {
                count++;
                if (node.Children.Contains(fieldOrComponentNode))
                    return count;
                // Deep search for components
                foreach (var child in node.Children)
                {
                    if (child.Children.Contains(fieldOrComponentNode))
                        return count;
                }
            }
        }
        return 1;
    }

    /// <summary>
    /// Walks up the visual parents. Any ScrollBar ancestor counts, so the thumb, the arrows and the
    /// track all return true.
    /// </summary>
    private static bool IsMouseOverScrollBar(DependencyObject? element)
    {
        while (element != null)
        {
            if (element is ScrollBar)
                return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    /// <summary>Truncates a value for menu display, adding ellipsis if needed.</summary>
    private static string TruncateForMenu(string value, int maxLength = 30)
    {
        // Example with the default 30: a 31-character value keeps its first 27 characters plus
        // "...", which is 30 in total. Values of 30 characters or fewer are returned unchanged.
        if (string.IsNullOrEmpty(value)) return value;
        if (value.Length <= maxLength) return value;
        return value.Substring(0, maxLength - 3) + "...";
    }

    /// <summary>Highlights the corresponding text in the raw message when a tree field is selected.</summary>
    private void ParsedTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Maps a selected tree node back to a character range: find which occurrence of its
        // segment it is, find that line, then narrow to the field, the repetition and the
        // component.
        if (e.NewValue is not ParsedNode node) return;
        if (string.IsNullOrWhiteSpace(node.Segment)) return;
        if (ViewModel == null) return;
        if (node.FieldIndex <= 0) return;

        var rawMessage = RawMessageBox.Text;
        if (string.IsNullOrEmpty(rawMessage)) return;

        // Count which repetition of this segment type this node belongs to
        int segmentRepetition = 1; // default to 1st
        // Only children and grandchildren of each segment are searched, so components are found
        // but deeper nodes are not. A node that is not found keeps the default occurrence 1.
        int repetitionCounter = 0;
        foreach (var segNode in ViewModel.ParsedRoot.Children)
        {
            if (segNode.Segment.Equals(node.Segment, StringComparison.OrdinalIgnoreCase))
            {
                repetitionCounter++;
                // Check if this is the node or its parent is this segment
                bool foundNode = false;
                foreach (var child in segNode.Children)
                {
                    if (child == node) { foundNode = true; break; }
                    foreach (var grandchild in child.Children)
                        if (grandchild == node) { foundNode = true; break; }
                    if (foundNode) break;
                }
                if (foundNode)
                {
                    segmentRepetition = repetitionCounter;
                    break;
                }
            }
        }

        // Find the reps-th occurrence of the segment name in the raw message lines
        var lines = rawMessage.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        // currentPos ends at the start of the target line, because it grows only after the match
        // test. Matching on name plus '|' keeps "PID" from matching a line such as "PIDX|".
        int currentPos = 0;
        int foundCount = 0;
        string? targetLine = null;

        foreach (var line in lines)
        {
            if (line.StartsWith(node.Segment + "|", StringComparison.OrdinalIgnoreCase))
            {
                foundCount++;
                if (foundCount == segmentRepetition)
                {
                    targetLine = line;
                    break;
                }
            }
            currentPos += line.Length + Environment.NewLine.Length;
        }

        // Fewer matching lines than the occurrence number means the text and the tree disagree, so
        // nothing is selected.
        if (targetLine == null) return;

        // For MSH segment, the pipe '|' is field 1. So actual field index = fieldIndex - 1
        bool isMshSegment = node.Segment.Equals("MSH", StringComparison.OrdinalIgnoreCase);
        // Offset 3 is the pipe right after "MSH", which is the whole value of MSH-1.
        if (isMshSegment && node.FieldIndex == 1)
        {
            // MSH-1 is the field separator right after the segment name
            SelectAndScrollRawMessage(currentPos + 3, 1);
            return;
        }
        // For other segments field N starts after the N-th pipe. For MSH it starts after pipe N-1:
        // MSH-3 gives 2 and starts after the second pipe.
        int actualFieldIndex = isMshSegment ? node.FieldIndex - 1 : node.FieldIndex;

        // Parse the target line to find the field and component positions
        int fieldIdx = 0;
        int fieldStart = 0;
        int fieldEnd = targetLine.Length;
        int pipePos = 0;

        // fieldStart is set at the actualFieldIndex-th pipe and fieldEnd at the next one. Without
        // a next pipe the field runs to the line end. Example "PID|1|X^Y", field 2: pipe 3 counts
        // 1, pipe 5 counts 2, so start 6, end 9.
        while (pipePos < targetLine.Length && fieldIdx <= actualFieldIndex + 1)
        {
            int nextPipe = targetLine.IndexOf('|', pipePos);
            if (nextPipe < 0) break;

            fieldIdx++;
            if (fieldIdx == actualFieldIndex)
            {
                fieldStart = nextPipe + 1;
            }
            else if (fieldIdx == actualFieldIndex + 1)
            {
                fieldEnd = nextPipe;
                break;
            }
            pipePos = nextPipe + 1;
        }

        // Too few pipes means the field is not in this line, so nothing is selected.
        if (fieldIdx < actualFieldIndex) return;

        // Handle multiple repetitions (separated by ~)
        int repStart = fieldStart;
        int repEnd = fieldEnd;
        // Narrows to one '~'-separated repetition. In "A~B~C", 1 gives A, 2 gives B (between the
        // tildes), 3 gives C through the after-loop step. A number beyond the last repetition
        // keeps the whole field.
        if (node.RepetitionIndex > 0)
        {
            int repCounter = 0;
            int lastRepStart = fieldStart - 1; // position of previous ~ (or start of field)
            for (int i = fieldStart; i < fieldEnd; i++)
            {
                if (targetLine[i] == '~')
                {
                    repCounter++;
                    if (repCounter == node.RepetitionIndex)
                    {
                        repStart = lastRepStart + 1;
                        repEnd = i;
                        break;
                    }
                    lastRepStart = i;
                }
            }
            if (repCounter < node.RepetitionIndex)
            {
                // This is the last repetition
                repCounter++;
                if (repCounter == node.RepetitionIndex)
                {
                    repStart = lastRepStart + 1;
                    repEnd = fieldEnd;
                }
            }
        }

        // In "X^Y^Z", component 2 starts after the first caret and ends at the second, giving Y.
        // Component 3 starts after the second caret and runs to the end, giving Z. Component 1
        // ends at the first caret, giving X.
        if (node.ComponentIndex > 0)
        {
            // Find the componentIndex-th component within this repetition
            int compIdx = 0;
            int componentStart = repStart;
            int componentEnd = repEnd;
            int cp = repStart;
            while (cp < repEnd)
            {
                int nextCaret = targetLine.IndexOf('^', cp);
                if (nextCaret < 0 || nextCaret >= repEnd) break;

                compIdx++;
                if (compIdx < node.ComponentIndex)
                {
                    componentStart = nextCaret + 1;
                }
                else if (compIdx == node.ComponentIndex)
                {
                    componentEnd = nextCaret;
                    break;
                }
                cp = nextCaret + 1;
            }

            // There are enough carets for the component to exist. A field with no caret passes for
            // component 1 and selects the whole value. Too few carets fall through to the
            // repetition below.
            if (compIdx >= node.ComponentIndex - 1)
            {
                // Target the component
                SelectAndScrollRawMessage(currentPos + componentStart, componentEnd - componentStart);
                return;
            }
        }

        // Highlight the field (or specific repetition)
        SelectAndScrollRawMessage(currentPos + repStart, repEnd - repStart);
    }

    /// <summary>Highlights the corresponding text in the raw message when a table row is selected.</summary>
    private void ParsedTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Parses the row label (e.g. "OBX-5.1 (2)") into segment, occurrence, field and component,
        // then lets HighlightFieldInRawMessage select the matching text.
        if (e.AddedItems.Count == 0) return;
        if (e.AddedItems[0] is not Hl7TableRow tableRow) return;
        if (ViewModel == null) return;

        var field = tableRow.Field;
        if (string.IsNullOrEmpty(field)) return;

        // Segment header rows have no field part
        if (!field.Contains('-')) return;

        // The occurrence comes from a "(N)" anywhere in the label. Without one it is 1.
        int segmentRepetition = ExtractRepetitionFromHeader(field);

        // Strip a trailing repetition marker like " (2)"
        var path = field;
        var lastSpace = field.LastIndexOf(' ');
        // The text after the last space is removed only when a '(' follows it, so "PID-5" is kept
        // and "OBX-5.1 (2)" becomes "OBX-5.1".
        if (lastSpace > 0 && field.IndexOf('(', lastSpace) > 0)
            path = field.Substring(0, lastSpace);

        var dashIdx = path.IndexOf('-');
        var segment = path.Substring(0, dashIdx);
        var fieldPart = path.Substring(dashIdx + 1);

        int fieldIndex = 0;
        int componentIndex = 0;
        // Only one dot is parsed. A label like "5.1.2" makes the component parse fail, which
        // leaves it 0 and selects the whole field.
        if (fieldPart.Contains('.'))
        {
            var dotIdx = fieldPart.IndexOf('.');
            int.TryParse(fieldPart.Substring(0, dotIdx), out fieldIndex);
            int.TryParse(fieldPart.Substring(dotIdx + 1), out componentIndex);
        }
        else
        {
            int.TryParse(fieldPart, out fieldIndex);
        }

        if (fieldIndex <= 0) return;

        // The row's own FieldRepetitionIndex picks the '~' repetition, separately from the segment
        // occurrence read from the label.
        HighlightFieldInRawMessage(segment, segmentRepetition, fieldIndex, componentIndex, tableRow.FieldRepetitionIndex);
    }

    /// <summary>Selects a field, repetition or component of the given segment occurrence in the raw message.</summary>
    private void HighlightFieldInRawMessage(string segment, int targetRepetition, int fieldIndex, int componentIndex, int repetitionIndex)
    {
        // Same search as the tree path: find the targetRepetition-th line of the segment, then
        // narrow to the field, the '~' repetition and the '^' component, and select that range.
        var rawText = RawMessageBox.Text;
        if (string.IsNullOrEmpty(rawText)) return;

        var lines = rawText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        bool isMshSegment = segment.Equals("MSH", StringComparison.OrdinalIgnoreCase);
        int lineStart = 0;
        int occurrence = 0;

        foreach (var line in lines)
        {
            // For MSH any line starting with "MSH" counts, even without a pipe after it.
            var isSegmentLine = line.StartsWith(segment + "|", StringComparison.OrdinalIgnoreCase) ||
                                (isMshSegment && line.StartsWith("MSH", StringComparison.OrdinalIgnoreCase));
            if (!isSegmentLine)
            {
                lineStart += line.Length + Environment.NewLine.Length;
                continue;
            }

            occurrence++;
            // lineStart moves past every skipped line, so at the target line it holds that line's
            // offset in the full text.
            if (occurrence != targetRepetition)
            {
                lineStart += line.Length + Environment.NewLine.Length;
                continue;
            }

            // MSH-1 is the field separator right after the segment name
            if (isMshSegment && fieldIndex == 1)
            {
                // The character at offset 3 is the MSH field separator, selected as MSH-1.
                SelectAndScrollRawMessage(lineStart + 3, 1);
                return;
            }

            // As in the tree path, MSH field numbers sit one pipe lower, because the first pipe is
            // itself MSH-1.
            int pipeCountTarget = isMshSegment ? fieldIndex - 1 : fieldIndex;

            // Locate the field between its surrounding pipes
            int pipeCount = 0;
            int start = 0;
            int end = line.Length;
            int searchFrom = 0;
            while (searchFrom < line.Length && pipeCount <= pipeCountTarget + 1)
            {
                int pipe = line.IndexOf('|', searchFrom);
                if (pipe < 0) break;

                pipeCount++;
                if (pipeCount == pipeCountTarget)
                {
                    start = pipe + 1;
                }
                else if (pipeCount == pipeCountTarget + 1)
                {
                    end = pipe;
                    break;
                }
                searchFrom = pipe + 1;
            }

            // Fewer pipes than needed means the field does not exist, so the method returns
            // without selecting anything.
            if (pipeCount < pipeCountTarget) return;

            // Narrow down to the requested repetition (separated by ~)
            int selStart = start;
            int selEnd = end;
            // Same '~' walk as the tree path. The after-loop case selects the last repetition only
            // when exactly one more is wanted than tildes were found. Beyond that the whole field
            // stays selected.
            if (repetitionIndex > 0)
            {
                int tildeCount = 0;
                int previousTilde = start - 1;
                for (int i = start; i < end; i++)
                {
                    if (line[i] != '~') continue;

                    tildeCount++;
                    if (tildeCount == repetitionIndex)
                    {
                        selStart = previousTilde + 1;
                        selEnd = i;
                        break;
                    }
                    previousTilde = i;
                }
                if (tildeCount < repetitionIndex && tildeCount + 1 == repetitionIndex)
                {
                    // The last repetition runs to the end of the field
                    selStart = previousTilde + 1;
                    selEnd = end;
                }
            }

            // Narrow down to the requested component (separated by ^)
            if (componentIndex > 0)
            {
                // Carets before the target move compStart forward, and the target-th caret ends
                // the range. Example "X^Y^Z", component 2: start after caret 1, end at caret 2,
                // giving Y.
                int caretCount = 0;
                int compStart = selStart;
                int compEnd = selEnd;
                int scan = selStart;
                while (scan < selEnd)
                {
                    int caret = line.IndexOf('^', scan);
                    if (caret < 0 || caret >= selEnd) break;

                    caretCount++;
                    if (caretCount < componentIndex)
                    {
                        compStart = caret + 1;
                    }
                    else if (caretCount == componentIndex)
                    {
                        compEnd = caret;
                        break;
                    }
                    scan = caret + 1;
                }

                if (caretCount >= componentIndex - 1)
                {
                    SelectAndScrollRawMessage(lineStart + compStart, compEnd - compStart);
                    return;
                }
            }

            // If no line matches the requested occurrence, the loop ends without any selection.
            SelectAndScrollRawMessage(lineStart + selStart, selEnd - selStart);
            return;
        }
    }

    /// <summary>Selects a range in the raw message TextBox and scrolls to center it.
    /// If length > MaxSelectionLength, only scrolls without selecting the full range.</summary>
    private void SelectAndScrollRawMessage(int start, int length)
    {
        // Bounds the range to the text: a negative start becomes 0, a start past the end gives up,
        // and the length is clipped. Example: text length 100, start 90, length 20 gives length
        // 10.
        var textLength = RawMessageBox.Text.Length;
        if (start < 0) start = 0;
        if (start > textLength) return;
        if (length < 0) length = 0;
        if (length > textLength - start) length = textLength - start;

        // Capture values for deferred execution
        int capturedStart = start;
        // A range longer than MaxSelectionLength (50000) is replaced by a short selection of at
        // most 100 characters at its start.
        int capturedLength = length > MaxSelectionLength ? 0 : length;

        // Defer the selection to happen after any pending layout operations
        // This avoids LayoutQueue exceptions when tree/table view selection triggers this
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Focus comes before selecting so the selection is visible, and it happens inside the
            // deferred call so it runs after any pending layout.
            RawMessageBox.Focus();
            
            if (capturedLength > 0)
            {
                RawMessageBox.Select(capturedStart, capturedLength);
            }
            else
            {
                // For huge ranges, just position at start and show a reasonable amount
                var selectAmount = Math.Min(100, textLength - capturedStart);
                RawMessageBox.Select(capturedStart, selectAmount);
            }

            // Scroll to the position - use safe method
            try
            {
                // ScrollToLine is tried first. If it throws, the code works out the character's
                // rectangle and scrolls to it directly.
                var lineIndex = RawMessageBox.GetLineIndexFromCharacterIndex(capturedStart);
                if (lineIndex >= 0)
                    RawMessageBox.ScrollToLine(lineIndex);
            }
            catch
            {
                // If scrolling fails, try alternative approach
                try
                {
                    var rect = RawMessageBox.GetRectFromCharacterIndex(capturedStart);
                    if (!rect.IsEmpty)
                    {
                        // Moves the view by the character's top minus half the box height, which
                        // puts the character near the vertical middle.
                        RawMessageBox.ScrollToVerticalOffset(RawMessageBox.VerticalOffset + rect.Top - RawMessageBox.ActualHeight / 2);
                    }
                }
                catch
                {
                    // Give up on scrolling - selection is still made
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Responds to double-click in raw message box - parses clicked position and selects corresponding field/component in tree view.</summary>
    private void RawMessageBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click maps the caret to segment, field and component, selects the matching tree
        // or table entry, and replaces the default word selection with the exact component, field
        // or segment name.
        if (ViewModel == null) return;

        var rawText = RawMessageBox.Text;
        if (string.IsNullOrEmpty(rawText)) return;

        var charIndex = RawMessageBox.CaretIndex;
        
        // Split the raw text into lines (each segment is on its own line)
        var lines = rawText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        
        int currentPos = 0;
        string? currentLine = null;
        int lineStartPos = 0;
        int lineIndex = 0;
        int posInLine = 0;
        
        // Here the line-break characters count with the line before them (index < lineEnd +
        // newline length). A caret on a line break still belongs to that line.
        for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
        {
            var line = lines[lineIdx];
            var lineEnd = currentPos + line.Length;
            
            // Check if charIndex is within this line (or its line break)
            if (charIndex < lineEnd + Environment.NewLine.Length || lineIdx == lines.Length - 1)
            {
                lineIndex = lineIdx;
                currentLine = line;
                lineStartPos = currentPos;
                posInLine = charIndex - currentPos;
                break;
            }
            
            currentPos = lineEnd + Environment.NewLine.Length;
        }
        
        // Short lines, or lines with no pipe after at least one character, are ignored, and the
        // default double-click handling is left alone.
        if (currentLine == null || currentLine.Length < 3) return;
        
        // Segment name is everything before the first pipe
        var pipePos = currentLine.IndexOf('|');
        if (pipePos < 1) return;
        
        var segmentName = currentLine.Substring(0, pipePos);
        
        // Count which repetition of this segment type this is
        int foundCount = 0;
        // The occurrence is counted only over lines that start with the name plus '|', up to and
        // including the clicked line.
        for (int i = 0; i <= lineIndex; i++)
        {
            if (lines[i].StartsWith(segmentName + "|", StringComparison.OrdinalIgnoreCase))
                foundCount++;
        }
        
        // Find which field this position is in
        int fieldIndex = 0;
        int fieldStart = 0;
        int fieldEnd = currentLine.Length;
        
        for (int i = 0; i < currentLine.Length; i++)
        {
            if (currentLine[i] == '|')
            {
                if (i < posInLine)
                {
                    fieldIndex++;
                    fieldStart = i + 1;
                }
                else
                {
                    fieldEnd = i;
                    break;
                }
            }
        }
        
        // For MSH segment, the field separator itself counts as MSH-1,
        // so the HL7 field number is one higher than the pipe count.
        bool isMshSegment = segmentName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
        // Same MSH shift as elsewhere: with two pipes before the caret in an MSH line, the field
        // is MSH-3.
        int hl7FieldNumber = isMshSegment && fieldIndex > 0 ? fieldIndex + 1 : fieldIndex;
        
        // Now find component within the field
        int componentIndex = 0;
        int compStart = fieldStart;
        int compEnd = fieldEnd;
        // Unlike ParsePositionInRawMessage, this loop also tracks the component's start and end,
        // so the component itself can be selected. Example "X^Y^Z", caret on Y: start after caret
        // 1, end at caret 2.
        if (hl7FieldNumber > 0)
        {
            int compIdx = 0;
            for (int i = fieldStart; i < fieldEnd; i++)
            {
                if (currentLine[i] == '^')
                {
                    if (i < posInLine)
                    {
                        compIdx++;
                        compStart = i + 1;
                    }
                    else
                    {
                        compEnd = i;
                        break;
                    }
                }
            }
            
            if (compIdx > 0)
                componentIndex = compIdx + 1;  // 1-based component
        }
        
        // Select the component, the field, or the segment name
        int charStart;
        int charLength;
        // Picks the narrowest known range: the component, else the field, else the segment name
        // (the first pipePos characters).
        if (componentIndex > 0)
        {
            charStart = lineStartPos + compStart;
            charLength = compEnd - compStart;
        }
        else if (hl7FieldNumber > 0)
        {
            charStart = lineStartPos + fieldStart;
            charLength = fieldEnd - fieldStart;
        }
        else
        {
            charStart = lineStartPos;
            charLength = pipePos;
        }
        
        // Any mode other than tree view goes to the table lookup.
        if (ViewModel.IsTreeViewMode)
        {
            ExpandAndSelectTreeViewItem(segmentName, foundCount, hl7FieldNumber, componentIndex, false);
        }
        else
        {
            SelectTableViewRow(segmentName, foundCount, hl7FieldNumber, componentIndex);
        }
        
        // Select the corresponding position in raw message
        RawMessageBox.Select(charStart, charLength);
        
        // Mark event as handled to prevent default double-click behavior
        e.Handled = true;
    }

    /// <summary>Selects the row in the table view that corresponds to the given field path.</summary>
    private void SelectTableViewRow(string segment, int segmentRepetition, int fieldIndex, int componentIndex)
    {
        // Builds the table's label for the location and selects the row with exactly that label.
        // For example, occurrence 2 of two OBX headers, field 5, component 1 gives "OBX-5.1 (2)",
        // while a single PID, field 5 gives "PID-5".
        if (ViewModel == null) return;
        
        int rowIdx = 0;
        int segmentCount = 0;
        
        // Pre-count total segment repetitions. Only apply (N) markers when there are multiple.
        int totalReps = 0;
        // Header rows are the ones whose label has no '-'. Their count decides whether labels
        // carry an "(N)" suffix.
        foreach (var tableRow in ViewModel.ParsedTableRows)
        {
            var isSegHdr = !tableRow.Field.Contains('-');
            if (isSegHdr && ExtractSegmentFromHeader(tableRow.Field).Equals(segment, StringComparison.OrdinalIgnoreCase))
                totalReps++;
        }
        bool hasMultiple = totalReps > 1;
        
        string fieldPath;
        if (fieldIndex <= 0)
            fieldPath = hasMultiple ? $"{segment} ({segmentRepetition})" : segment;
        else if (componentIndex > 0)
            fieldPath = hasMultiple ? $"{segment}-{fieldIndex}.{componentIndex} ({segmentRepetition})" : $"{segment}-{fieldIndex}.{componentIndex}";
        else
            fieldPath = hasMultiple ? $"{segment}-{fieldIndex} ({segmentRepetition})" : $"{segment}-{fieldIndex}";
        
        // For a field-level request, the fallback is the first row starting with "SEG-N." whose
        // suffix matches, such as "OBX-5.1 (2)". With a single occurrence the suffix is empty, and
        // EndsWith("") is true for any row.
        var fieldPrefix = hasMultiple ? $"{segment}-{fieldIndex}." : $"{segment}-{fieldIndex}.";
        var repSuffix = hasMultiple ? $" ({segmentRepetition})" : "";
        
        // Track best break-down match as fallback (includes rep suffix check)
        Hl7TableRow? breakdownFallback = null;
        
        // An exact label match is selected at once. The fallback row is used only when the loop
        // finishes without one.
        for (int i = 0; i < ViewModel.ParsedTableRows.Count; i++)
        {
            var tableRow = ViewModel.ParsedTableRows[i];
            var isSegmentHeader = !tableRow.Field.Contains('-');
            var fieldSeg = isSegmentHeader ? ExtractSegmentFromHeader(tableRow.Field) : "";
            
            if (isSegmentHeader && fieldSeg.Equals(segment, StringComparison.OrdinalIgnoreCase))
                segmentCount++;
            
            // Exact fieldPath match (with rep suffix built in)
            if (tableRow.Field == fieldPath)
            {
                ParsedTable.SelectedItem = tableRow;
                ParsedTable.ScrollIntoView(tableRow);
                return;
            }
            
            // Track first break-down row with correct rep suffix (only first match is kept)
            if (componentIndex == 0 && breakdownFallback == null && tableRow.Field != fieldPath &&
                tableRow.Field.StartsWith(fieldPrefix) && tableRow.Field.EndsWith(repSuffix))
            {
                breakdownFallback = tableRow;
            }
        }
        
        // Select best break-down match as fallback
        if (breakdownFallback != null)
        {
            ParsedTable.SelectedItem = breakdownFallback;
            ParsedTable.ScrollIntoView(breakdownFallback);
        }
    }
    
    /// <summary>Extracts segment name from header row text (e.g., "MSH - Message Header" -> "MSH").</summary>
    private static string ExtractSegmentFromHeader(string field)
    {
        // Returns the text before the first space: "MSH - Message Header" gives "MSH" and "OBX
        // (2)" gives "OBX". Text with no space, or starting with one, is returned whole.
        var spaceIdx = field.IndexOf(' ');
        return spaceIdx > 0 ? field.Substring(0, spaceIdx) : field;
    }
    
    /// <summary>Extracts the repetition number from a segment header like "OBX (2)" → 2. Returns 1 if no "(N)" found.</summary>
    private static int ExtractRepetitionFromHeader(string field)
    {
        // Look for "(N)" pattern
        var openParen = field.IndexOf('(');
        // Uses the first '(' and the first ')'. "OBX (2)" gives 2. A missing pair or a non-number
        // between them gives 1.
        var closeParen = field.IndexOf(')');
        if (openParen > 0 && closeParen > openParen)
        {
            var numStr = field.Substring(openParen + 1, closeParen - openParen - 1);
            if (int.TryParse(numStr, out var rep)) return rep;
        }
        return 1;
    }
    
    /// <summary>Expands the parsed tree view and selects the item at the given path.
    /// Tree structure: ParsedNode.Children = list of segments (and children). For segments, Children = list of fields. For fields, Children = list of components.</summary>
    private void ExpandAndSelectTreeViewItem(string segment, int segmentRepetition, int fieldIndex, int componentIndex, bool focusTreeView = true)
    {
        // Finds the segment node for the requested occurrence in the data, then goes down through
        // generated containers: the segment, then the field with that FieldIndex, then the
        // component with that ComponentIndex. When a field is missing it falls back to selecting
        // the segment.
        if (ViewModel == null) return;
        
        // Find the segment node at the correct repetition (use root children, not TreeViewItem children)
        int segmentCount = 0;
        foreach (var segNode in ViewModel.ParsedRoot.Children)
        {
            if (segNode.Segment.Equals(segment, StringComparison.OrdinalIgnoreCase))
            {
                segmentCount++;
                if (segmentCount == segmentRepetition)
                {
                    var treeItem = GetTreeViewItem(ParsedTree, segNode);
                    if (treeItem != null)
                    {
                        treeItem.IsExpanded = true;
                        // UpdateLayout right after expanding generates the child containers, so
                        // the GetTreeViewItem lookups below can find them.
                        treeItem.UpdateLayout();
                        
                        if (fieldIndex <= 0)
                        {
                            treeItem.IsSelected = true;
                            treeItem.BringIntoView();
                            if (focusTreeView) ParsedTree.Focus();
                            return;
                        }
                        
                        // Search segment's children for the field at fieldIndex
                        foreach (var fieldNode in segNode.Children)
                        {
                            if (fieldNode.FieldIndex == fieldIndex)
                            {
                                var fieldItem = GetTreeViewItem(treeItem, fieldNode);
                                if (fieldItem != null)
                                {
                                    // If component requested, expand and find component node
                                    if (componentIndex > 0 && fieldNode.Children.Count > 0)
                                    {
                                        fieldItem.IsExpanded = true;
                                        fieldItem.UpdateLayout();
                                        
                                        foreach (var compNode in fieldNode.Children)
                                        {
                                            if (compNode.ComponentIndex == componentIndex)
                                            {
                                                var compItem = GetTreeViewItem(fieldItem, compNode);
                                                if (compItem != null)
                                                {
                                                    compItem.IsSelected = true;
                                                    compItem.BringIntoView();
                                                    if (focusTreeView) ParsedTree.Focus();
                                                }
                                                // Once the matching component node is found, the
                                                // method returns even if its container could not be
                                                // made. The field is then not selected either.
                                                return;
                                            }
                                        }
                                    }
                                    
                                    // Field-level match (no component requested)
                                    fieldItem.IsSelected = true;
                                    fieldItem.BringIntoView();
                                    if (focusTreeView) ParsedTree.Focus();
                                    return;
                                }
                            }
                        }
                        
                        // Field not found directly, try to select segment instead
                        treeItem.IsSelected = true;
                        treeItem.BringIntoView();
                        if (focusTreeView) ParsedTree.Focus();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>Gets the TreeViewItem for a given data item in an ItemsControl.</summary>
    private static TreeViewItem? GetTreeViewItem(ItemsControl container, object item)
    {
        // First, try container directly
        var treeViewItem = container.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
        // ContainerFromItem returns null for items whose containers have not been generated yet.
        // Expanding a TreeViewItem parent and forcing layout generates them for the second try.
        // For the TreeView itself only the retry happens.
        if (treeViewItem != null) return treeViewItem;
        
        // If container is a TreeViewItem, expand it first to generate children
        if (container is TreeViewItem tvi)
        {
            tvi.IsExpanded = true;
            tvi.UpdateLayout();
        }
        
        // Retry after layout update
        return container.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
    }

    /// <summary>
    /// The node's HasEmbeddedPdf only decides whether to try. The Base64 data is taken from the
    /// whole selected raw message by Hl7Parser.ExtractBase64FromRawMessage, not from the node. The
    /// viewer opens without blocking and is owned by this window.
    /// </summary>
    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (button.Tag is not ParsedNode node) return;
        if (!node.HasEmbeddedPdf)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "No PDF data available.", "Open PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var rawMessage = (DataContext as DocumentViewModel)?.SelectedRawMessage;
            if (string.IsNullOrEmpty(rawMessage))
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "No message data available.", "Open PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var base64 = Hl7Parser.ExtractBase64FromRawMessage(rawMessage);

            if (string.IsNullOrEmpty(base64))
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Could not extract PDF data.", "Open PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var pdfViewer = new PdfViewerWindow(base64);
            pdfViewer.Owner = System.Windows.Window.GetWindow(this);
            pdfViewer.Show();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"Failed to open PDF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Same flow as OpenPdf_Click, gated by the table row's HasEmbeddedPdf flag. Any failure while
    /// extracting or opening is shown in an error box.
    /// </summary>
    private void OpenPdfFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (button.Tag is not Hl7TableRow tableRow) return;
        if (!tableRow.HasEmbeddedPdf)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "No PDF data available.", "Open PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var rawMessage = (DataContext as DocumentViewModel)?.SelectedRawMessage;
            if (string.IsNullOrEmpty(rawMessage))
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "No message data available.", "Open PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var base64 = Hl7Parser.ExtractBase64FromRawMessage(rawMessage);

            if (string.IsNullOrEmpty(base64))
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Could not extract PDF data.", "Open PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var pdfViewer = new PdfViewerWindow(base64);
            pdfViewer.Owner = System.Windows.Window.GetWindow(this);
            pdfViewer.Show();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"Failed to open PDF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Right-clicking a row selects it and remembers it for the menu handlers. A right-click
    /// outside any row leaves the remembered row unchanged.
    /// </summary>
    private void MessagesGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Select the row that was right-clicked
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row != null)
        {
            var grid = sender as DataGrid;
            if (grid != null)
            {
                _rightClickedRow = row.DataContext as MessageRow;
                grid.SelectedItem = row.DataContext;
            }
        }
    }

    /// <summary>
    /// Setting Handled when no row is known stops the menu from opening. Otherwise the compare item
    /// and its separator, found by Name among the top-level menu items, show only when the main
    /// view model holds two or more documents.
    /// </summary>
    private void MessagesGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Use the right-clicked row, or fall back to SelectedItem
        if (_rightClickedRow == null)
        {
            _rightClickedRow = MessagesGrid.SelectedItem as MessageRow;
        }
        
        if (_rightClickedRow == null)
        {
            e.Handled = true;
            return;
        }
        
        // Show/hide Compare With based on document count
        var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
        var mainVm = mainWindow?.DataContext as MainViewModel;
        var showCompare = mainVm != null && mainVm.Documents.Count >= 2;
        
        if (MessagesGrid.ContextMenu != null)
        {
            foreach (var item in MessagesGrid.ContextMenu.Items)
            {
                if (item is MenuItem mi && mi.Name == "CompareWithMenuItem")
                {
                    mi.Visibility = showCompare ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (item is Separator sep && sep.Name == "CompareWithSeparator")
                {
                    sep.Visibility = showCompare ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }

    /// <summary>
    /// Fetches the full raw message by Id, because the grid row itself does not carry it. Failures,
    /// clipboard errors included, go to the status text rather than a dialog.
    /// </summary>
    private async void CopyThisMessage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _rightClickedRow == null) return;

        try
        {
            var messageData = await ViewModel.GetRawMessageAsync(_rightClickedRow.Id);
            if (!string.IsNullOrEmpty(messageData))
            {
                System.Windows.Clipboard.SetText(messageData);
                ViewModel.StatusText = $"Message copied to clipboard";
            }
        }
        catch (Exception ex)
        {
            ViewModel.StatusText = $"Error copying message: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens a modal compare dialog seeded with this document and the right-clicked message.
    /// Without a MainWindow host and its MainViewModel nothing happens.
    /// </summary>
    private void CompareWith_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _rightClickedRow == null) return;

        var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
        var mainVm = mainWindow?.DataContext as MainViewModel;
        if (mainVm == null) return;

        var item = new CompareMessageItem { Document = ViewModel, Message = _rightClickedRow };
        var compareDialog = new CompareWindow(mainVm, item) { Owner = mainWindow };
        compareDialog.ShowDialog();
    }

    /// <summary>
    /// Each of the four delete commands asks Yes/No first and passes the remembered row's Id to the
    /// matching view model method only on Yes.
    /// </summary>
    private async void DeleteThisMessage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _rightClickedRow == null) return;
        
        var result = System.Windows.MessageBox.Show(
            System.Windows.Window.GetWindow(this),
            $"Delete message ID {_rightClickedRow.Id}?\n\nThis action cannot be undone.",
            "Delete Message",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        
        if (result == MessageBoxResult.Yes)
        {
            await ViewModel.DeleteMessageAsync(_rightClickedRow.Id);
        }
    }

    private async void DeleteAllButThis_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _rightClickedRow == null) return;
        
        var result = System.Windows.MessageBox.Show(
            System.Windows.Window.GetWindow(this),
            $"This will delete all messages except message ID {_rightClickedRow.Id}. This action cannot be undone.\n\nAre you sure?",
            "Delete Messages",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        
        if (result == MessageBoxResult.Yes)
        {
            await ViewModel.DeleteAllMessagesExceptAsync(_rightClickedRow.Id);
        }
    }

    private async void DeleteAllAbove_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _rightClickedRow == null) return;
        
        var result = System.Windows.MessageBox.Show(
            System.Windows.Window.GetWindow(this),
            $"This will delete all messages above message ID {_rightClickedRow.Id}. This action cannot be undone.\n\nAre you sure?",
            "Delete Messages",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        
        if (result == MessageBoxResult.Yes)
        {
            await ViewModel.DeleteAllMessagesAboveAsync(_rightClickedRow.Id);
        }
    }

    private async void DeleteAllBelow_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _rightClickedRow == null) return;
        
        var result = System.Windows.MessageBox.Show(
            System.Windows.Window.GetWindow(this),
            $"This will delete all messages below message ID {_rightClickedRow.Id}. This action cannot be undone.\n\nAre you sure?",
            "Delete Messages",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        
        if (result == MessageBoxResult.Yes)
        {
            await ViewModel.DeleteAllMessagesBelowAsync(_rightClickedRow.Id);
        }
    }

    // --- Empty state ---

    private void EmptyState_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The empty-state menu offers a paste, so it is suppressed unless the clipboard holds text
        // containing "MSH|". Clipboard reads can throw, and any error also suppresses the menu.
        if (!System.Windows.Clipboard.ContainsText())
        {
            e.Handled = true;
            return;
        }

        try
        {
            var text = System.Windows.Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(text) || !text.Contains("MSH|"))
            {
                e.Handled = true;
            }
        }
        catch
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// If the clipboard holds HL7-looking text, the user may import it. Declining, having no such
    /// text, or any clipboard error all lead to a blank document titled "New Document" with the
    /// empty state hidden.
    /// </summary>
    private async void NewDocument_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        
        // Check if clipboard has HL7 text - offer to paste
        if (System.Windows.Clipboard.ContainsText())
        {
            try
            {
                var text = System.Windows.Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(text) && text.Contains("MSH|"))
                {
                    if (System.Windows.MessageBox.Show(
                        System.Windows.Window.GetWindow(this),
                        "HL7 data detected in clipboard. Would you like to paste this message here?",
                        "Paste HL7 Message",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        await ViewModel.ImportFromTextAsync(text);
                        return;
                    }
                    else
                    {
                        ViewModel.ShowEmptyState = false;
                        ViewModel.Title = "New Document";
                        return;
                    }
                }
            }
            catch { }
        }
        
        ViewModel.ShowEmptyState = false;
        ViewModel.Title = "New Document";
    }

    /// <summary>
    /// Imports clipboard text. Empty clipboards get a message, and text without "MSH|" is imported
    /// only after the user confirms.
    /// </summary>
    private async void PasteMessage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        if (!System.Windows.Clipboard.ContainsText())
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "No text found in clipboard.", "Paste", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var text = System.Windows.Clipboard.GetText();
        if (string.IsNullOrWhiteSpace(text))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Clipboard text is empty.", "Paste", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Confirm if doesn't look like HL7
        if (!text.Contains("MSH|"))
        {
            if (System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "The clipboard text doesn't appear to be a valid HL7 message (no MSH segment found).\n\nImport anyway?",
                "Paste HL7 Message", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }
        await ViewModel.ImportFromTextAsync(text);
    }

    /// <summary>
    /// Copies the node's value. Nodes without a value are ignored, and clipboard failures are shown
    /// as a warning.
    /// </summary>
    private void CopyValue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        
        // Only copy if there is a value
        if (string.IsNullOrEmpty(node.Value)) return;
        
        try
        {
            System.Windows.Clipboard.SetText(node.Value);
            if (ViewModel != null)
                ViewModel.StatusText = $"Value copied to clipboard.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"Failed to copy: {ex.Message}", "Copy", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds "SEG-F.C", "SEG-F" or just the segment name, depending on which indices are positive,
    /// and copies it.
    /// </summary>
    private void CopyFieldPath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        
        // Build the field path: FIELD-#.#
        if (string.IsNullOrEmpty(node.Segment)) return;
        
        string path;
        if (node.FieldIndex > 0)
        {
            if (node.ComponentIndex > 0)
            {
                path = $"{node.Segment}-{node.FieldIndex}.{node.ComponentIndex}";
            }
            else
            {
                path = $"{node.Segment}-{node.FieldIndex}";
            }
        }
        else
        {
            path = node.Segment;
        }
        
        try
        {
            System.Windows.Clipboard.SetText(path);
            if (ViewModel != null)
                ViewModel.StatusText = $"Field path '{path}' copied to clipboard.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"Failed to copy: {ex.Message}", "Copy", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Both empty-state buttons hand off to the hosting MainWindow and do nothing when the view is
    /// hosted elsewhere.
    /// </summary>
    private void OpenLocalFiles_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Window.GetWindow(this) is MainWindow mw)
            mw.TriggerOpenLocalFiles();
    }

    private void ConnectRemote_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Window.GetWindow(this) is MainWindow mw)
            mw.TriggerConnectRemote();
    }

    /// <summary>Reset auto-sized column widths so they recalculate after data changes.</summary>
    public void InvalidateColumnWidths()
    {
        // Setting a width that is already Auto to Auto again changes nothing. Going through 0
        // first forces the grid to measure its auto columns again.
        foreach (var col in MessagesGrid.Columns)
        {
            if (col.Width.IsAuto)
            {
                col.Width = new DataGridLength(0);
                col.Width = DataGridLength.Auto;
            }
        }
    }

    /// <summary>
    /// A left click on a segment name (the first three characters of a line) selects that segment
    /// occurrence in the tree or table. Clicks further along the line do nothing here.
    /// </summary>
    private void RawMessageBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel == null) return;

        var rawText = RawMessageBox.Text;
        if (string.IsNullOrEmpty(rawText)) return;

        var charIndex = RawMessageBox.CaretIndex;

        // Split the raw text into lines (each segment is on its own line)
        var lines = rawText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        int currentPos = 0;
        string? currentLine = null;
        int lineIndex = 0;

        for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
        {
            var line = lines[lineIdx];
            var lineEnd = currentPos + line.Length;

            if (charIndex < lineEnd + Environment.NewLine.Length || lineIdx == lines.Length - 1)
            {
                lineIndex = lineIdx;
                currentLine = line;
                break;
            }

            currentPos += line.Length + Environment.NewLine.Length;
        }

        if (currentLine == null || currentLine.Length < 3) return;
        // The first pipe must be at index 3 or later. Segment names are taken as exactly three
        // characters, shown upper-case.
        if (currentLine.IndexOf('|') < 3) return;
        // Offsets 0 to 3 qualify, so a click on the pipe just after the name still counts.
        if (charIndex - currentPos > 3) return;
        var segmentName = currentLine.Substring(0, 3).ToUpperInvariant();

        // Count which repetition of this segment type this is
        int segmentRepetition = 0;
        int foundCount = 0;
        for (int i = 0; i <= lineIndex; i++)
        {
            // The occurrence counts lines whose first three characters match, whether or not a
            // pipe follows.
            if (lines[i].Length >= 3 && lines[i].Substring(0, 3).Equals(segmentName, StringComparison.OrdinalIgnoreCase))
                foundCount++;
        }
        segmentRepetition = foundCount;

        NavigateToSegmentInViews(segmentName, segmentRepetition);
    }

    /// <summary>
    /// Navigate the tree view or table view to the specified segment occurrence.
    /// Called when the user clicks on a segment name in the raw message view.
    /// </summary>
    private void NavigateToSegmentInViews(string segmentName, int segmentRepetition)
    {
        // Finds the parsed root child for the given occurrence. In tree mode it expands and
        // selects that item. In table mode it selects the header row with the same occurrence
        // number.
        if (ViewModel == null) return;

        // Find the parsed root node for this segment occurrence
        int targetOccurrence = 0;
        ParsedNode? targetNode = null;
        foreach (var child in ViewModel.ParsedRoot.Children)
        {
            if (child.Segment.Equals(segmentName, StringComparison.OrdinalIgnoreCase))
            {
                targetOccurrence++;
                if (targetOccurrence == segmentRepetition)
                {
                    targetNode = child;
                    break;
                }
            }
        }

        if (targetNode == null) return;

        if (ViewModel.IsTreeViewMode)
        {
            var treeItem = GetTreeViewItem(ParsedTree, targetNode);
            if (treeItem != null)
            {
                treeItem.IsExpanded = true;
                treeItem.IsSelected = true;
                treeItem.BringIntoView();
            }
        }
        else if (ViewModel.IsTableViewMode)
        {
            // Find the segment header row at this position
            var occurrenceCount = new Dictionary<string, int>();
            // Occurrences are counted per header name, with the dictionary keyed by the text
            // exactly as the header has it. The match test itself ignores case.
            foreach (var row in ViewModel.ParsedTableRows)
            {
                if (row.IsSegmentHeader)
                {
                    var parsedSeg = ExtractSegmentFromHeader(row.Field);
                    occurrenceCount[parsedSeg] = occurrenceCount.GetValueOrDefault(parsedSeg) + 1;
                    if (parsedSeg.Equals(segmentName, StringComparison.OrdinalIgnoreCase) &&
                        occurrenceCount[parsedSeg] == segmentRepetition)
                    {
                        ParsedTable.SelectedItem = row;
                        ParsedTable.ScrollIntoView(row);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>Scroll the raw message box by a fixed amount per mouse wheel notch.</summary>
    private void RawMessageBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each notch scrolls a fixed 3 × 20 = 60 units, whatever the size of Delta. Handled stops
        // the TextBox's own scrolling.
        int delta = e.Delta > 0 ? -3 : 3; // 3 lines per scroll notch, negative = scroll up
        RawMessageBox.ScrollToVerticalOffset(RawMessageBox.VerticalOffset + delta * 20);
        e.Handled = true;
    }

    /// <summary>
    /// Shows a floating "SEG-F.C" label for the character under the pointer. Every exit path closes
    /// the popup and forgets the cached text, so the next hover writes it again.
    /// </summary>
    private void RawMessageBox_MouseMove(object sender, MouseEventArgs e)
    {
        var rawText = RawMessageBox.Text;
        if (string.IsNullOrEmpty(rawText))
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }
        
        // Don't show tooltip when hovering over the scrollbar
        var element = e.OriginalSource as DependencyObject;
        if (IsMouseOverScrollBar(element))
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }

        // Get the character index at the mouse position
        // Pass true to snapToText so it returns the nearest character even when hovering in whitespace/padding
        var position = e.GetPosition(RawMessageBox);
        // snapToText true returns the nearest character even over padding, so the label keeps
        // showing across empty space beside the text.
        var charIndex = RawMessageBox.GetCharacterIndexFromPoint(position, true);

        // An index outside the text, such as past the last character, hides the label.
        if (charIndex < 0 || charIndex >= rawText.Length)
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }

        var lines = rawText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        int currentPos = 0;
        string? currentLine = null;
        int posInLine = 0;

        for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
        {
            var line = lines[lineIdx];
            var lineEnd = currentPos + line.Length;

            // Same line lookup as ParsePositionInRawMessage: an index on the first line-break
            // character belongs to the line before it.
            if (charIndex <= lineEnd || lineIdx == lines.Length - 1)
            {
                currentLine = line;
                posInLine = charIndex - currentPos;
                break;
            }

            currentPos = lineEnd + Environment.NewLine.Length;
        }

        if (currentLine == null || currentLine.Length < 3)
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }

        var pipePos = currentLine.IndexOf('|');
        if (pipePos < 1)
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }

        var segmentName = currentLine.Substring(0, pipePos);
        bool isMshSegment = segmentName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
        
        // Hovering over the MSH field separator shows MSH-1
        if (isMshSegment && posInLine == pipePos)
        {
            // Over the pipe right after "MSH" the label reads MSH-1, because that character is the
            // whole field.
            var text = segmentName + "-1";
            if (_lastFieldLocationTooltip != text)
            {
                _lastFieldLocationTooltip = text;
                FieldLocationText.Text = text;
            }
            // Placed 10 units right of and 25 above the pointer, so the label does not sit under
            // the cursor.
            FieldLocationPopup.HorizontalOffset = position.X + 10;
            FieldLocationPopup.VerticalOffset = position.Y - 25;
            FieldLocationPopup.IsOpen = true;
            return;
        }
        
        int fieldIndex = 0;
        int fieldStart = 0;
        int fieldEnd = currentLine.Length;

        // Same pipe count as the other parsers: pipes before the pointer give the field number,
        // and the next pipe ends the field.
        for (int i = 0; i < currentLine.Length; i++)
        {
            if (currentLine[i] == '|')
            {
                if (i < posInLine)
                {
                    fieldIndex++;
                    fieldStart = i + 1;
                }
                else
                {
                    fieldEnd = i;
                    break;
                }
            }
        }

        // For MSH, the field separator itself is MSH-1, so field numbers shift by one
        int fieldNumber = isMshSegment && fieldIndex > 0 ? fieldIndex + 1 : fieldIndex;

        // The component is carets before the pointer plus one, so text before the first caret
        // shows only the field.
        int componentIndex = 0;
        if (fieldNumber > 0)
        {
            // For MSH-2 (encoding characters), skip component parsing — '^' isn't a component separator there
            if (!(isMshSegment && fieldNumber == 2))
            {
                int compCount = 0;
                for (int i = fieldStart; i < fieldEnd && i < posInLine; i++)
                {
                    if (currentLine[i] == '^')
                        compCount++;
                }
                if (compCount > 0)
                    componentIndex = compCount + 1;
            }
        }

        // Example labels: "PID" over the segment name, "PID-5.2" after one caret, "PID-5" with no
        // caret before the pointer.
        string locationText;
        if (fieldNumber == 0)
            locationText = segmentName;
        else if (componentIndex > 0)
            locationText = $"{segmentName}-{fieldNumber}.{componentIndex}";
        else
            locationText = $"{segmentName}-{fieldNumber}";

        // Only update if text changed
        if (_lastFieldLocationTooltip != locationText)
        {
            // Text is assigned only when the label changes, so moving the mouse within one field
            // does not update the TextBlock again.
            _lastFieldLocationTooltip = locationText;
            FieldLocationText.Text = locationText;
        }
        
        // Position popup near mouse
        FieldLocationPopup.HorizontalOffset = position.X + 10;
        FieldLocationPopup.VerticalOffset = position.Y - 25;
        FieldLocationPopup.IsOpen = true;
    }

    /// <summary>
    /// Leaving the text box hides the label and clears the cache, so re-entering sets the text
    /// fresh.
    /// </summary>
    private void RawMessageBox_MouseLeave(object sender, MouseEventArgs e)
    {
        FieldLocationPopup.IsOpen = false;
        _lastFieldLocationTooltip = null;
    }
}
