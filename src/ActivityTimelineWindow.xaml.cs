/*
 * One window at a time listing the recorded activity of a day (today by default, live from
 * App.ActivityTimeline.Entries); Go to or a double-click hands the chosen entry to the callback the
 * main window gave, which jumps to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelviRo;

public partial class ActivityTimelineWindow : Window
{
    private static ActivityTimelineWindow? _instance;
    private readonly Func<ActivityEntry, Task> _navigate;

    private ActivityTimelineWindow(Func<ActivityEntry, Task> navigate)
    {
        InitializeComponent();
        _navigate = navigate;
        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
        Closed += (_, _) => _instance = null;
        DayPicker.SelectedDate = DateTime.Today;
    }

    /// <summary>Shows the window, or brings the open one forward.</summary>
    public static void ShowSingleton(Window owner, Func<ActivityEntry, Task> navigate)
    {
        if (_instance is { IsLoaded: true })
        {
            _instance.Activate();
            return;
        }

        _instance = new ActivityTimelineWindow(navigate) { Owner = owner };
        _instance.Show();
    }

    private void DayPicker_SelectedDateChanged(object? sender, SelectionChangedEventArgs e)
    {
        var day = DayPicker.SelectedDate?.Date ?? DateTime.Today;
        if (day == DateTime.Today)
        {
            App.ActivityTimeline.RefreshIfDayChanged();
            EntryList.ItemsSource = App.ActivityTimeline.Entries;
        }
        else
        {
            EntryList.ItemsSource = App.ActivityTimeline.SelectEntriesForDate(day);
        }
    }

    private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => GoToButton.IsEnabled = EntryList.SelectedItem is ActivityEntry;

    private async void GoTo_Click(object sender, RoutedEventArgs e) => await GoToSelectedAsync();

    private async void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await GoToSelectedAsync();

    private async Task GoToSelectedAsync()
    {
        if (EntryList.SelectedItem is not ActivityEntry entry)
        {
            return;
        }

        try
        {
            await _navigate(entry);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not go to the activity entry: " + AppLogger.Describe(ex));
        }
    }
}
