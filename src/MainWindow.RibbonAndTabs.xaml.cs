/*
 * Runs the main window's ribbon and document-tab commands. It keeps the collapsible ribbon's
 * layout, its saved collapse state and keyboard focus movement in step, and sends each ribbon
 * action to the active DocumentViewModel held in _vm. Import handlers collect one shared
 * date-shift answer through a per-file callback and convert it to seconds. They pass NUL-joined
 * paths to a command run on _vm.RemoteDatabase, then reload the document and save settings.
 * Closing a tab goes through a confirmation that may start a save and put off the close through
 * _pendingCloseAfterSave. Structure commands reuse a per-document cached structure state, fall
 * back to stored metadata or a compare tab, and let a compare tab hand control back to its source
 * document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Input;using System.Windows.Media;
using System.Windows.Threading;using WelviRo.Properties;
using Microsoft.Win32;
using App.Diagnostics;

namespace WelviRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The home command buttons currently on screen, in visual (left-to-right, top-to-bottom)
        /// order.
        /// </summary>
        private List<Button> ShownRibbonCommands()
        {
            // Picks the first ribbon panel whose Visibility is Visible; ApplyRibbonLayout leaves
            // at most one such panel, the one for _ribbonTab. While the ribbon is collapsed that
            // panel keeps Visibility.Visible, but its buttons report IsVisible false, so the list
            // comes back empty.
            var active = new FrameworkElement?[]
            {
                RibbonHomePanel, RibbonAnalyzePanel, RibbonToolsPanel, RibbonHelpPanel,
            }.FirstOrDefault(p => p is { Visibility: Visibility.Visible });
            if (active is null) return [];

            // Sorting by X then Y walks the panel column by column. Buttons at (0,0), (0,30) and
            // (80,0) come out in that order, so buttons stacked in one column come before the next
            // column. Buttons whose IsVisible is false are dropped before their positions are
            // measured.
            return RibbonCommandButtons(active)
                .Where(b => b.IsVisible)
                .Select(b => (Button: b, Origin: b.TransformToAncestor(active).Transform(new Point(0, 0))))
                .OrderBy(c => c.Origin.X)
                .ThenBy(c => c.Origin.Y)
                .Select(c => c.Button)
                .ToList();
        }

        /// <summary>
        /// Moves keyboard focus to the next or previous command in the active ribbon
        /// group, wrapping at either end. Unlike arrow-key traversal, this never lands on
        /// the ribbon tab, which is a <see cref="RadioButton"/> rather than a command.
        /// </summary>
        private void MoveAmongRibbonCommands(DependencyObject focused, int step)
        {
            var commands = ShownRibbonCommands();
            if (commands.Count == 0) return;

            // A focused element that is not one of the listed buttons gets index -1, which lands
            // on the first command.
            var index = focused is Button current ? commands.IndexOf(current) : -1;
            // Adding the count before the modulo keeps a backward step from going negative. With 5
            // commands, index 0 and step -1 give (0 - 1 + 5) % 5 = 4, the last command; index 4
            // and step +1 give (4 + 1 + 5) % 5 = 0.
            var target = commands[index < 0 ? 0 : (index + step + commands.Count) % commands.Count];
            FocusRibbonElement(target);
        }

        /// <summary>
        /// Up/Down move focus to the nearest visible command straight above or below the
        /// focused one within the active ribbon group.
        /// </summary>
        private bool MoveUpOrDownAmongRibbonCommands(DependencyObject focused, int step)
        {
            // Returning false reports that focus did not move; this happens when the focused
            // element is not a visible button.
            if (focused is not Button current || !current.IsVisible) return false;

            // Uses the same panel choice as ShownRibbonCommands. Bounds are measured relative to
            // this panel, so every button shares one coordinate space.
            var active = new FrameworkElement?[]
            {
                RibbonHomePanel, RibbonAnalyzePanel, RibbonToolsPanel, RibbonHelpPanel,
            }.FirstOrDefault(p => p is { Visibility: Visibility.Visible });
            if (active is null) return false;

            Rect BoundsOf(FrameworkElement element) =>
                element.TransformToAncestor(active).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

            var currentBounds = BoundsOf(current);
            // A candidate must overlap the current button horizontally. It must also lie wholly
            // above it for a negative step, or wholly below it otherwise. The smallest vertical
            // gap wins: if the current button spans y 40 to 70, candidates at y 0 to 30 and 10 to
            // 38 give gaps 10 and 2 for Up, so the second one is chosen.
            var target = ShownRibbonCommands()
                .Where(b => b != current)
                .Select(b => (Button: b, Bounds: BoundsOf(b)))
                .Where(c => c.Bounds.Left < currentBounds.Right && c.Bounds.Right > currentBounds.Left)
                .Where(c => step < 0 ? c.Bounds.Bottom <= currentBounds.Top : c.Bounds.Top >= currentBounds.Bottom)
                .OrderBy(c => step < 0 ? currentBounds.Top - c.Bounds.Bottom : c.Bounds.Top - currentBounds.Bottom)
                .Select(c => c.Button)
                .FirstOrDefault();
            // When no button lies above or below in the same column, focus stays where it is and
            // the method returns false.
            if (target is null) return false;

            FocusRibbonElement(target);
            return true;
        }

        private void RibbonDocument_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Recorded batches queue one dispatcher pass instead of running 
            // identical ribbon commands once per document property notification.
            QueueRibbonStateUpdate();
        }
        #region Ribbon

        private void UpdateRegisterButton()
        {
            try
            {
                // A registered license hides the Register button, and any other license type shows
                // it. A failure while reading the license is logged and leaves the button's
                // visibility unchanged.
                var license = App.LicenseService.GetLicense();
                bool isRegistered = license.Type == LicenseType.Registered;
                RegisterButton.Visibility = isRegistered ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Could not update the registration state: " + AppLogger.Describe(ex));
            }
        }
        
        private void ApplyRibbonLayout()
        {
            bool collapsed = _ribbonCollapsed;
            bool showBody = !collapsed;
            // While collapsed the strip is the ribbon itself: it keeps the rounded
            // corners with a shadow beneath, and an edge on every side but the
            // bottom. Expanded, the strip joins the body flush over the tabs.
            RibbonBody.Visibility = showBody ? Visibility.Visible : Visibility.Collapsed;
            bool shadowed = collapsed;
            RibbonStrip.BorderThickness = new Thickness(1, 1, 1, shadowed ? 1 : 0);
            RibbonStrip.CornerRadius = shadowed ? new CornerRadius(8) : new CornerRadius(8, 8, 0, 0);
            ShadowBorder.SetShadowBottom(RibbonStrip, shadowed);
            // Open: up chevron to collapse; collapsed: down chevron to show the ribbon.
            RibbonCollapseButton.Content = collapsed ? ShellGlyphs.ChevronDown : ShellGlyphs.ChevronUp;
            // The same text serves as the tooltip and the automation name, so assistive tools name
            // the action the button will perform next.
            var ribbonToggle = collapsed ? Strings.ShowTheRibbon : Strings.HideTheRibbon;
            RibbonCollapseButton.ToolTip = ribbonToggle;
            AutomationProperties.SetName(RibbonCollapseButton, ribbonToggle);
            // Pairs each tab with its panel. The current tab's panel is made visible even while
            // collapsed, but the tab is shown checked only while the body is showing, so a
            // collapsed ribbon displays no selected tab.
            foreach (var (tab, panel) in new[]
            {
                (RibbonHomeTab, (FrameworkElement)RibbonHomePanel),
                (RibbonAnalyzeTab, RibbonAnalyzePanel),
                (RibbonToolsTab, RibbonToolsPanel),
                (RibbonHelpTab, RibbonHelpPanel),
            })
            {
                bool current = tab == _ribbonTab;
                tab.IsChecked = current && showBody;
                panel.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SetRibbonCollapsed(bool collapsed)
        {
            // The field and the layout change before the save is attempted. A settings failure
            // therefore still leaves the ribbon in the requested state and only loses the saved
            // value.
            _ribbonCollapsed = collapsed;
            ApplyRibbonLayout();
            try
            {
                var settings = App.SettingsService.Load();
                // Writes settings only when the stored value differs, so repeated calls with the
                // same state do not save again.
                if (settings.RibbonCollapsed != collapsed)
                {
                    settings.RibbonCollapsed = collapsed;
                    App.SettingsService.Save(settings);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Could not save the ribbon state: " + AppLogger.Describe(ex));
            }
        }
        
        private bool IsInRibbon(DependencyObject? element)
        {
            // Walks up from the element until it reaches the ribbon strip, the ribbon body or the
            // root. Visuals and 3D visuals use the visual tree; other objects, such as content
            // elements inside text, have no visual parent and use the logical tree instead.
            while (element != null)
            {
                if (ReferenceEquals(element, RibbonStrip) || ReferenceEquals(element, RibbonBody)) return true;
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            return false;
        }
        
        private void Ribbon_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the first press of a click records the state. The second press of a
            // double-click has ClickCount 2, so the value captured before the first click expanded
            // the ribbon is kept.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
                _ribbonHiddenAtFirstPress = _ribbonCollapsed;
            CloseActiveDocumentRecentSearches();
        }

        private void RibbonTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton button) return;
            // The clicked tab becomes current before the layout runs, so its panel is the one
            // shown.
            _ribbonTab = button;
            // Opening the Help tab refreshes the Register button each time, which picks up any
            // license change made since the last visit.
            if (button == RibbonHelpTab) UpdateRegisterButton();
            // Selecting a tab while collapsed expands the ribbon again.
            if (_ribbonCollapsed) SetRibbonCollapsed(false);
            else ApplyRibbonLayout();
        }

        private void RibbonTab_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (sender is RadioButton button) _ribbonTab = button;
            // Trace with a collapsed ribbon: the first press records true and RibbonTab_Click
            // expands the ribbon. This handler then only reapplies the layout, so the ribbon stays
            // open. With the ribbon already open the flag is false, and the double-click toggles
            // it to collapsed.
            if (_ribbonHiddenAtFirstPress)
            {
                // The first click of the pair already revealed the body.
                ApplyRibbonLayout();
            }
            else
                SetRibbonCollapsed(!_ribbonCollapsed);
            // Marking the event handled stops the double-click from reaching further handlers of
            // this routed event.
            e.Handled = true;
        }

        private void RibbonCollapse_Click(object sender, RoutedEventArgs e) => SetRibbonCollapsed(!_ribbonCollapsed);

        private void RibbonDropDown_Click(object sender, RoutedEventArgs e)
        {
            // Only a button that carries a context menu opens anything. The menu is anchored below
            // that button rather than at the mouse pointer.
            if (sender is not Button { ContextMenu: { } menu } button) return;
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        #endregion

        #region Actions

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            // Nothing opens unless there is an active document with messages to send.
            if (doc == null || !doc.HasData || doc.IsBusy) return;
            await ShowSendWindowAsync(doc, TransmissionMode.Send);
        }

        private async void Bidirectional_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            if (doc == null || !doc.HasData || doc.IsBusy) return;
            await ShowSendWindowAsync(doc, TransmissionMode.Bidirectional);
        }

        // The exchange mode hands back the store of the responses, which opens as a new tab.
        private async Task ShowSendWindowAsync(DocumentViewModel doc, TransmissionMode mode)
        {
            long total = await doc.CountAllMessagesAsync(default(System.Threading.CancellationToken));
            var dialog = new SendWindow(doc.Repository, SelectedMessageIdsOf(doc), total, doc,
                doc.ShownMessageCount, mode) { Owner = this };
            dialog.ShowDialog();
            if (dialog.ResultDatabasePath != null)
                await OpenStoreAsTabAsync(dialog.ResultDatabasePath);
        }

        // Opens a database another window filled, as session restore reattaches one.
        private async Task OpenStoreAsTabAsync(string databasePath)
        {
            var doc = _vm.CreateDocumentFromExistingDatabase(databasePath);
            ApplyUserSettings(doc);
            await doc.AttachToExistingDatabaseAsync(Path.GetFileNameWithoutExtension(databasePath));
        }

        /// <summary>
        /// Runs the matching click handler on the UI dispatcher. The returned task completes at the
        /// handler's first await, before the window opens.
        /// </summary>
        private Task OpenTransmissionWindowAsync(TransmissionMode mode) => mode switch
        {
            TransmissionMode.Send => Dispatcher.InvokeAsync(() => Send_Click(this, new RoutedEventArgs())).Task,
            TransmissionMode.Bidirectional => Dispatcher.InvokeAsync(() => Bidirectional_Click(this, new RoutedEventArgs())).Task,
            _ => Task.CompletedTask
        };
        
        private IReadOnlyList<long> SelectedMessageIdsOf(DocumentViewModel doc)
        {
            // Asks the first DocumentView found under the tabs for its multi-selection. Without
            // such a view the list is empty.
            var ids = FindVisualChild<DocumentView>(DocumentTabs)?.SelectedMessageIds(doc)
                      ?? Array.Empty<long>();
            // With no multi-selection, the single selected row is used instead, so a selected row
            // always yields at least one id. With neither, the list is empty.
            if (ids.Count == 0 && doc.SelectedRow is { } selected)
                ids = [selected.Id];
            return ids;
        }

        private async void Receive_Click(object sender, RoutedEventArgs e)
        {
            // ReceiveWindow reports its result through DialogResult, so it is shown as a dialog.
            var dialog = new ReceiveWindow { Owner = this };
            if (dialog.ShowDialog() == true && dialog.ResultDatabasePath != null)
                await OpenStoreAsTabAsync(dialog.ResultDatabasePath);
        }
        
        private bool CanPasteHl7Message()
        {
            var doc = _vm.ActiveDocument;
            // Paste is offered only when the active document accepts pastes and the clipboard text
            // contains the start of an HL7 message.
            return doc is { CanPaste: true } &&
                   Hl7Parser.ContainsMessageStart(ClipboardHelper.TryGetText());
        }

        private void NewDocument_Click(object sender, RoutedEventArgs e)
        {
            CreateNewEmptyDocument(switchToMainView: true);
        }

        private void NewTab_Click(object sender, RoutedEventArgs e)
        {
            CreateNewEmptyDocument(switchToMainView: false);
        }

        private void CreateNewEmptyDocument(bool switchToMainView = false,
                                            string title = "New Document")
            => CreateDocument(title, hideEmptyState: switchToMainView);

        private void ApplyUserSettings(DocumentViewModel doc)
        {
            // Apply persisted settings to new documents
            var settings = App.SettingsService.Load();
            // Only the view mode and the visibility of empty fields come from settings; every
            // other document property keeps its default.
            doc.Hl7ViewMode = settings.Hl7ViewMode;
            doc.ShowEmptyFields = settings.ShowEmptyFields;
        }

        /// <summary>
        /// Pastes the HL7 messages on the clipboard into the active document when it accepts a
        /// paste; text without a message start only sets the status line.
        /// </summary>
        private async void PasteMessage_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            if (doc is null || !doc.CanPaste) return;

            string? clipboardText = ClipboardHelper.TryGetText();
            if (!Hl7Parser.ContainsMessageStart(clipboardText))
            {
                doc.StatusText = Strings.DataCol_Paste_NoMessages;
                return;
            }

            await doc.PasteMessagesFromText(clipboardText);
        }

        /// <summary>Ribbon entry point (File ▸ Open ▸ Open Local Files).</summary>
        public void TriggerOpenLocalFiles() => _ = AddLocalFilesAsync();

        /// <summary>Ribbon entry point (File ▸ Open ▸ Connect to Remote ▸ Import from a remote server).</summary>
        public void TriggerConnectRemote() => _ = AddRemoteFilesAsync();

        /// <summary>HL7 Local Files dialog, button-less: Add opens the native file picker.</summary>
        private Task AddLocalFilesAsync() => AddFilesAsync();
        
        private bool HasSufficientSpace(string databasePath, string[] files, out string error)
        {
            error = string.Empty;
            // Sizes are summed in a double. A file whose length cannot be read adds nothing to the
            // total.
            double totalFileBytes = 0;
            foreach (var file in files)
            {
                try { totalFileBytes += new FileInfo(file).Length; }
                catch { }
            }
            // The import needs twice the files' combined size: 1.5 GB of files need 3 GB free.
            var required = (long)Math.Ceiling(totalFileBytes * 2);
            var root = Path.GetPathRoot(databasePath);
            // A relative path has an empty root, so the root of the current directory is used
            // instead.
            if (string.IsNullOrWhiteSpace(root)) root = Path.GetPathRoot(Environment.CurrentDirectory);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) { error = "Could not find the database drive"; return false; }
            var drive = new DriveInfo(root);
            var available = drive.AvailableFreeSpace;
            var total = drive.TotalSize;
            // Rejects the import when more space is needed than is free, or when less than 10% of
            // the drive would be left. Example: a 100 GB drive with 15 GB free and 3 GB of files
            // needs 6 GB, leaves 9 GB, which is 9%, so it is rejected and the message reports 6 GB
            // and 9 GB.
            var remaining = available - required;
            // A drive that reports a total size of zero counts as fully free, which avoids
            // dividing by zero.
            var fraction = total == 0 ? 1d : (double)remaining / total;
            if (remaining < 0 || fraction < 0.1)
            {
                error = $"The files require {FormatBytes(required)}, but only {FormatBytes(Math.Max(remaining, 0))} remains at {fraction:P1} of the drive";
                return false;
            }
            return true;
        }

        private static string FormatBytes(long bytes)
        {
            string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
            double number = bytes; var scale = 0;
            // Divides by 1024 until the number drops below 1024 or reaches TB, keeping at most two
            // decimals. For example, 1536 gives "1.5 KB", 1500000 gives "1.43 MB", and 5120 TB
            // stays "5120 TB".
            while (number >= 1024 && scale < suffixes.Length - 1) { number /= 1024; scale++; }
            return $"{number:0.##} {suffixes[scale]}";
        }
        #endregion
        

        #region Document events
        private bool ConfirmCloseDocument(DocumentViewModel doc)
        {
            // Unmodified documents close without a prompt.
            if (!doc.IsModified) return true;
            // Clears any earlier pending-close mark first, so only the answer given now decides
            // whether a later save closes the tab.
            _pendingCloseAfterSave.Remove(doc);
            var result = MessageBox.Show(this,
                $"Do you want to save the changes you made to {doc.Title}?",
                "WelviRo", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            switch (result)
            {
                // Yes marks the document and returns false, so the caller does not close it yet.
                // The document is made active before a save handler is called, as SaveTab_Click
                // also does, and CloseDocumentIfPendingSave closes it afterwards. When neither
                // saving in place nor saving under a new name applies, no save runs and the tab
                // stays open and marked.
                case MessageBoxResult.Yes:
                    _pendingCloseAfterSave.Add(doc);
                    _vm.ActiveDocument = doc;
                    if (doc.CanSave) Save_Click(this, new RoutedEventArgs());
                    else if (doc.HasData) SaveAs_Click(this, new RoutedEventArgs());
                    return false;
                case MessageBoxResult.No:
                    return true;
                // Cancel, or closing the box, keeps the tab open.
                default:
                    return false;
            }
        }

        private void CloseDocumentIfPendingSave(DocumentViewModel doc)
        {
            // Closes only documents that are still marked. Remove returns false for any other
            // document, which stays open.
            if (_pendingCloseAfterSave.Remove(doc)) _vm.CloseDocument(doc);
        }

        private bool ConfirmCloseMultipleDocuments(IReadOnlyList<DocumentViewModel> docs)
        {
            // A single modified document gets the per-document prompt, with its save-then-close
            // path. Several share one prompt in which only No allows closing; Yes and Cancel both
            // leave every tab open.
            var modifiedDocs = docs.Where(d => d.IsModified).ToList();
            if (modifiedDocs.Count == 0) return true;
            if (modifiedDocs.Count == 1) return ConfirmCloseDocument(modifiedDocs[0]);
            
            var result = MessageBox.Show(this,
                $"{modifiedDocs.Count} {(modifiedDocs.Count == 1 ? "tab has" : "tabs have")} unsaved changes. Do you want to save your changes before closing?",
                "WelviRo", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            
            return result switch
            {
                MessageBoxResult.Yes => false,
                MessageBoxResult.No => true,
                _ => false
            };
        }

        private void SaveTab_Click(object sender, RoutedEventArgs e)
        {
            // The tab's button carries its document in Tag. The document is made active, then
            // saved in place when possible, or saved under a new name if it holds data.
            if (sender is Button { Tag: DocumentViewModel doc })
            {
                _vm.ActiveDocument = doc;
                if (doc.CanSave) Save_Click(sender, e);
                else if (doc.HasData) SaveAs_Click(sender, e);
            }
        }

        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: DocumentViewModel doc } && ConfirmCloseDocument(doc))
                _vm.CloseDocument(doc);
        }

        private void RefreshTab_Click(object sender, RoutedEventArgs e)
        {
            // The refresh task is not awaited, so the click returns at once.
            if (sender is Button { Tag: DocumentViewModel doc })
                RefreshRemoteTabAsync(doc);
        }

        private DocumentViewModel? GetDocumentFromContextMenu(object sender)
        {
            // Resolves only an item placed directly in a context menu; the document comes from the
            // DataContext of the menu's placement target. Items in a submenu have a MenuItem as
            // their parent and yield null.
            if (sender is MenuItem menuItem && menuItem.Parent is ContextMenu contextMenu &&
                contextMenu.PlacementTarget is FrameworkElement fe &&
                fe.DataContext is DocumentViewModel doc)
                return doc;
            return null;
        }

        private void RefreshTab_ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            var doc = GetDocumentFromContextMenu(sender);
            if (doc != null) RefreshRemoteTabAsync(doc);
        }

        private void CloseTab_ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            var doc = GetDocumentFromContextMenu(sender);
            if (doc != null && ConfirmCloseDocument(doc))
                _vm.CloseDocument(doc);
        }

        private void CloseOtherTabs_ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            if (GetDocumentFromContextMenu(sender) is not { } activeDoc) return;
            // Closes every open document except the one clicked, after a single combined
            // confirmation.
            var docsToClose = _vm.Documents.Where(d => d != activeDoc).ToList();
            if (ConfirmCloseMultipleDocuments(docsToClose))
            {
                foreach (var doc in docsToClose)
                    _vm.CloseDocument(doc);
            }
        }

        private void CloseAllTabs_ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            // All documents are confirmed together before CloseAllDocuments runs.
            if (ConfirmCloseMultipleDocuments(_vm.Documents.ToList()))
            {
                _vm.CloseAllDocuments();
            }
        }

        private async Task RefreshRemoteTabAsync(DocumentViewModel doc)
        {
            // Only the active document keeps its selected row id across the refresh; a background
            // tab refreshes with no row.
            await RefreshRemoteTabAsync(doc, doc == _vm.ActiveDocument ? doc.SelectedRow?.Id : null);
        }

        private void Stats_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            // Requires data in the active document. The profile window that follows is modeless.
            if (doc == null || !doc.HasData) return;
            
            // A selection made in the profile filters the document's message list.
            var profile = new FeedProfileViewModel(doc.Repository, doc.StatisticsCache, doc.ApplyStatisticsSelectionAsync);
            
            var window = new FeedProfileWindow(profile) { Owner = this };
            window.Show();
        }

        /// <summary>
        /// Shows the HL7 structure of the active document; the structure window is this version's
        /// field-filter window, so a field picked there filters the document as Field Filter does.
        /// </summary>
        private void Hl7Structure_Click(object sender, RoutedEventArgs e) => FieldFilter_Click(sender, e);

        private void FeedDefinitions_Click(object sender, RoutedEventArgs e)
        {
            new DefinitionsWindow(null) { Owner = this }.ShowDialog();
        }
        
        
        private void CompareMessages_Click(object sender, RoutedEventArgs e)
        {
            // Comparing needs at least two open documents, at least one of them with data.
            if (_vm.Documents.Count < 2 || !_vm.Documents.Any(d => d.HasData)) return;
            
            new CompareWindow(_vm, null, null) { Owner = this }.ShowDialog();
        }

        // This version compares structures in StructureCompareWindow: the source document against
        // the other open documents with data, each side as its selection or its whole list.
        internal Task OpenStructureCompareAsync(DocumentViewModel source,
                                               bool fromAMessage = false)
        {
            StructureCompareTab TabOf(DocumentViewModel d) => new()
            {
                Document = d, Selected = SelectedMessageRefsOf(d), ShownCount = d.ShownMessageCount, ListKind = d.ShownListKind,
            };
            var others = _vm.Documents.Where(d => d != source && d.HasData).Select(TabOf).ToList();
            var vm = new StructureCompareViewModel(TabOf(source), others, _vm.KeptStructureCompare);
            // An example's go-to opens its message in the side's tab; the last comparison is kept for the next one.
            vm.GoToRequested += async (_, view) => await GoToMessageAsync(
                view.CompareToSide ? vm.CompareToTab!.Document : vm.SourceTab.Document, view.Message!.Value.MessageId);
            var window = new StructureCompareWindow(vm) { Owner = this };
            window.Closed += (_, _) => _vm.KeptStructureCompare = vm.Session ?? _vm.KeptStructureCompare;
            window.Show();
            return Task.CompletedTask;
        }

        /// <summary>Whether the document that a structure tab refers to is still open.</summary>
        private bool KeptTabOpen(DocumentViewModel doc) =>
            _vm.Documents.Contains(doc) && !doc.IsDetached;

        /// <summary>
        /// Combines the messages generation, the list cache key and the selected message refs,
        /// joined by StructureCompareSession.JoinMessageIds, into a single state value.
        /// </summary>
        private StructureState StructureStateOf(DocumentViewModel doc) =>
            new() { Generation = doc.MessagesGeneration, ListKey = doc.BuildListCacheKey(),
                SelectionKey = StructureCompareSession.JoinMessageIds((IEnumerable<MessageRef>)SelectedMessageRefsOf(doc)) };
        #endregion
    }
}
