using System.Windows;

namespace WelviRo;

/// <summary>
/// Resource keys that are hidden strings, for x:Key="{x:Static local:ThemeKeys.…}" in the theme
/// dictionaries and in MainWindow.xaml: each field holds the same call the code looks the resource up by.
/// </summary>
public static class ThemeKeys
{
    public static readonly string WindowBackground = UiStrings.BOj();
    public static readonly string TextBrush = UiStrings.fa();
    public static readonly string LineBrush = UiStrings.fb();
    public static readonly string InfoBrush = UiStrings.fh();
    public static readonly string SuccessIconBrush = UiStrings.aUP();
    public static readonly string PlotBackgroundBrush = UiStrings.aTa();
    public static readonly string PlotDataBrush = UiStrings.aWT();
    public static readonly string PlotDataAltBrush = UiStrings.aWt();
    public static readonly string ResponseMutedBrush = StringTable.ayB();
    public static readonly string SplashPulseStoryboard = StringTable.aXM();
    public static readonly string SplashGlowStoryboard = StringTable.aXm();
}
