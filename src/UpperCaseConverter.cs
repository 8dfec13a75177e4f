/*
 * Upper-cases a bound string using the binding's culture; non-string values, null included, pass
 * through, and ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelviRo;

public sealed class UpperCaseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string s ? s.ToUpper(culture) : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
