/*
 * Maps a bound value to a font style: only a boxed true gives italic, and anything else, null
 * included, gives normal; ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelviRo;

public sealed class ItalicWhenTrueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? FontStyles.Italic : FontStyles.Normal;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
