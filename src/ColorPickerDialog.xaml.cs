/*
 * Lets the user choose a color by clicking a preset swatch or typing a color string, and reports
 * the choice through SelectedColor. Swatch clicks and typing both end in HexTextBox, whose
 * TextChanged handler adds a prefix when the text lacks '#' and refreshes the preview border. OK
 * repeats that step, rejects text that ColorConverter cannot parse, and stores the accepted text
 * in upper case.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

/// <summary>
/// Color picker dialog with swatch presets and hex input.
/// </summary>
public partial class ColorPickerDialog : Window
{
    /// <summary>
    /// Twenty preset color strings, which the five-column grid lays out as four rows; each must
    /// parse with ColorConverter, because BuildSwatches converts them with no guard.
    /// </summary>
    private static readonly string[] Swatches =
    [
        UiStrings.aTk(), UiStrings.aTL(), UiStrings.aTl(), UiStrings.aTM(), UiStrings.aTm(),
        UiStrings.aTN(), UiStrings.aTn(), UiStrings.aTO(), UiStrings.aTo(), UiStrings.aTP(),
        UiStrings.ajN(), UiStrings.aTp(), UiStrings.aTQ(), UiStrings.aTq(), UiStrings.ajo(),
        UiStrings.aTR(), UiStrings.aTr(), UiStrings.aTS(), UiStrings.aTs(), UiStrings.aTT(),
    ];

    /// <summary>
    /// Stays null unless OK accepts a parsable value, so callers read it after the dialog returns.
    /// </summary>
    public string? SelectedColor { get; private set; }

    public ColorPickerDialog(string? initialColor)
    {
        InitializeComponent();
        WindowHelper.a(this);

        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);

        BuildSwatches();

        // Pre-select current color
        if (!string.IsNullOrEmpty(initialColor))
        {
            // Setting Text also raises TextChanged, so the box and the preview both start on the
            // current color.
            HexTextBox.Text = initialColor;
            UpdatePreview(initialColor);
        }
    }

    private void BuildSwatches()
    {
        foreach (var hex in Swatches)
        {
            // Tag keeps the swatch's string so that Swatch_Click can copy it back into the text
            // box.
            var border = new Border
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(3),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource(UiStrings.fb()),
                Cursor = Cursors.Hand,
                Background = BrushFromHex(hex),
                Tag = hex,
            };
            border.MouseLeftButtonDown += Swatch_Click;
            SwatchPanel.Children.Add(border);
        }
    }

    private void Swatch_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b && b.Tag is string hex)
        {
            HexTextBox.Text = hex;
            UpdatePreview(hex);
        }
    }

    private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var text = HexTextBox.Text?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            if (!text.StartsWith('#'))
                text = UiStrings.arC() + text;
            UpdatePreview(text);
        }
    }

    /// <summary>
    /// Conversion errors are swallowed, so half-typed input such as "#12" leaves the last valid
    /// preview in place.
    /// </summary>
    private void UpdatePreview(string hex)
    {
        try
        {
            var brush = BrushFromHex(hex);
            PreviewRect.Background = brush;
        }
        catch { }
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var text = HexTextBox.Text?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            if (!text.StartsWith('#'))
                text = UiStrings.arC() + text;

            try
            {
                _ = ColorConverter.ConvertFromString(text);
                SelectedColor = text.ToUpperInvariant();
                // On a modal window, setting DialogResult to true closes it and makes ShowDialog
                // return true.
                DialogResult = true;
            }
            catch
            {
                // Invalid text keeps the dialog open so the user can correct it.
                MessageBox.Show(this,
                    UiStrings.aTJ(), UiStrings.aTj(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Empty text reaches this line with SelectedColor still null.
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
