/*
 * Wires the main window's commands, the splash animation and the lifting of syntax-highlight
 * suppression, static helpers that decide what a restored session reloads, and keyboard navigation
 * of the ribbon. The constructor binds the New, Help, Refresh and Save commands to the view model,
 * hooks the welcome panel and splash overlay, then calls InitializeRibbon. Every view model,
 * collection, document and CommandManager change funnels into QueueRibbonStateUpdate, which
 * coalesces bursts into one Background-priority UpdateRibbonState pass. Keys reach
 * Window_PreviewKeyDown, which gives RibbonPreviewKeyDown first refusal before tab-drag cancel and
 * Ctrl+V paste. A lone Alt press-and-release, or F10, toggles a ribbon keyboard mode that makes
 * ribbon elements focusable and remembers the focus to return to.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ApiPayloads;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace WelviRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serves as the DataContext, and its PropertyChanged and Documents changes drive the
        /// ribbon updates.
        /// </summary>
        private readonly MainViewModel _vm = new();
        private readonly RecentFilesService _recentFilesService = new();
        private readonly RecentFoldersService _recentFoldersService = new();
        private readonly HashSet<DocumentViewModel> _pendingCloseAfterSave = new();
        public string AppVersion { get; } = "Version "
            + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1");
        /// <summary>
        /// Once set, lifting the highlight suppression still clears the flag but skips the refresh.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Stopped and dropped on every call to ReleaseSyntaxHighlightSuppression, whichever path
        /// reaches it first.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _splashSuppressionFallback;
        /// <summary>
        /// Makes StartSplashAnimations run its body at most once.
        /// </summary>
        private bool _splashAnimationsStarted;

        // ── tab drag-to-reorder ────────────────────────────────────────────────
        private DocumentViewModel? _draggedTab;
        private Point _dragStartPoint;
        /// <summary>
        /// While set, Escape in Window_PreviewKeyDown cancels the drag.
        /// </summary>
        private bool _isDraggingTab;
        private Border? _dropIndicator;
        private int _dragFromIndex;
        private int _dropTargetIndex;

        // ── ribbon: tabs and collapse ──────────────────────────────────────────
        private bool _ribbonCollapsed;
        private bool _ribbonHiddenAtFirstPress;
        /// <summary>
        /// True while a Background ribbon update is pending, so a burst of change events yields a
        /// single UpdateRibbonState.
        /// </summary>
        private bool _ribbonStateQueued;
        /// <summary>
        /// Limits logging of ribbon update failures to the first one.
        /// </summary>
        private bool _ribbonStateFailureLogged;
        /// <summary>
        /// The currently chosen ribbon tab; null falls back to the Home tab wherever it is read.
        /// </summary>
        private RadioButton? _ribbonTab;
        /// <summary>
        /// CommandManager.RequerySuggested keeps its handlers only weakly, so the delegate is held
        /// here to stay alive as long as the window.
        /// </summary>
        private EventHandler? _ribbonRequery;
        /// <summary>
        /// Documents whose PropertyChanged is subscribed; UpdateRibbonState reconciles it with
        /// _vm.Documents, so each document is subscribed once and unsubscribed when removed.
        /// </summary>
        private readonly HashSet<DocumentViewModel> _ribbonWatched = new();

        // ── ribbon: keyboard route ─────────────────────────────────────────────
        private bool _ribbonKeyboard;
        /// <summary>
        /// Armed by a non-repeat Alt press and cleared by any other key, a mouse press or
        /// deactivation; only an Alt release while still armed toggles ribbon keyboard mode.
        /// </summary>
        private bool _altAlone;
        /// <summary>
        /// Focus captured on entering ribbon keyboard mode and handed back on leaving, unless it
        /// lies inside the ribbon itself.
        /// </summary>
        private IInputElement? _focusBeforeRibbon;

        private bool _structureCompareOpen;
        private bool _advancedSearchOpening;
        private bool _countingForRemovePhi;

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        /// that completes the task.
        /// </summary>
        private readonly TaskCompletionSource _sessionRestoreFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool _sessionRestoreInProgress;

        /// <summary>
        /// InitializeComponent has to run first, since everything after it uses named elements such
        /// as WelcomePanel, SplashOverlay and the ribbon buttons.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            WindowHelper.Attach(this);
            DataContext = _vm;

            // SourceInitialized fires once the native window handle exists, which the title bar
            // theme needs.
            SourceInitialized += (_, _) => App.ApplyCurrentTitleBarTheme(this);

            CommandBindings.Add(new CommandBinding(
                NewDocumentCommand,
                (_, e) => CreateNewEmptyDocument(),
                (_, e) => e.CanExecute = _vm.HasDocuments && _vm.CanAddNewTab));

            CommandBindings.Add(new CommandBinding(
                OpenHelpCommand,
                (_, e) => OpenHelpWindow()));

            // Enabled only for a remote source; with no active document or no SourceInfo the
            // result is false.
            CommandBindings.Add(new CommandBinding(
                RefreshRemoteCommand,
                async (_, e) => await RefreshRemoteDocumentAsync(),
                (_, e) => e.CanExecute = _vm.ActiveDocument?.SourceInfo?.IsRemote ?? false));

            // Saves in place when the document has a save target, otherwise falls back to Save As
            // when it holds data; with neither, the command does nothing.
            CommandBindings.Add(new CommandBinding(
                SaveCommand,
                (_, e) =>
                {
                    var doc = _vm.ActiveDocument;
                    if (doc == null)
                    {
                        return;
                    }

                    if (doc.CanSave)
                    {
                        Save_Click(this, new RoutedEventArgs());
                    }
                    else if (doc.HasData)
                    {
                        SaveAs_Click(this, new RoutedEventArgs());
                    }
                },
                (_, e) =>
                {
                    var doc = _vm.ActiveDocument;
                    // Blocks saving while a progress operation or an import is still running, even
                    // with data present.
                    e.CanExecute = doc != null && doc.HasData
                        && !doc.IsProgressVisible && !doc.IsImportInProgress;
                }));

            WelcomePanel.OpenLocalFilesRequested += (_, _) => AddLocalFilesAsync();
            WelcomePanel.ConnectRemoteRequested += (_, _) => AddRemoteFilesAsync();
            WelcomePanel.NewDocumentRequested += (_, _) => CreateNewEmptyDocument(true);

            // Re-enable syntax highlighting as soon as the loading overlay
            // disappears instead of waiting for the fallback timer.
            SplashOverlay.IsVisibleChanged += SplashOverlay_IsVisibleChanged;

            // Runs after the command bindings and welcome panel hooks, and computes the first
            // ribbon state synchronously.
            InitializeRibbon();

            // The event can be raised off the UI thread, so the label hops over.
            EventHandler onLicenseChanged = (_, _) =>
                Dispatcher.BeginInvoke(new System.Action(UpdateRegisterButton));
            // The handler captures this window, so it is detached on Closed to stop the long-lived
            // license service keeping a closed window reachable.
            App.LicenseService.LicenseChanged += onLicenseChanged;

            Closed += (_, _) => App.LicenseService.LicenseChanged -= onLicenseChanged;
        }

        public void StartSplashAnimations()
        {
            // The flag is set before the try block, so a failed start is not retried on a later
            // call.
            if (_splashAnimationsStarted)
            {
                return;
            }

            _splashAnimationsStarted = true;
            try
            {
                // The rendering tier lives in the high word of RenderCapability.Tier; below 2
                // there is no full hardware acceleration, so the glow effect is dropped to spare
                // software rendering.
                if ((RenderCapability.Tier >> 16) < 2 && PulseGlowPath != null)
                {
                    PulseGlowPath.Effect = null;
                }

                (FindResource(StringTable.aXM()) as Storyboard)?.Begin(this, true);
                (FindResource(StringTable.aXm()) as Storyboard)?.Begin(this, true);
            }
            catch (Exception ex)
            {
                // A failure is only logged as a warning; the splash stays up, just without
                // animation.
                AppLogger.Warn(StringTable.aXN() + AppLogger.Describe(ex));
            }
        }

        /// <summary>
        /// Both the overlay hiding and the fallback timer converge here; once the flag is cleared,
        /// later calls only stop the timer and return.
        /// </summary>
        private void ReleaseSyntaxHighlightSuppression()
        {
            _splashSuppressionFallback?.Stop();
            _splashSuppressionFallback = null;
            if (!App.SuppressSyntaxHighlights)
            {
                return;
            }

            // The flag is cleared even while closing, so anything reading it afterwards sees
            // highlighting enabled.
            App.SuppressSyntaxHighlights = false;
            if (_isClosing)
            {
                return;
            }

            try
            {
                // This call only queues dispatcher work, so the catch covers the queuing; an
                // exception inside the queued visual-tree walk is raised later and is not caught
                // here.
                RefreshActiveSyntaxHighlights();
            }
            catch (Exception ex)
            {
                AppLogger.Warn(StringTable.aXn() + AppLogger.Describe(ex));
            }
        }

        private void SplashOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!SplashOverlay.IsVisible)
            {
                ReleaseSyntaxHighlightSuppression();
            }
            else
            {
                StartSplashAnimations();
            }
        }

        /// <summary>
        /// Only a single surviving file can become the save target. It does when it is the saved
        /// local source path compared case-insensitively, or when the saved document had at most
        /// one file. For example, saved with three files from x.hl7 and existingFiles [X.HL7] gives
        /// true, [y.hl7] gives false, and a one-file save gives true for any path.
        /// </summary>
        internal static bool ShouldRestoreSaveTarget(RestoredDocument saved, string[] existingFiles)
        {
            if (existingFiles.Length != 1)
            {
                return false;
            }

            var source = saved.Source;
            var sameFile = source != null && !source.IsRemote
                && string.Equals(source.OriginalPath, existingFiles[0], StringComparison.OrdinalIgnoreCase);
            // Takes the larger of AllFiles and Files, treating null as 0, so a document saved with
            // neither list counts as one file or fewer.
            var fileCount = Math.Max(saved.AllFiles?.Count ?? 0, saved.Files?.Count ?? 0);
            return sameFile || fileCount <= 1;
        }

        /// <summary>
        /// A remote document always yields an empty list. A local source whose original path still
        /// exists yields just that path; otherwise the loaded files are filtered to those that
        /// exist. Null is returned only when no file survives and there is no data, so a document
        /// holding data but no files gives an empty list.
        /// </summary>
        internal static List<string>? CaptureRestorableFiles(bool isRemote, DocumentSourceInfo? src,
            IEnumerable<string>? loadedFiles, bool hasData, Func<string, bool>? fileExists = null)
        {
            // The existence probe can be passed in; by default it checks the disk with
            // File.Exists.
            fileExists ??= File.Exists;

            List<string> files;
            if (isRemote)
            {
                files = new List<string>();
            }
            else if (src != null && !src.IsRemote && !string.IsNullOrEmpty(src.OriginalPath)
                && fileExists(src.OriginalPath))
            {
                files = new List<string> { src.OriginalPath };
            }
            else
            {
                // A null loadedFiles counts as empty, and the surviving paths keep their original
                // order.
                files = (loadedFiles ?? Enumerable.Empty<string>()).Where(fileExists).ToList();
            }

            if (files.Count == 0 && !hasData)
            {
                return null;
            }

            return files;
        }

        /// <summary>
        /// Rebuilds a local SourceInfo only when exactly one file was restored; any other count
        /// leaves doc.SourceInfo untouched.
        /// </summary>
        private static void RestoreSingleFileSourceInfo(DocumentViewModel doc, string[] files)
        {
            if (files.Length != 1)
            {
                return;
            }

            var path = files[0];
            var fileName = Path.GetFileName(path);
            // When the name ends with this suffix, SaveFileName drops the last extension and
            // WasGzipped is set, so the save target is the unwrapped name.
            var gzipped = fileName.EndsWith(StringTable.gh(), StringComparison.OrdinalIgnoreCase);
            doc.SourceInfo = new DocumentSourceInfo
            {
                IsRemote = false,
                OriginalPath = path,
                SaveFileName = gzipped ? Path.GetFileNameWithoutExtension(fileName) : fileName,
                WasGzipped = gzipped,
                Directory = Path.GetDirectoryName(path) ?? StringTable.al()
            };
        }

        /// <summary>
        /// RibbonPreviewKeyDown has to see every key, because it also disarms the lone-Alt toggle
        /// on any non-Alt key. In ribbon keyboard mode it takes Escape, so a tab drag is cancelled
        /// by Escape only outside that mode.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, WpfKeyEventArgs e)
        {
            if (RibbonPreviewKeyDown(e))
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && _isDraggingTab)
            {
                CancelTabDrag();
                e.Handled = true;
                return;
            }

            // Matches exactly Ctrl+V, so Ctrl+Shift+V is not taken. When no message can be pasted
            // the key is left unhandled for the focused control's own paste.
            if (e.Key == Key.V
                && Keyboard.Modifiers == ModifierKeys.Control
                && CanPasteHl7Message())
            {
                PasteMessage_Click(sender, e);
                e.Handled = true;
            }
        }

        private void CloseActiveDocumentRecentSearches()
        {
            // Takes the first DocumentView found under DocumentTabs as the active one; if none is
            // in the tree, nothing happens.
            var documentView = FindVisualChild<DocumentView>(DocumentTabs);
            documentView?.CloseRecentSearchesPopup();
        }

        // Finds the first descendant of type T in the visual tree, depth-first.
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            // A null parent yields null, which also ends the recursion.
            if (parent == null)
                return null;

            // Depth-first pre-order: a matching child wins over its own descendants, and an
            // earlier sibling's whole subtree is searched before the next sibling.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                {
                    return typed;
                }

                var found = FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }

            return null;
        }

        // Re-runs the active document view's color rendering once the syntax
        // highlight suppression lifts. Run on the Dispatcher rather than
        // synchronously so the visual-tree walk does not add weight to the
        // caller itself.
        public void RefreshActiveSyntaxHighlights()
        {
            // Loaded priority runs after pending layout and render work, so the DocumentView is
            // looked up only once that work has finished.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
            {
                var documentView = FindVisualChild<DocumentView>(DocumentTabs);
                documentView?.RefreshSyntaxHighlights();
            }));
        }

        private void InitializeRibbon()
        {
            _ribbonTab = RibbonHomeTab;
            // Any property change on the view model queues an update, since several ribbon buttons
            // depend on it.
            _vm.PropertyChanged += (_, _) => QueueRibbonStateUpdate();
            _vm.Documents.CollectionChanged += (_, _) => QueueRibbonStateUpdate();
            _ribbonRequery = (_, _) => QueueRibbonStateUpdate();
            CommandManager.RequerySuggested += _ribbonRequery;

            // On deactivation focus is not restored, because keyboard focus cannot move while the
            // window is inactive; a mouse press also disarms Alt, so Alt followed by a click does
            // not toggle the ribbon.
            Deactivated += (_, _) =>
            {
                _altAlone = false;
                LeaveRibbonKeyboard(false);
            };
            PreviewMouseDown += (_, _) =>
            {
                _altAlone = false;
                LeaveRibbonKeyboard(true);
            };
            PreviewKeyUp += RibbonPreviewKeyUp;

            // RibbonBody_ButtonClicked skips buttons with a context menu, so for these two, ribbon
            // keyboard mode ends when their menu closes.
            foreach (var button in new[] { AddFilesButton, RecentButton })
            {
                var menu = button.ContextMenu;
                if (menu != null)
                {
                    menu.Closed += (_, _) => LeaveRibbonKeyboard(true);
                }
            }

            // handledEventsToo is true, so clicks that buttons mark as handled still reach the
            // handler.
            RibbonBody.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(RibbonBody_ButtonClicked), true);
            ApplyRibbonLayout();
            UpdateRibbonState();
        }

        /// <summary>
        /// Collapses any number of calls before the dispatcher runs into one UpdateRibbonState.
        /// </summary>
        private void QueueRibbonStateUpdate()
        {
            if (_ribbonStateQueued)
            {
                return;
            }

            _ribbonStateQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
            {
                // The flag is cleared before the update, so a change raised during the update
                // queues another pass.
                _ribbonStateQueued = false;
                UpdateRibbonState();
            }));
        }

        private void UpdateRibbonState()
        {
            try
            {
                foreach (var doc in _vm.Documents)
                {
                    // HashSet.Add returns false for a document already watched, which prevents
                    // double subscription.
                    if (_ribbonWatched.Add(doc))
                    {
                        doc.PropertyChanged += RibbonDocument_PropertyChanged;
                    }
                }

                // ToList snapshots the stale documents, since removing from the set while still
                // enumerating it would throw.
                foreach (var doc in _ribbonWatched.Where(d => !_vm.Documents.Contains(d)).ToList())
                {
                    doc.PropertyChanged -= RibbonDocument_PropertyChanged;
                    _ribbonWatched.Remove(doc);
                }

                var active = _vm.ActiveDocument;
                var hasData = active?.HasData ?? false;
                var busy = active?.IsBusy ?? false;

                NewButton.IsEnabled = _vm.HasDocuments && _vm.CanAddNewTab;
                // Save needs a save target and no busy state, Save As only data; Receive stays
                // enabled even with no documents.
                SaveButton.IsEnabled = active?.CanSave == true && !busy;
                SaveAsButton.IsEnabled = hasData && !busy;
                RecentButton.IsEnabled = _recentFilesService.HasRecentFiles || _recentFoldersService.HasRecentFolders;
                // The separator appears only when both recent files and recent folders exist.
                RecentSeparator.Visibility = _recentFilesService.HasRecentFiles && _recentFoldersService.HasRecentFolders
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                PasteButton.IsEnabled = active?.CanPaste ?? false;
                RemovePhiButton.IsEnabled = hasData && !busy;
                ClearTabDataButton.IsEnabled = hasData && !busy;
                AdvancedSearchButton.IsEnabled = hasData;
                SendButton.IsEnabled = hasData;
                ReceiveButton.IsEnabled = true;
                BidirectionalButton.IsEnabled = hasData;
                GraphButton.IsEnabled = hasData;
                StatsButton.IsEnabled = hasData;
                Hl7StructureButton.IsEnabled = hasData;

                // Three tabs with only one holding loaded data enable Compare Messages if any tab
                // is selectable, but not Compare Structure, which needs two loaded documents.
                var enoughTabs = _vm.Documents.Count >= 2;
                var selectable = _vm.Documents.Count(IsSelectableDocument);
                CompareMessagesButton.IsEnabled = enoughTabs && selectable >= 1;
                CompareStructureButton.IsEnabled = _vm.Documents.Count(HasLoadedData) >= 2;
            }
            catch (Exception ex)
            {
                // After the first failure is logged, later failures stay silent and the buttons
                // keep their last states.
                if (!_ribbonStateFailureLogged)
                {
                    _ribbonStateFailureLogged = true;
                    AppLogger.Warn(StringTable.aXO() + AppLogger.Describe(ex));
                }
            }
        }

        private RadioButton[] RibbonTabsInOrder()
        {
            // This order defines Left/Right movement and the wraparound between tabs.
            return new[] { RibbonHomeTab, RibbonAnalyzeTab, RibbonToolsTab, RibbonHelpTab };
        }

        private static Key RealKey(WpfKeyEventArgs e)
        {
            // While Alt is held, and for F10, WPF reports Key.System and puts the real key in
            // SystemKey.
            return e.Key != Key.System ? e.Key : e.SystemKey;
        }

        private void RibbonPreviewKeyUp(object sender, WpfKeyEventArgs e)
        {
            var key = RealKey(e);
            // Acts only when Alt is released with nothing else pressed since Alt went down; the
            // release is marked handled.
            if (key is not (Key.LeftAlt or Key.RightAlt) || !_altAlone)
            {
                return;
            }

            _altAlone = false;
            if (_ribbonKeyboard)
            {
                LeaveRibbonKeyboard(true);
            }
            else
            {
                EnterRibbonKeyboard();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Returns true when the key was consumed by ribbon navigation, so the caller stops
        /// handling it.
        /// </summary>
        private bool RibbonPreviewKeyDown(WpfKeyEventArgs e)
        {
            var key = RealKey(e);
            if (key is Key.LeftAlt or Key.RightAlt)
            {
                // An auto-repeat Alt leaves the armed state as it is; Alt itself always passes
                // through unhandled.
                if (!e.IsRepeat)
                {
                    _altAlone = true;
                }

                return false;
            }

            _altAlone = false;

            // F10 alone or Alt+F10 toggles the mode; Shift+F10 or Ctrl+F10 do not.
            if (key == Key.F10 && (Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Alt))
            {
                if (_ribbonKeyboard)
                {
                    LeaveRibbonKeyboard(true);
                }
                else
                {
                    EnterRibbonKeyboard();
                }

                return true;
            }

            // Outside ribbon keyboard mode every remaining key passes through.
            if (!_ribbonKeyboard)
            {
                return false;
            }

            var focused = FocusManager.GetFocusedElement(this) as DependencyObject;
            var tabs = RibbonTabsInOrder();
            // Separates the tab row from the command area, since each key does something different
            // in each.
            var onTab = focused is RadioButton tab && Array.IndexOf(tabs, tab) >= 0;
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            switch (key)
            {
                // Escape steps out one level: from a command back to the tabs, from a tab out of
                // the mode.
                case Key.Escape:
                    if (onTab)
                    {
                        LeaveRibbonKeyboard(true);
                    }
                    else
                    {
                        BackToRibbonTabs();
                    }

                    return true;

                case Key.Left:
                case Key.Right:
                    if (onTab)
                    {
                        ChooseRibbonTabFromKeyboard(key == Key.Right ? 1 : -1);
                    }
                    else
                    {
                        MoveAmongRibbonCommands(focused, key == Key.Right ? 1 : -1);
                    }

                    return true;

                // On a tab, Tab enters the commands and Shift+Tab is swallowed, so focus stays on
                // the tab row.
                case Key.Tab:
                    if (onTab)
                    {
                        if (!shift)
                        {
                            IntoRibbonCommands();
                        }
                    }
                    else
                    {
                        MoveAmongRibbonCommands(focused, shift ? -1 : 1);
                    }

                    return true;

                case Key.Enter:
                case Key.Space:
                    // On a command, Enter and Space are left unhandled so the focused button
                    // activates normally.
                    if (!onTab)
                    {
                        return false;
                    }

                    IntoRibbonCommands();
                    return true;

                case Key.Down:
                case Key.Up:
                    if (onTab)
                    {
                        if (key == Key.Up)
                        {
                            return false;
                        }

                        IntoRibbonCommands();
                        return true;
                    }

                    // When no command lies in that direction, Up returns to the tab row, while
                    // Down just stays put.
                    if (!MoveUpOrDownAmongRibbonCommands(focused, key == Key.Down ? 1 : -1) && key == Key.Up)
                    {
                        BackToRibbonTabs();
                    }

                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Remembers the current focus first, then makes the ribbon focusable, because focusing a
        /// tab needs Focusable set.
        /// </summary>
        private void EnterRibbonKeyboard()
        {
            if (_ribbonKeyboard)
            {
                return;
            }

            _focusBeforeRibbon = FocusManager.GetFocusedElement(this);
            _ribbonKeyboard = true;
            SetRibbonFocusable(true);
            FocusRibbonElement(_ribbonTab ?? RibbonHomeTab);
        }

        private void LeaveRibbonKeyboard(bool restoreFocus)
        {
            if (!_ribbonKeyboard)
            {
                return;
            }

            _ribbonKeyboard = false;
            var previous = _focusBeforeRibbon;
            _focusBeforeRibbon = null;
            if (restoreFocus)
            {
                // Focus falls back to the window when the remembered element is inside the ribbon
                // or is not a DependencyObject.
                var target = previous is DependencyObject element && !IsInRibbon(element)
                    ? previous
                    : (IInputElement)this;
                FocusRibbonElement(target);
            }

            // Focus is moved before focusability is cleared, so it is not left on an element that
            // just stopped being focusable.
            SetRibbonFocusable(false);
        }

        private void RibbonBody_ButtonClicked(object sender, RoutedEventArgs e)
        {
            // Only plain command buttons end the mode here; buttons with a context menu end it
            // when the menu closes.
            if (_ribbonKeyboard && e.OriginalSource is Button button && button.ContextMenu == null)
            {
                LeaveRibbonKeyboard(true);
            }
        }

        /// <summary>
        /// Keyboard focus moves only while the window is active, but logical focus is always set,
        /// so it takes effect when the window is activated again.
        /// </summary>
        private void FocusRibbonElement(IInputElement element)
        {
            if (element is UIElement uiElement && IsActive)
            {
                uiElement.Focus();
            }

            FocusManager.SetFocusedElement(this, element);
        }

        private void SetRibbonFocusable(bool on)
        {
            var elements = new List<UIElement>(RibbonTabsInOrder()) { RibbonCollapseButton };
            elements.AddRange(RibbonCommandButtons(RibbonBody));
            foreach (var element in elements)
            {
                if (on)
                {
                    element.Focusable = true;
                }
                else
                {
                    // ClearValue rather than false, so each element gets back its XAML or style
                    // default.
                    element.ClearValue(UIElement.FocusableProperty);
                }
            }
        }

        private void ChooseRibbonTabFromKeyboard(int step)
        {
            var tabs = RibbonTabsInOrder();
            var index = Array.IndexOf(tabs, _ribbonTab ?? RibbonHomeTab);
            // Wraps around four tabs: Home with step -1 gives (0 - 1 + 4) % 4 = 3, the Help tab,
            // and Help with step +1 gives 0. An unknown current tab counts as index 0.
            var tab = tabs[((index < 0 ? 0 : index) + step + tabs.Length) % tabs.Length];
            _ribbonTab = tab;
            if (tab == RibbonHelpTab)
            {
                UpdateRegisterButton();
            }

            ApplyRibbonLayout();
            FocusRibbonElement(tab);
        }

        /// <summary>
        /// Expands a collapsed ribbon, then forces layout so the shown commands are up to date
        /// before the first is picked; with no command shown, focus stays where it was.
        /// </summary>
        private void IntoRibbonCommands()
        {
            if (_ribbonCollapsed)
            {
                SetRibbonCollapsed(false);
            }

            UpdateLayout();
            var first = ShownRibbonCommands().FirstOrDefault();
            if (first != null)
            {
                FocusRibbonElement(first);
            }
        }

        private void BackToRibbonTabs()
        {
            FocusRibbonElement(_ribbonTab ?? RibbonHomeTab);
        }
    }
}
