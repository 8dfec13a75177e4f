using System.Windows;
using System.Windows.Controls;

namespace WelviRo;

/// <summary>
/// A modal dialog for user preferences. Settings cover appearance
/// (theme), the HL7 viewer (tree vs table) and display options (empty
/// fields, recent searches, window position). Settings are loaded from
/// <see cref="UserSettingsService"/> on open and saved back
/// only when the user clicks OK.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly UserSettingsService _settingsService;
    private UserSettings _settings;
    private bool _isDirty;

    /// <summary>
    /// <c>true</c> if the user clicked OK after changing any setting.
    /// <c>false</c> when the user clicked Cancel or clicked OK
    /// without changing anything.
    /// </summary>
    public bool SettingsChanged { get; private set; }

    public SettingsWindow(UserSettingsService settingsService)
    {
        InitializeComponent();

        // Run on Loaded, once the window is shown, not during construction.
        Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);

        _settingsService = settingsService;
        _settings = _settingsService.Load();
        // Needs the controls created by InitializeComponent.
        LoadSettings();
    }

   private void LoadSettings()
    {
        LightThemeRadio.IsChecked = _settings.Theme == AppTheme.Light;
        DarkThemeRadio.IsChecked = _settings.Theme == AppTheme.Dark;
        TreeViewRadio.IsChecked = _settings.Hl7ViewMode == Hl7ViewMode.TreeView;
        TableViewRadio.IsChecked = _settings.Hl7ViewMode == Hl7ViewMode.TableView;
        ShowEmptyFieldsCheckbox.IsChecked = _settings.ShowEmptyFields;
        ShowRecentSearchesCheckbox.IsChecked = _settings.ShowRecentSearches;
        RememberWindowPositionCheckbox.IsChecked = _settings.RememberWindowPosition;
        // Setting IsChecked above fires the Checked handlers, marking the dialog dirty; reset so
        // only user edits count.
        _isDirty = false;
    }

    /// <summary>
    /// Any toggle marks a change, even one later undone; OK then saves and sets SettingsChanged.
    /// </summary>
    private void Theme_Changed(object sender, RoutedEventArgs e) => _isDirty = true;
    private void ViewMode_Changed(object sender, RoutedEventArgs e) => _isDirty = true;
    private void ShowEmptyFields_Changed(object sender, RoutedEventArgs e) => _isDirty = true;
    private void ShowRecentSearches_Changed(object sender, RoutedEventArgs e) => _isDirty = true;
    private void RememberWindowPosition_Changed(object sender, RoutedEventArgs e) => _isDirty = true;

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        if (_isDirty)
        {
            // Anything but a checked Light radio, even neither checked, saves as Dark; the view
            // mode likewise falls back to Table.
            _settings.Theme = LightThemeRadio.IsChecked == true ? AppTheme.Light : AppTheme.Dark;
            _settings.Hl7ViewMode = TreeViewRadio.IsChecked == true ? Hl7ViewMode.TreeView : Hl7ViewMode.TableView;
            _settings.ShowEmptyFields = ShowEmptyFieldsCheckbox.IsChecked == true;
            _settings.ShowRecentSearches = ShowRecentSearchesCheckbox.IsChecked == true;
            _settings.RememberWindowPosition = RememberWindowPositionCheckbox.IsChecked == true;
            _settingsService.Save(_settings);
            SettingsChanged = true;
        }
        // True even when nothing was saved; SettingsChanged tells callers whether values changed.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
