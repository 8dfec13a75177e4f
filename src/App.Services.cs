/*
 * App members the windows call besides those in App.xaml.cs: the session-wide recent searches, the
 * start-up suppression of syntax highlights that MainWindow lifts once its splash overlay hides, and
 * the app-wide text size.
 */
using System.Windows;
using ApiPayloads;

namespace WelviRo;

public partial class App
{
    public static RecentSearchService RecentSearchService { get; } = new RecentSearchService();
    public static SearchFocusBackup FocusBak { get; } = new SearchFocusBackup();

    private static bool _suppressSyntaxHighlights = true;

    /// <summary>
    /// True from start-up until MainWindow's splash overlay hides (or its fallback timer fires), so
    /// the first documents render without syntax highlights.
    /// </summary>
    public static bool SuppressSyntaxHighlights
    {
        get => _suppressSyntaxHighlights;
        set
        {
            if (value && !_suppressSyntaxHighlights)
            {
                SyntaxHighlightsSuppressedSinceUtc = DateTime.UtcNow;
            }

            _suppressSyntaxHighlights = value;
        }
    }

    public static DateTime SyntaxHighlightsSuppressedSinceUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// Makes the given percent the app-wide text size and rescales every open window.
    /// </summary>
    public static void ApplyTextSize(int percent)
    {
        WindowHelper.Percent = WindowHelper.ClampTextSizePercent(percent);
        if (Current == null)
        {
            return;
        }

        foreach (Window window in Current.Windows)
        {
            WindowHelper.Apply(window);
        }
    }
}
