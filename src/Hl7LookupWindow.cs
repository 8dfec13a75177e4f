/*
 * A single-instance window for browsing the built-in reference. ShowSingleton and OpenOn either
 * bring the live window forward or create a new one. OnLoaded picks a version, awaits the
 * reference load behind a delayed loading overlay, then builds the view model and opens any target
 * held in _pending. After that, the code-behind forwards keys, mouse buttons and clicks to
 * view-model calls. It also reacts to view-model property changes by scrolling, resyncing the
 * version combo and placing the suggestion panel. Until the view model exists, most handlers do
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ApiPayloads;

namespace WelviRo;

public partial class Hl7LookupWindow : Window
{
    /// <summary>
    /// Shown both as footer text and as its tooltip, because the footer TextBlock trims with an
    /// ellipsis on narrow windows.
    /// </summary>
    internal const string SourcesLine = "Definitions from nHapi 3.2 (HL7 v2 models, MPL-2.0) and HL7 Terminology 7.4.0 (CC0). Built in: nothing is looked up online.";

    /// <summary>
    /// Used as the left and bottom page margin, and as the right margin before the vertical
    /// scrollbar's width is taken off it.
    /// </summary>
    private const double ContentInset = 20.0;

    /// <summary>
    /// Completed in OnLoaded's finally on every path, including a failed load or an exception, so
    /// awaiting Ready never hangs or faults; continuations run asynchronously rather than inline
    /// inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static Hl7LookupWindow? _instance;
    private readonly Func<string?> _loadVersion;
    private readonly Action<string> _saveVersion;
    /// <summary>
    /// A target waiting for the view model; it is set before Show or during loading, and OnLoaded
    /// consumes it once.
    /// </summary>
    private (Hl7LookupTarget Target, string DeclaredVersion)? _pending;
    private Hl7LookupViewModel? _vm;
    private DispatcherTimer? _loadingTimer;
    /// <summary>
    /// True only while SyncVersionCombo writes the selection, so VersionCombo_SelectionChanged does
    /// not echo it back as a SelectVersion call.
    /// </summary>
    private bool _syncingVersion;

    // Tests pass throwaway loaders so the live settings file is never read or written.
    internal Hl7LookupWindow(Func<string?>? loadVersion = null, Action<string>? saveVersion = null)
    {
        InitializeComponent();
        WindowHelper.Attach(this);
        _loadVersion = loadVersion ?? LoadVersionFromSettings;
        _saveVersion = saveVersion ?? SaveVersionToSettings;
        SourcesText.Text = SourcesLine;
        SourcesText.ToolTip = SourcesLine;
        Loaded += OnLoaded;
        // Cleared only if the static still points at this window, so a closing older window cannot
        // forget a newer one.
        Closed += (_, _) => { if (ReferenceEquals(_instance, this)) { _instance = null; } };
    }

    /// <summary>
    /// Completes when OnLoaded ends, whether or not the reference loaded.
    /// </summary>
    internal Task Ready => _ready.Task;

    internal Hl7LookupViewModel? ViewModel => _vm;

    /// <summary>
    /// A window is reused only once it has loaded; otherwise a new one owned by owner replaces the
    /// static reference.
    /// </summary>
    public static void ShowSingleton(Window owner)
    {
        var win = _instance;
        if (win is { IsLoaded: true })
        {
            BringForward(win);
            return;
        }
        _instance = new Hl7LookupWindow { Owner = owner };
        _instance.Show();
    }

    /// <summary>
    /// A loaded window navigates at once; a new one stores the target so OnLoaded can load that
    /// target's version first.
    /// </summary>
    public static void OpenOn(Window owner, Hl7LookupTarget target, string declaredVersion)
    {
        var win = _instance;
        if (win is { IsLoaded: true })
        {
            win.Navigate(target, declaredVersion);
            BringForward(win);
            return;
        }
        _instance = new Hl7LookupWindow { Owner = owner };
        // OnLoaded loads the declared version and then opens _pending.
        _instance._pending = (target, declaredVersion);
        _instance.Show();
    }

    private void Navigate(Hl7LookupTarget target, string declaredVersion)
    {
        if (_vm is not null)
        {
            _vm.OpenOn(target, declaredVersion);
            return;
        }
        // Reopened before the view model exists. Last one wins.
        _pending = (target, declaredVersion);
    }

    /// <summary>
    /// The window is restored from minimized before Activate, so it is visible once it takes focus.
    /// </summary>
    private static void BringForward(Window w)
    {
        if (w.WindowState == WindowState.Minimized)
        {
            w.WindowState = WindowState.Normal;
        }
        w.Activate();
    }

    /// <summary>
    /// The outer finally completes Ready; the inner catch turns any failure into the error overlay
    /// instead of letting async void rethrow.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.ApplyCurrentTitleBarTheme(this);
        try
        {
            try
            {
                // The overlay appears only if loading takes over 150 ms. For example, a 40 ms load
                // stops the timer before its first tick, so nothing flashes.
                _loadingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _loadingTimer.Tick += (_, _) => { _loadingTimer?.Stop(); LoadingOverlay.Visibility = Visibility.Visible; };
                _loadingTimer.Start();

                var lastVersion = SafeLoadVersion();
                // A pending target's declared version wins; otherwise the saved version is used,
                // or the default if none was saved or the read failed.
                var wanted = _pending is { } pending
                    ? Hl7Reference.ResolveVersion(pending.DeclaredVersion)
                    : lastVersion ?? Hl7Reference.DefaultVersion;

                var loaded = await Hl7Reference.EnsureLoadedAsync(wanted);

                // The overlay is hidden whether or not the tick already showed it.
                _loadingTimer.Stop();
                LoadingOverlay.Visibility = Visibility.Collapsed;

                // On failure _vm stays null, so the handlers that check it do nothing and Escape
                // simply closes the window.
                if (!loaded)
                {
                    ErrorText.Text = "The HL7 lookup reference table could not be loaded." + (Hl7Reference.LoadError is null ? "" : $"\n{Hl7Reference.LoadError}") + "\n\nRestart WelviRo. If the problem persists, reinstall it.";
                    ErrorOverlay.Visibility = Visibility.Visible;
                    return;
                }

                // PropertyChanged is subscribed before OpenOn, so version and page changes caused
                // by the pending target reach Vm_PropertyChanged.
                _vm = new Hl7LookupViewModel(lastVersion, _saveVersion);
                _vm.PropertyChanged += Vm_PropertyChanged;
                DataContext = _vm;

                if (_pending is (var target, var declared))
                {
                    _pending = null;
                    _vm.OpenOn(target, declared);
                }
                // Runs after any pending OpenOn, so the combo shows the final version even if no
                // Version change was raised.
                SyncVersionCombo();
                // Started without awaiting; OnLoaded does not wait for it.
                Hl7LookupSearch.WarmAsync();
                SearchBox.Focus();
            }
            catch (Exception ex)
            {
                // Ready still completes in the outer finally after this.
                AppLogger.Error("HL7 lookup window failed to load.", ex);
                _loadingTimer?.Stop();
                LoadingOverlay.Visibility = Visibility.Collapsed;
                ErrorText.Text = "The HL7 lookup could not be opened.\n" + ex.Message + "\n\nClose this window and try again.";
                ErrorOverlay.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _ready.TrySetResult();
        }
    }

    /// <summary>
    /// A failed preference read is logged and becomes null, so loading falls back to the default
    /// version.
    /// </summary>
    private string? SafeLoadVersion()
    {
        try { return _loadVersion(); }
        catch (Exception ex) { AppLogger.Warn("Could not read lookup version preference: " + AppLogger.Describe(ex)); return null; }
    }

    private static string? LoadVersionFromSettings() => App.SettingsService.Load().Hl7LookupVersion;

    /// <summary>
    /// The whole settings object is reloaded and saved with one field changed, so other settings
    /// keep their stored values.
    /// </summary>
    private static void SaveVersionToSettings(string version)
    {
        var settings = App.SettingsService.Load();
        settings.Hl7LookupVersion = version;
        App.SettingsService.Save(settings);
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Hl7LookupViewModel.Highlighted):
                if (_vm?.Highlighted is { } h)
                {
                    // Keeps the keyboard-highlighted suggestion visible in the list.
                    SuggestionList.ScrollIntoView(h);
                }
                break;
            case nameof(Hl7LookupViewModel.Version):
                SyncVersionCombo();
                break;
            case nameof(Hl7LookupViewModel.Page):
                PageScroller.ScrollToTop();
                break;
            case nameof(Hl7LookupViewModel.SuggestionsOpen):
                // The panel is placed against the search box's current position whenever it opens.
                PositionSuggestions();
                break;
            case nameof(Hl7LookupViewModel.Query):
                // When the box shows the vm's query, put the caret at its end.
                if (SearchBox.Text == _vm?.Query) { SearchBox.CaretIndex = SearchBox.Text.Length; }
                break;
        }
    }

    private void SyncVersionCombo()
    {
        if (_vm is null)
        {
            return;
        }
        // The flag is reset in finally, so an exception cannot leave selection changes ignored.
        _syncingVersion = true;
        try { VersionCombo.SelectedItem = _vm.Version; }
        finally { _syncingVersion = false; }
    }

    private void VersionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by SyncVersionCombo, made before the view model exists, that are not
        // strings, or that repeat the current version are ignored.
        if (_syncingVersion || _vm is null || VersionCombo.SelectedItem is not string version || version == _vm.Version)
        {
            return;
        }
        _vm.SelectVersion(version);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var empty = SearchBox.Text.Length == 0;
        SearchWatermark.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        SearchClearButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Handled in the preview phase so the view model gets these keys before the TextBox acts on
    /// them; PageUp and PageDown move five suggestions.
    /// </summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Down:
                _vm.MoveHighlight(1);
                e.Handled = true;
                break;
            case Key.Up:
                _vm.MoveHighlight(-1);
                e.Handled = true;
                break;
            case Key.PageDown:
                _vm.MoveHighlight(5);
                e.Handled = true;
                break;
            case Key.PageUp:
                _vm.MoveHighlight(-5);
                e.Handled = true;
                break;
            case Key.Enter:
                _vm.OpenHighlighted();
                e.Handled = true;
                break;
            case Key.Tab:
                // Tab is consumed only when CompleteHighlighted reports a completion; otherwise,
                // and with any modifier, normal focus movement happens.
                if (Keyboard.Modifiers == ModifierKeys.None && _vm.CompleteHighlighted())
                {
                    SearchBox.CaretIndex = SearchBox.Text.Length;
                    e.Handled = true;
                }
                break;
        }
    }

    private void SearchBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _vm?.ShowSuggestions();

    /// <summary>
    /// The box text updates through the Query binding; focus returns so typing can continue.
    /// </summary>
    private void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.Query = "";
        }
        SearchBox.Focus();
    }

    private void SearchBox_SizeChanged(object sender, SizeChangedEventArgs e) => PositionSuggestions();

    private void PositionSuggestions()
    {
        // TranslatePoint needs the box in the visual tree, so nothing is placed before it loads.
        if (!SearchBox.IsLoaded)
        {
            return;
        }
        // Pin the suggestion panel just below the search box, in Root's coordinates.
        var origin = SearchBox.TranslatePoint(new Point(0, 0), Root);
        // The panel spans all rows, aligned top-left, so its margin acts as a position. Example: a
        // box at X 80, Y 10 and 24 high gives left 80, top 38.
        SuggestionPanel.Margin = new Thickness(origin.X, origin.Y + SearchBox.ActualHeight + 4, 0, 0);
        SuggestionPanel.Width = SearchBox.ActualWidth;
    }

    private void Suggestion_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handled first so the ListBox never changes selection itself, because Highlighted is
        // bound one way from the view model; non-selectable suggestions do nothing.
        e.Handled = true;
        if (_vm is not null && sender is FrameworkElement { DataContext: Hl7LookupSuggestion s } && s.IsSelectable)
        {
            _vm.Open(s);
        }
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        // Hyperlink is a content element, hence FrameworkContentElement; links without a target do
        // nothing.
        if (_vm is not null && sender is FrameworkContentElement { DataContext: Hl7LookupLink link } && link.Target is { } target)
        {
            _vm.Navigate(target, link.OpensIn);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _vm?.Back();
    private void Forward_Click(object sender, RoutedEventArgs e) => _vm?.Forward();

    private void ShowInVersion_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the version string supplied by ShowInVersionTemplate.
        if (_vm is not null && sender is FrameworkElement { DataContext: string version })
        {
            _vm.SelectVersion(version);
        }
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        // Only structure pages can expand or collapse.
        if (_vm?.Page is Hl7LookupStructurePage sp)
        {
            sp.ExpandAll(true);
        }
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.Page is Hl7LookupStructurePage sp)
        {
            sp.ExpandAll(false);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void PageScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Ignores offset-only scrolling; only extent or viewport changes can show or hide the
        // scrollbar.
        if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0 && e.ViewportWidthChange == 0)
        {
            return;
        }
        // Example: ActualWidth 900 and ViewportWidth 883 give a 17 px scrollbar and a right margin
        // of 3; with no scrollbar it is 20.
        var scrollbar = PageScroller.ComputedVerticalScrollBarVisibility == Visibility.Visible
            ? Math.Max(0, PageScroller.ActualWidth - PageScroller.ViewportWidth)
            : 0;
        var right = Math.Max(0, ContentInset - scrollbar);
        // The 0.5 tolerance stops resetting an equal margin, which would trigger another layout
        // pass and another ScrollChanged.
        if (Math.Abs(PageContent.Margin.Right - right) > 0.5)
        {
            PageContent.Margin = new Thickness(ContentInset, 18, right, ContentInset);
        }
    }

    private void NestedGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }
        // Nested grids and trees would consume the wheel; it is re-raised as a bubbling MouseWheel
        // on PageScroller so the whole page scrolls instead.
        e.Handled = true;
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = sender
        };
        PageScroller.RaiseEvent(forwarded);
    }

    /// <summary>
    /// Window-level preview lets these shortcuts work wherever focus is.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt+Left and Alt+Right arrive as Key.System; the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            if (_vm is null || _vm.Escape() == Hl7LookupEscape.CloseWindow)
            {
                Close();
            }
            e.Handled = true;
            return;
        }
        // Needs exactly Alt, so Alt+Shift+Left is not treated as Back.
        if ((key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt) || key == Key.BrowserBack)
        {
            _vm?.Back();
            e.Handled = true;
            return;
        }
        if ((key == Key.Right && Keyboard.Modifiers == ModifierKeys.Alt) || key == Key.BrowserForward)
        {
            _vm?.Forward();
            e.Handled = true;
            return;
        }
        if ((key == Key.F || key == Key.L) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }
        if (key == Key.F1)
        {
            try
            {
                new HelpWindow("hl7_lookup.md") { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Could not open HL7 lookup help: " + AppLogger.Describe(ex));
            }
            e.Handled = true;
        }
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // XButton1 and XButton2 are the mouse's back and forward side buttons.
        if (e.ChangedButton == MouseButton.XButton1)
        {
            _vm?.Back();
            e.Handled = true;
            return;
        }
        if (e.ChangedButton == MouseButton.XButton2)
        {
            _vm?.Forward();
            e.Handled = true;
            return;
        }
        // A click outside the search area and the panel closes suggestions; clicks on the clear
        // button, inside SearchBoxHost, keep them open.
        if (_vm?.SuggestionsOpen == true
            && e.OriginalSource is DependencyObject src
            && !IsWithin(src, SearchBoxHost)
            && !IsWithin(src, SuggestionPanel))
        {
            _vm.CloseSuggestions();
        }
    }

    private void Window_Deactivated(object sender, EventArgs e) => _vm?.CloseSuggestions();

    /// <summary>
    /// Walks up the visual parent for Visual and Visual3D, and the logical parent for content
    /// elements such as Run or Hyperlink, which have no visual parent; reaching a null parent
    /// returns false.
    /// </summary>
    private static bool IsWithin(DependencyObject node, DependencyObject ancestor)
    {
        while (node is not null)
        {
            if (ReferenceEquals(node, ancestor))
            {
                return true;
            }
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : System.Windows.LogicalTreeHelper.GetParent(node);
        }
        return false;
    }
}
