/*
 * Hosts the custom entry point and application start-up. Main installs handlers for dispatcher,
 * AppDomain and unobserved task exceptions, then shows a splash window before running the app.
 * Each handler logs and reports to CrashReporter, and UI errors also let the user choose to
 * continue. OnStartup applies saved display settings, gates the main window behind a licence
 * check, starts session services and opens MainWindow, whose first render closes the splash.
 * Update checks run once after start-up and hourly from a DispatcherTimer, stopping for the
 * session once an update is found. Theme switching swaps a merged resource dictionary and sets
 * each window's title bar through the DWM API.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;

namespace WelviRo
{
    public partial class App : Application
    {
        /// <summary>
        /// DWM attribute id for the immersive dark mode title bar, passed to DwmSetWindowAttribute.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>
        /// Static so that both OnStartup and the ContentRendered handler can close it. It is set to
        /// null once closed.
        /// </summary>
        private static SplashWindow? _splashWindow;
        private static System.Windows.Threading.DispatcherTimer? _updateCheckTimer;
        /// <summary>
        /// Owner for update windows opened from the hourly timer, whose tick has no other reference
        /// to the main window.
        /// </summary>
        private static Window? _mainWindow;
        /// <summary>
        /// Stops a second update window from opening while one is shown.
        /// </summary>
        private static bool _isUpdateWindowOpen;
        /// <summary>
        /// Once true, later update checks return at once until the process restarts.
        /// </summary>
        private static bool _updateFoundThisSession;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

        [STAThread]
        public static void Main()
        {
            // Registered before the App object is created, so failures during its construction are
            // also caught.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            var app = new App();
            app.InitializeComponent();
            // This event belongs to the App instance, so the handler can only be attached after
            // construction.
            app.DispatcherUnhandledException += OnDispatcherUnhandledException;
            // Shown before Run, so it is visible while OnStartup does its work inside Run.
            _splashWindow = new SplashWindow();
            _splashWindow.Show();
            app.Run();
        }
        private static void OnDispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Fatal("Unhandled UI exception", e.Exception);

            try
            {
                var result = MessageBox.Show(
                    $"An unexpected error occurred:\n\n{e.Exception.Message}\n\n" +
                    "The error has been logged. Would you like to continue using " +
                    "the application?\n\nClick 'Yes' to continue, or 'No' to exit.",
                    "WelviRo - Unexpected Error",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Error);

                if (result == MessageBoxResult.Yes)
                {
                    // Only a Yes answer marks the exception handled. No, or a failing message box,
                    // leaves it unhandled, and WPF then ends the process.
                    e.Handled = true;
                }
            }
            catch
            {
            }
            // Sent once the answer is known: when the process is ending, the send is waited for.
            global::App.Diagnostics.CrashReporter.Report(Resources2.UiStrings.S(), e.Exception, !e.Handled);
        }
        private static void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // Exception objects that are not Exception instances are neither logged nor reported.
            if (e.ExceptionObject is Exception ex)
            {
                AppLogger.Fatal("Unhandled background exception", ex);
                global::App.Diagnostics.CrashReporter.Report(Resources2.UiStrings.S(), ex, e.IsTerminating);

                // The message box appears only when the runtime is terminating. Otherwise the
                // exception is just logged and reported.
                if (e.IsTerminating)
                {
                    // App is about to crash — show a final message
                    try
                    {
                        System.Windows.MessageBox.Show(
                            $"A fatal error occurred and the application must close:\n\n" +
                            $"{ex.Message}\n\n" +
                            $"The error has been logged to:\n{AppLogger.GetLogFilePath()}",
                            "WelviRo - Fatal Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                    catch { }
                }
            }
        }
        private static void OnUnobservedTaskException(object? sender,
            System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            AppLogger.Fatal("Unobserved task exception", e.Exception);
            global::App.Diagnostics.CrashReporter.Report(Resources2.UiStrings.S(), e.Exception, false);
            e.SetObserved(); // Prevent the process from terminating
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Applied before any window is created, so the first window renders in the saved
            // theme, text size and colours.
            var settings = SettingsService.Load();
            ApplyTheme(settings.Theme);
            ApplyTextSize(settings.TextSizePercent);
            SettingsWindow.ApplyColors(settings.SegmentNameColor, settings.DelimiterColor);
            // Not awaited, so field-name loading proceeds while start-up continues.
            Hl7FieldNames.InitializeNHapiAsync();
            UpdateService.CleanupOldDownloads();

            LicenseInfo license;
            try
            {
                license = LicenseService.GetLicense();
            }
            catch (Exception ex)
            {
                // A start date of DateTime.MinValue makes the fallback trial as old as possible.
                AppLogger.Error("License verification failed unexpectedly", ex);
                // If license verification fails entirely, treat as trial expired
                license = new LicenseInfo
                {
                    Type = LicenseType.Trial,
                    TrialStartDate = DateTime.MinValue
                };
            }

            // Show license window if trial expired or no license
            if (license.IsTrialExpired || license.Type == LicenseType.None)
            {
                // Close splash window when showing license dialog
                _splashWindow?.Close();
                _splashWindow = null;

                // Modal, so start-up waits here until the licence window closes.
                var licenseWindow = new LicenseWindow(LicenseService);
                var result = licenseWindow.ShowDialog();

                // If user closes without accepting, exit the application
                if (result != true || !licenseWindow.Accepted)
                {
                    // Shutdown only requests exit, and the return keeps the main window from being
                    // created.
                    Shutdown();
                    return;
                }
            }

            // Behind the licence gate: move old session files, then start the session services.
            SessionMigrationService.MigrateFromLegacyTempRoot(SettingsService);
            // The task is discarded rather than awaited, so start-up does not wait for the
            // timeline to load.
            _ = ActivityTimeline.LoadAsync();
            UsageTelemetry.StartSession();

            // Hidden behind the splash overlay until content is rendered
            var mainWindow = new MainWindow();
            _mainWindow = mainWindow;
            // Casts the main window's DataContext, so MainWindow must have set a MainViewModel by
            // this point.
            global::App.Diagnostics.CrashReporter.Start(Dispatcher, (MainViewModel)mainWindow.DataContext);
            InstallerCloseListener.Start(Dispatcher, mainWindow.CloseForInstaller);
            // Closing the main window stops the timer and ends the application, whatever other
            // windows are open.
            mainWindow.Closed += (_, _) => { StopUpdateCheckTimer(); Shutdown(); };
            mainWindow.ContentRendered += (_, _) =>
            {
                _splashWindow?.Close();
                _splashWindow = null;
                // The main window becomes visible in the same handler that closes the splash.
                mainWindow.Opacity = 1;
            };
            mainWindow.Show();

            // Startup check (with 2s delay for responsiveness)
            CheckForUpdatesAsync(mainWindow, isStartup: true);

            // Background timer (every 1 hour for in-session check)
            StartUpdateCheckTimer();
        }
        private static void StartUpdateCheckTimer()
        {
            // Each call creates a new timer and stores it in the field, which StopUpdateCheckTimer
            // then stops and clears.
            _updateCheckTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromHours(1)
            };
            // Ticks pass isStartup false, so they skip the delay but are subject to the
            // once-per-day notice check.
            _updateCheckTimer.Tick += (_, _) => CheckForUpdatesAsync(_mainWindow);
            _updateCheckTimer.Start();
        }
        private static void StopUpdateCheckTimer()
        {
            _updateCheckTimer?.Stop();
            _updateCheckTimer = null;
        }
        private static async void CheckForUpdatesAsync(Window? owner, bool isStartup = false)
        {
            try
            {
                // Update already found this session — don't check again until restart
                if (_updateFoundThisSession) return;

                // Startup check: 2s delay before first check
                if (isStartup)
                    await System.Threading.Tasks.Task.Delay(2000);

                // If the user was already notified today, skip the timer-based check
                if (!isStartup)
                {
                    // Only the date part is compared. A notice at 09:00 today blocks a 15:00 tick,
                    // but not a tick tomorrow.
                    var settings = SettingsService.Load();
                    if (settings.LastUpdateNotificationDate.HasValue &&
                        settings.LastUpdateNotificationDate.Value.Date == DateTime.Today)
                    {
                        return;
                    }
                }

                // Check for any available update
                var updateInfo = await UpdateService.CheckForUpdateAsync();
                if (updateInfo is not null)
                {
                    // Set before anything is shown, so later checks return early and the hourly
                    // timer stops as soon as an update is known.
                    _updateFoundThisSession = true;
                    StopUpdateCheckTimer();

                    // Ensure we run on the UI thread for showing the window
                    await Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Checked on the UI thread, which is where this flag is set and cleared.
                        if (_isUpdateWindowOpen) return;

                        // Skip if owner is closed or not available
                        if (owner is null || !owner.IsLoaded)
                            return;

                        // Mark as notified today
                        var settings = SettingsService.Load();
                        // Saved before the dialog opens, so the date is kept however the dialog is
                        // closed.
                        settings.LastUpdateNotificationDate = DateTime.Today;
                        SettingsService.Save(settings);

                        _isUpdateWindowOpen = true;
                        try
                        {
                            var updateWindow = new UpdateWindow(updateInfo, UpdateService);
                            updateWindow.Owner = owner;
                            updateWindow.ShowDialog();
                        }
                        finally
                        {
                            // Cleared even if the dialog throws.
                            _isUpdateWindowOpen = false;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Silent fail - don't bother user
                AppLogger.Warn("Update check failed: " + ex.Message);
            }
        }
        public static void ApplyTheme(AppTheme theme)
        {
            CurrentTheme = theme;

            // The first merged dictionary whose Source mentions LightTheme or DarkTheme is removed
            // before the new theme is added.
            var dicts = Application.Current.Resources.MergedDictionaries;

            // Remove current theme dictionary
            ResourceDictionary? toRemove = null;
            foreach (var d in dicts)
            {
                if (d.Source != null && (d.Source.OriginalString.Contains("LightTheme") || d.Source.OriginalString.Contains("DarkTheme")))
                {
                    toRemove = d;
                    break;
                }
            }
            if (toRemove != null)
                dicts.Remove(toRemove);

            // Add new theme dictionary
            var newDict = new ResourceDictionary
            {
                Source = theme == AppTheme.Dark ? DarkThemeUri : LightThemeUri
            };
            // Added last, so its resources take precedence over earlier merged dictionaries.
            dicts.Add(newDict);

            // Update title bars for all open windows
            foreach (Window window in Application.Current.Windows)
                ApplyTitleBarTheme(window, theme);
        }
        public static void ApplyTitleBarTheme(Window window, AppTheme theme)
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                // A window whose handle does not exist yet is skipped. Windows such as
                // AdvancedSearchWindow call ApplyCurrentTitleBarTheme on Loaded instead.
                if (hwnd == nint.Zero) return;
                // 1 selects the dark title bar and 0 the light one.
                int value = theme == AppTheme.Dark ? 1 : 0;
                // The returned status is not checked, and any exception from the call is
                // swallowed.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
            }
            catch
            {
            }
        }
        public static void ApplyCurrentTitleBarTheme(Window window) => ApplyTitleBarTheme(window, CurrentTheme);
        public static LicenseService LicenseService { get; } = new LicenseService();
        /// <summary>
        /// Static services created with the App type and shared by every window.
        /// </summary>
        public static UpdateService UpdateService { get; } = new UpdateService(null);
        public static UserSettingsService SettingsService { get; } = new UserSettingsService();
        public static SavedSearchService SavedSearchService { get; } = new SavedSearchService();
        public static UsageTelemetryService UsageTelemetry { get; } = new UsageTelemetryService();
        public static DiagnosticReportService Diagnostics { get; } = new DiagnosticReportService();
        public static ActivityTimelineService ActivityTimeline { get; } = new ActivityTimelineService();
        private static readonly Uri LightThemeUri = new(@"Themes/LightTheme.xaml", UriKind.Relative);
        private static readonly Uri DarkThemeUri = new(@"Themes/DarkTheme.xaml", UriKind.Relative);
        /// <summary>
        /// Stays Light until OnStartup applies the saved theme.
        /// </summary>
        public static AppTheme CurrentTheme { get; private set; } = AppTheme.Light;
    }
}
