/*
 * Runs a modal settings dialog that previews theme, text size and syntax colour choices live and
 * persists them only on OK. The constructor loads stored settings, records the theme, text size
 * and colours in force at open time, and then fills the controls while `_isLoading` stops their
 * change handlers from acting. Theme and text size changes apply to the whole app at once, and
 * colour picks are written into application resources by `ApplyColorPreview`. OK copies every
 * control into `_settings` and saves it when something changed. Any other close runs the restore
 * methods, which put back the values captured at open.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ApiPayloads;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using CornerRadius = System.Windows.CornerRadius;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Stopwatch = System.Diagnostics.Stopwatch;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace WelviRo
{
    /// <summary>
    /// Settings window for theme, text size, HL7 view mode, display toggles and syntax colors.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly UserSettingsService _settingsService;
        /// <summary>
        /// Loaded once in the constructor; OK overwrites its fields from the controls and passes
        /// the same instance back to `Save`.
        /// </summary>
        private UserSettings _settings;
        /// <summary>
        /// Set by every change handler; when it is false, OK skips saving and leaves
        /// `SettingsChanged` false.
        /// </summary>
        private bool _isDirty;
        private bool _isLoading = true; // guard against events firing during initialization

        // Color settings (null = theme default)
        private string? _segmentNameColor;
        private string? _delimiterColor;

        // Originals captured at open time — restored when the window is closed without OK
        private string? _originalSegmentNameColor;
        private string? _originalDelimiterColor;
        /// <summary>
        /// Captured from the live app state rather than from `_settings`, so a close without OK
        /// restores exactly what was on screen at open.
        /// </summary>
        private AppTheme _originalTheme;
        private int _originalTextSizePercent;
        /// <summary>
        /// True only after OK has saved changed settings; Cancel or a close with nothing changed
        /// leaves it false.
        /// </summary>
        public bool SettingsChanged { get; private set; }

        public SettingsWindow(UserSettingsService settingsService)
        {
            InitializeComponent();
            WindowHelper.ApplyTheme(this);
            // Deferred to `Loaded` because the window handle that the title bar theming needs does
            // not exist yet in the constructor.
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
            Closing += SettingsWindow_Closing;

            _settingsService = settingsService;
            _settings = _settingsService.Load();

            // These must be read before `LoadSettings` and before any preview, because later
            // handlers overwrite the app-wide theme, text size and resources.
            _originalTheme = App.CurrentTheme;
            _originalTextSizePercent = WindowHelper.Percent;
            _originalSegmentNameColor = _settings.SegmentNameColor;
            _originalDelimiterColor = _settings.DelimiterColor;
            LoadSettings();
            // Cleared only after `LoadSettings`, so the Checked events raised by setting
            // `IsChecked` above return early instead of applying themes or starting animations.
            _isLoading = false;
        }

        /// <summary>
        /// Built fresh on each access, in the same order as the radios appear in the XAML.
        /// </summary>
        private RadioButton[] TextSizeRadios => new[] { TextSizeStandardRadio, TextSizeLargerRadio, TextSizeLargestRadio };

        private int SelectedTextSize()
        {
            foreach (RadioButton radio in TextSizeRadios)
            {
                // The Tag holds the percent as a string, for example "115" for Larger, which
                // parses to 115 before clamping.
                if (radio.IsChecked == true && int.TryParse(radio.Tag as string, out int percent))
                    return WindowHelper.ClampTextSizePercent(percent);
            }

            // Reached when no radio is checked, which happens when the current percent matches
            // none of the Tags, so the current size is kept.
            return WindowHelper.Percent;
        }

        private void LoadSettings()
        {
            AppTheme currentTheme = App.CurrentTheme;
            LightThemeRadio.IsChecked = currentTheme == AppTheme.Light;
            DarkThemeRadio.IsChecked = currentTheme == AppTheme.Dark;

            foreach (RadioButton radio in TextSizeRadios)
                radio.IsChecked = (radio.Tag as string) == WindowHelper.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture);

            TreeViewRadio.IsChecked = _settings.Hl7ViewMode == Hl7ViewMode.TreeView;
            TableViewRadio.IsChecked = _settings.Hl7ViewMode == Hl7ViewMode.TableView;
            ShowEmptyFieldsCheckbox.IsChecked = _settings.ShowEmptyFields;
            ShowRecentSearchesCheckbox.IsChecked = _settings.ShowRecentSearches;
            RememberWindowPositionCheckbox.IsChecked = _settings.RememberWindowPosition;
            RestoreSessionCheckbox.IsChecked = _settings.RestoreOpenFilesOnLaunch;

            _segmentNameColor = _settings.SegmentNameColor;
            _delimiterColor = _settings.DelimiterColor;
            
            // Update color swatches
            UpdateColorSwatches();
            // Setting IsChecked above fires the Checked and Unchecked handlers, which mark the
            // window dirty even during loading, so the flag is reset here.
            _isDirty = false;
        }

        // Updates color swatch rectangles
        private void UpdateColorSwatches()
        {
            // Null colours show the theme's own brush, so the swatch shows what the viewer
            // actually uses when no custom colour is set.
            SegmentNameColorRect.Background = BrushFromHexOrDefault(_segmentNameColor, "AccentBrush");
            DelimiterColorRect.Background = BrushFromHexOrDefault(_delimiterColor, "SyntaxDelimiterBrush");
        }

        // Parses a hex color into a brush; falls back to the theme's current resource
        // brush for that key when hex is null/invalid (honors Dark mode) — not Gray.
        private Brush BrushFromHexOrDefault(string? hex, string resourceKey)
        {
            if (!string.IsNullOrEmpty(hex))
            {
                try
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                }
                catch
                {
                    // Fall through to theme default on malformed custom color
                }
            }
            // Gray is used only when neither a valid hex value nor a theme dictionary entry is
            // available.
            return GetThemeDefaultBrush(resourceKey) ?? Brushes.Gray;
        }

        // Looks up the per-theme default color resource in the theme dictionary App.ApplyTheme
        // merges (Themes/DarkTheme.xaml / Themes/LightTheme.xaml)
        private static SolidColorBrush? GetThemeDefaultBrush(string resourceKey)
        {
            // Search merged dictionaries for the theme file
            foreach (ResourceDictionary dict in System.Windows.Application.Current.Resources.MergedDictionaries)
            {
                // Reads the theme dictionary itself rather than the top-level resources, so the
                // runtime overrides written by `ApplyColorPreview` never mask the theme default;
                // the first matching dictionary wins.
                if (dict.Source != null && (dict.Source.OriginalString.Contains("DarkTheme") || dict.Source.OriginalString.Contains("LightTheme")))
                {
                    if (dict[resourceKey] is SolidColorBrush brush)
                        return brush;
                }
            }
            return null;
        }

        private static string GetThemeDefaultHex(string resourceKey)
        {
            var brush = GetThemeDefaultBrush(resourceKey);
            // Used only to seed the colour picker when no theme brush is found.
            return brush != null ? brush.Color.ToString() : "#FF0000";
        }

        private void Theme_Changed(object sender, RoutedEventArgs e)
        {
            // Only the newly checked radio raises Checked, so this runs once per theme switch.
            if (_isLoading) return;
            _isDirty = true;
            // Applies the theme immediately; `RestoreOriginalTheme` reverses it if the window
            // closes without OK.
            App.ApplyTheme(LightThemeRadio.IsChecked == true ? AppTheme.Light : AppTheme.Dark);
            UpdateColorSwatches(); // Update default color swatches for new theme
            (Owner as MainWindow)?.RefreshActiveSyntaxHighlights();
        }

        private void TextSize_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            _isDirty = true;
            // Applies the size app-wide at once, and the deferred `BringIntoView` at Loaded
            // priority runs after the relayout that the new size causes.
            App.ApplyTextSize(SelectedTextSize());
            // Keep the radios the user just clicked in view after the layout changes.
            Dispatcher.BeginInvoke(() => TextSizeSection.BringIntoView(), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// View mode has no live preview; it takes effect only through the settings saved on OK.
        /// </summary>
        private void ViewMode_Changed(object sender, RoutedEventArgs e) => _isDirty = true;

        private void ShowEmptyFields_Changed(object sender, RoutedEventArgs e)
        {
            _isDirty = true;
            AnimateToggleThumb(ShowEmptyFieldsCheckbox);
        }

        private void ShowRecentSearches_Changed(object sender, RoutedEventArgs e)
        {
            _isDirty = true;
            AnimateToggleThumb(ShowRecentSearchesCheckbox);
        }

        private void RememberWindowPosition_Changed(object sender, RoutedEventArgs e)
        {
            _isDirty = true;
            AnimateToggleThumb(RememberWindowPositionCheckbox);
        }

        private void RestoreSession_Changed(object sender, RoutedEventArgs e)
        {
            _isDirty = true;
            AnimateToggleThumb(RestoreSessionCheckbox);
        }

        // Animates the "thumb" element within the ToggleSwitch template
        private void AnimateToggleThumb(System.Windows.Controls.CheckBox checkBox)
        {
            // Prevents animations while `LoadSettings` sets the initial toggle states.
            if (_isLoading) return;
            
            // "ThumbTransform" is the Ellipse in the ToggleSwitch template; a checkbox without
            // that template is left unanimated.
            var thumb = checkBox.Template?.FindName("ThumbTransform", checkBox) as UIElement;
            if (thumb == null) return;

            bool isChecked = checkBox.IsChecked == true;
            double targetLeft = isChecked ? 22 : 2; // ON: move right, OFF: move left

            // Animates from the opposite end to the new end. With FillBehavior.Stop, once the 200
            // ms have passed the template trigger's Canvas.Left value (22 when checked, 2
            // otherwise) holds the thumb in place.
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = isChecked ? 2 : 22,
                To = targetLeft,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };

            thumb.BeginAnimation(Canvas.LeftProperty, animation);
        }

        // Opens color picker for Segment Name
        private void SegmentNameColor_Click(object sender, RoutedEventArgs e)
        {
            // Seeds the picker with the custom colour, or with the current theme default as hex
            // when none is set.
            var dlg = new ColorPickerDialog(_segmentNameColor ?? GetThemeDefaultHex("AccentBrush")) { Owner = this };
            // A dismissed picker, or one with no selection, leaves the colour, the preview and the
            // dirty flag untouched.
            if (dlg.ShowDialog() == true && dlg.SelectedColor != null)
            {
                _segmentNameColor = dlg.SelectedColor;
                UpdateColorSwatches();
                ApplyColorPreview();
                _isDirty = true;
            }
        }

        // Opens color picker for Delimiters
        private void DelimiterColor_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ColorPickerDialog(_delimiterColor ?? GetThemeDefaultHex("SyntaxDelimiterBrush")) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.SelectedColor != null)
            {
                _delimiterColor = dlg.SelectedColor;
                UpdateColorSwatches();
                ApplyColorPreview();
                _isDirty = true;
            }
        }

        // Resets both colors to theme defaults
        private void ResetColors_Click(object sender, RoutedEventArgs e)
        {
            // Null means "use the theme default", which is also what gets saved if OK follows.
            _segmentNameColor = null;
            _delimiterColor = null;
            UpdateColorSwatches();
            ApplyColorPreview();
            _isDirty = true;
        }

        // Applies color changes to application resources for live preview (wrapped in try-catch for safety).
        private void ApplyColorPreview()
        {
            try
            {
                ApplyColors(_segmentNameColor, _delimiterColor);

                // Refresh syntax highlighting on any open viewer to show changes immediately.
                (Owner as MainWindow)?.RefreshActiveSyntaxHighlights();
            }
            catch
            {
                // Silently ignore errors — colors will apply correctly on next app launch
            }
        }

        // The segment name color also overrides the high-contrast accent alias so surfaces keyed
        // off either resource reflect the chosen color without an app restart. App applies the
        // saved colors at start the same way.
        internal static void ApplyColors(string? segmentNameColor, string? delimiterColor)
        {
            // Top-level application resources take precedence over merged theme dictionaries,
            // so writing a key here overrides the theme brush for every DynamicResource user.
            if (!string.IsNullOrEmpty(segmentNameColor))
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(segmentNameColor));
                // Frozen because the same brush instance is shared by two resource keys and
                // many elements.
                brush.Freeze();
                System.Windows.Application.Current.Resources["AccentBrush"] = brush;
                System.Windows.Application.Current.Resources["AccentBrushHighContrast"] = brush;
            }
            else
            {
                // Removing the runtime override re-exposes the theme-defined values.
                System.Windows.Application.Current.Resources.Remove("AccentBrush");
                // Both keys are removed together so the high-contrast alias does not keep an
                // old custom colour after a reset.
                System.Windows.Application.Current.Resources.Remove("AccentBrushHighContrast");
            }

            if (!string.IsNullOrEmpty(delimiterColor))
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(delimiterColor));
                brush.Freeze();
                System.Windows.Application.Current.Resources["SyntaxDelimiterBrush"] = brush;
            }
            else
            {
                System.Windows.Application.Current.Resources.Remove("SyntaxDelimiterBrush");
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Every live preview also sets `_isDirty`, so when nothing is dirty the app already
            // matches what was loaded and there is nothing to save.
            if (_isDirty)
            {
                _settings.Theme = LightThemeRadio.IsChecked == true ? AppTheme.Light : AppTheme.Dark;
                _settings.TextSizePercent = SelectedTextSize();
                _settings.Hl7ViewMode = TreeViewRadio.IsChecked == true ? Hl7ViewMode.TreeView : Hl7ViewMode.TableView;
                _settings.ShowEmptyFields = ShowEmptyFieldsCheckbox.IsChecked == true;
                _settings.ShowRecentSearches = ShowRecentSearchesCheckbox.IsChecked == true;
                _settings.RememberWindowPosition = RememberWindowPositionCheckbox.IsChecked == true;
                _settings.RestoreOpenFilesOnLaunch = RestoreSessionCheckbox.IsChecked == true;
                _settings.SegmentNameColor = _segmentNameColor;
                _settings.DelimiterColor = _delimiterColor;

                _settingsService.Save(_settings);
                SettingsChanged = true;
            }
            // Must be set before `Close` so that `SettingsWindow_Closing` sees true and keeps the
            // previewed changes.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // False (not null) makes the closing handler restore the originals, just as the X
            // button does.
            DialogResult = false;
            Close();
        }

        // Closing without OK (Cancel or the X button) puts the session back to how it was opened.
        private void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Skips the restore when another handler has already cancelled the close, or when OK
            // accepted the changes.
            if (e.Cancel || DialogResult == true) return;
            try
            {
                RestoreOriginalColors();
                RestoreOriginalTheme();
                RestoreOriginalTextSize();
            }
            catch (Exception ex)
            {
                // A failed restore is logged and does not block closing the window.
                AppLogger.Warn("SettingsWindow C-08 restore on close failed: " + AppLogger.Describe(ex));
            }
        }

        private void RestoreOriginalTextSize()
        {
            // Compares against the live percent, so no reapply or relayout happens when the size
            // never changed.
            if (WindowHelper.Percent != _originalTextSizePercent)
                App.ApplyTextSize(_originalTextSizePercent);
        }

        // Restores the theme to what it was when Settings opened.
        private void RestoreOriginalTheme()
        {
            // Compares the radio state, not the app state, with the value at open; since
            // `Theme_Changed` keeps the two in sync, a radio differing from the original means the
            // theme was changed.
            AppTheme current = LightThemeRadio.IsChecked == true ? AppTheme.Light : AppTheme.Dark;
            if (current != _originalTheme)
                App.ApplyTheme(_originalTheme);
        }

        // Restores colors to what they were on open (the live-preview writes would
        // otherwise stick).
        private void RestoreOriginalColors()
        {
            // For example, picking a segment colour and then Reset with an original of null makes
            // both null again, so nothing is reapplied.
            if (_segmentNameColor != _originalSegmentNameColor || _delimiterColor != _originalDelimiterColor)
            {
                _segmentNameColor = _originalSegmentNameColor;
                _delimiterColor = _originalDelimiterColor;
                ApplyColorPreview();
            }
        }
    }
}
