/*
 * Gives a message row's value for one custom grid column: the binding passes the row's
 * CustomFields and ConverterParameter names the column's field path. A row without that value
 * shows an empty cell, and ConvertBack throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace WelviRo;

public sealed class CustomFieldValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Dictionary<string, string> fields && parameter is string path ? fields.GetValueOrDefault(path) ?? "" : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
