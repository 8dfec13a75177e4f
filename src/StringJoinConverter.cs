/*
 * Value converters for WPF bindings that turn string collections, interface directions and match
 * statuses into display text, list positions and brushes. StringJoinConverter and
 * DirectionIndexConverter expose shared instances for use from markup, and every converter except
 * DirectionIndexConverter is one-way and throws on ConvertBack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LangG = WelviRo.Properties.Strings;

namespace WelviRo;

/// <summary>
/// Joins a string collection into one string for tooltips and grid cells.
/// </summary>
public sealed class StringJoinConverter : IValueConverter
{
    public static readonly StringJoinConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Anything that is not a string sequence, null included, shows as an empty string.
        if (value is not IEnumerable<string> strings)
            return string.Empty;
        // Items are separated by the LangG.AppSettingsJsonSourceFallback resource string.
        return string.Join(LangG.AppSettingsJsonSourceFallback, strings);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Maps <see cref="InterfaceDirection"/> to combo-box indices.
/// </summary>
public sealed class DirectionIndexConverter : IValueConverter
{
    public static readonly DirectionIndexConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Outbound and any value that is not a direction map to index 0; every other direction
        // maps to 1.
        return value is InterfaceDirection d && d != InterfaceDirection.Outbound ? 1 : 0;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Index 0 or a non-integer gives Outbound, and any other integer gives Inbound, so a round
        // trip keeps Outbound and Inbound but turns any other direction into Inbound.
        return value is int i && i != 0 ? InterfaceDirection.Inbound : InterfaceDirection.Outbound;
    }
}

/// <summary>
/// Returns a theme-aware background brush for rows by match status.
/// </summary>
public sealed class StatusBgConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Match and unlisted statuses stay transparent, so only these three statuses tint the row.
        return value is MatchStatus s ? s switch
        {
            MatchStatus.TranslationNeeded => Resolve("WarningBg", 255, 248, 225),
            MatchStatus.StaticMapping     => Resolve("StaticBg",   232, 234, 246),
            MatchStatus.MissingInSource   => Resolve("ErrorBg",     255, 235, 238),
            _ => System.Windows.Media.Brushes.Transparent,
        } : System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>
    /// A theme resource that resolves to a Brush is used first; otherwise a new brush is built from
    /// the given RGB values, so rows are still tinted when no theme resource is found.
    /// </summary>
    private static Brush Resolve(string key, byte fr, byte fg, byte fb)
        => System.Windows.Application.Current?.TryFindResource(key) as Brush
           ?? new SolidColorBrush(Color.FromRgb(fr, fg, fb));

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Maps <see cref="MatchStatus"/> to a text colour brush for the status icon column.
/// </summary>
public sealed class StatusColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Each call builds a new brush; statuses outside the four listed, and values that are not
        // statuses, all get the same blue.
        return value is MatchStatus s ? s switch
        {
            MatchStatus.Match => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
            MatchStatus.TranslationNeeded => new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
            MatchStatus.StaticMapping => new SolidColorBrush(Color.FromRgb(0x5C, 0x6B, 0xC0)),
            MatchStatus.MissingInSource => new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)),
            _ => new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)),
        } : new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
