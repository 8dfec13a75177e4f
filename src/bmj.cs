/*
 * Value converters for XAML bindings. Two of them invert booleans, one of those into a visibility.
 * The third turns a field path into a tree expansion flag, a font weight or a margin, depending on
 * the converter parameter.
 */
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WelviRo;

/// <summary>
/// Maps true to Collapsed and false to Visible.
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return boolValue ? Visibility.Collapsed : Visibility.Visible;
        // Non-boolean values, including null, show the element.
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both Hidden and Collapsed convert back to true.
        if (value is Visibility visibility)
            return visibility != Visibility.Visible;
        return false;
    }
}

/// <summary>
/// Boolean inverter.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return !boolValue;
        // A non-boolean or null value gives false in both directions rather than an inversion.
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return !boolValue;
        return false;
    }
}

/// <summary>
/// Data binding converter for field depth indentation.
/// </summary>
public class FieldIndentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Determine if this is a structural node (no hyphen)
        string path = value as string ?? "";
        // A path with no hyphen counts as structural: "PID" is structural and "PID-3" is a field.
        // A null or empty path is also structural.
        bool isStructuralNode = !path.Contains('-');

        string paramStr = parameter as string ?? "";

        // The parameter picks the output: "IsExpanded" gives a bool, "FontWeight" gives a weight,
        // and any other value gives a margin.
        if (paramStr == "IsExpanded")
        {
            return isStructuralNode;
        }

        if (paramStr == "FontWeight")
        {
            return isStructuralNode ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // Margin
        if (isStructuralNode)
            return new Thickness(0, 2, 0, 2);

        // Fields are indented 16 units further than structural nodes.
        return new Thickness(16, 2, 0, 2);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
