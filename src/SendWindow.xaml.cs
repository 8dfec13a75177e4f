/*
 * Sends stored raw HL7 messages over MLLP/TCP and keeps the controls and labels in step with each
 * run. Send_Click validates host, port and timeout, confirms bulk sends, locks the inputs and
 * starts RunTransmissionAsync. That method hands one selected id to SendSingleMessageAsync, which
 * opens a fresh connection per attempt, and any other source to SendMessagesFromSourceAsync, which
 * keeps one connection across messages. Both retry connection failures after a countdown and ask
 * the user what to do on a NAK. _cts is non-null exactly while a run is active, and every
 * button-state helper reads it to tell whether the window is idle. Saved profiles fill the
 * connection fields from the editable combo box, and OnClosing keeps an exchange-mode window open
 * until its running work has stopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ApiPayloads;

namespace WelviRo;

public partial class SendWindow : Window
{
    private readonly SqliteRepository _repo;
    /// <summary>
    /// Never null: a null argument becomes an empty array. An empty list disables the
    /// selected-message option and makes all messages the default.
    /// </summary>
    private readonly IReadOnlyList<long> _selectedMessageIds;
    /// <summary>
    /// Shown in the all-messages description and used as the progress maximum when every message is
    /// sent.
    /// </summary>
    private readonly long              _totalMessages;
    /// <summary>
    /// Dereferenced only when the filtered option is chosen, and that option is only made visible
    /// when this view model reports active filters.
    /// </summary>
    private readonly DocumentViewModel? _documentVm;
    private readonly long               _filteredMessageCount;
    private readonly TransmissionMode   _mode;

    /// <summary>
    /// Starts signalled. Pause resets it, while resume, cancel and both closing paths set it again.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent = new(true);
    /// <summary>
    /// Reset at each run start with the combined sent-plus-received byte total, then sampled once a
    /// second by SpeedTimer_Tick.
    /// </summary>
    private readonly ByteRateMeter        _rateMeter  = new();

    // The bidirectional window's store of received responses (null until the
    // first one is stored). Opening the responses hands it to the caller via
    // the result properties.
    private SqliteRepository? _responseRepo;
    /// <summary>
    /// Assigned together with _responseRepo. CleanupResponseStore deletes this file on close unless
    /// the store was handed over.
    /// </summary>
    private string? _responseDbPath;
    /// <summary>
    /// Counts only responses actually stored, across every run of this window. It drives the Open
    /// Responses label and the discard prompt on close.
    /// </summary>
    private int     _responseCount;

    /// <summary>
    /// Non-null exactly while a run is active: Send_Click creates it, and ShowSendAgain or ResetUI
    /// dispose and clear it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Polled by the batch loop before each message. A message already in flight is not
    /// interrupted.
    /// </summary>
    private bool _isPaused;
    /// <summary>
    /// Reset per run and incremented only after a message succeeds, so while a message is being
    /// recorded it still holds the count of earlier messages.
    /// </summary>
    private int _sentCount;
    private int _errorCount;
    /// <summary>
    /// Numbers the retry shown in the countdown label and returns to zero after every success.
    /// </summary>
    private int _retryCount;

    // Run totals for the closing summary and the response status line.
    private long _runTotal;
    private int  _runResponses;
    private int  _runAckOnly;
    private int  _runTimeout;

    /// <summary>
    /// Created on first use and reused by later runs.
    /// </summary>
    private DispatcherTimer? _speedTimer;

    private readonly SendProfileService _profileService = new();
    private List<SendProfile> _profiles = new();
    /// <summary>
    /// The combo selection when the dropdown opened, compared on close to tell a real browse from
    /// simply reopening the list.
    /// </summary>
    private SendProfile? _browseSelectionAtOpen;
    /// <summary>
    /// Snapshot of the acknowledge checkbox taken at run start and passed to every exchange of that
    /// run.
    /// </summary>
    private bool _acknowledgeResponse;

    // Each save confirmation bumps this version; the pending label reset
    // only acts while its version is still current, so saving again during
    // the display window just restarts it.
    private int _saveFeedbackVersion;
    // The editable text box inside the combo box template (caret control).
    private TextBox? _profileEditBox;

    // Max chars for response display; avoids TextBox quadratic blowup on huge content.
    private const int MaxResponseDisplayChars = 50000;

    // The raw response now shown in the response box.
    private string? _latestResponseRaw;

    // Segment highlight layer over the response box; redrawn when the
    // response content, scroll position or selection changes.
    private TextBoxHighlightAdorner? _responseAdorner;

    // Tracked so closing waits for a running transmission to finish its
    // teardown before the response store is released.
    private Task? _transmissionTask;
    /// <summary>
    /// Set once the responses are opened. It suppresses the discard prompt on close and keeps the
    /// database file from being deleted.
    /// </summary>
    private bool _responseDbHandedOver;
    /// <summary>
    /// Remembers the user's consent so a repeated close does not ask about discarding again.
    /// </summary>
    private bool _confirmedDiscard;

    // Background index rebuild of the responses. When the window is closed
    // while it is still running, OnClosing cancels the indexing task and
    // closes after it finishes, exactly like a transmission.
    private bool _isIndexing;
    private Task? _indexingTask;
    private CancellationTokenSource? _indexingCts;

    /// <summary>
    /// Fills the labels from the counts, chooses a default scope and restores the last target
    /// before the layout is adjusted for the mode. For example, totalMessages 1 gives the singular
    /// text, while 1234 gives "All 1,234 loaded messages, in file order."
    /// </summary>
    public SendWindow(SqliteRepository repo, IReadOnlyList<long>? selectedMessageIds,
                      long totalMessages, DocumentViewModel? documentVm = null,
                      long filteredMessageCount = 0,
                      TransmissionMode mode = TransmissionMode.Send)
    {
        InitializeComponent();
        WindowHelper.a(this);
        _mode = mode;
        Loaded += (_, _) =>
        {
            App.ApplyCurrentTitleBarTheme(this);
            // The ComboBox is editable: grab its text box for caret control
            // and widen it so the Save button overlay has breathing room.
            if (ProfileCombo.Template?.FindName("PART_EditableTextBox",
                    ProfileCombo) is TextBox editBox)
            {
                _profileEditBox = editBox;
                // Caps typed profile names at 100 characters.
                editBox.MaxLength = 100;
                editBox.Margin = new Thickness(8, 6, 48, 6);
            }
        };
        // Stops the one-second timer so it no longer updates the speed label after the window has
        // gone.
        Closed += (_, _) => StopSpeedReadout();
        // The plain send window's minimum height follows its grown content.
        if (mode == TransmissionMode.Send)
            SizeChanged += KeepMinHeight;
        _repo = repo;
        _selectedMessageIds = selectedMessageIds ?? Array.Empty<long>();
        _totalMessages = totalMessages;
        _documentVm = documentVm;
        _filteredMessageCount = filteredMessageCount;

        SetSelectedMessageText();
        AllMessagesDescription.Text = totalMessages != 1
            ? $"All {totalMessages:N0} loaded messages, in file order."
            : "The loaded message, in file order.";
        // Both conditions must hold. With no active filters, or no matching message, the filtered
        // option stays collapsed, and the re-enable code later skips it because it is not visible.
        if (documentVm?.HasActiveFilters == true && filteredMessageCount > 0)
        {
            FilteredMessagesRadio.Visibility = Visibility.Visible;
            FilteredMessagesDescription.Text = "Only messages matching the current search & filters ("
                + Pluralizer.FormatWithCount(filteredMessageCount, "message", null) + ").";
        }

        if (_selectedMessageIds.Count == 0)
        {
            SelectedMessageRadio.IsEnabled = false;
            AllMessagesRadio.IsChecked = true;
        }

        // Pre-populate host and port from last-used settings
        var settings = App.SettingsService.Load();
        // Stored values replace the XAML defaults only when present. The timeout always starts
        // from the XAML value.
        if (!string.IsNullOrEmpty(settings.LastSendHost))
            HostTextBox.Text = settings.LastSendHost;
        if (settings.LastSendPort.HasValue)
            PortTextBox.Text = settings.LastSendPort.Value.ToString();

        // Runs after the send-mode texts are set, so the exchange-mode texts overwrite them.
        if (mode == TransmissionMode.Bidirectional)
            ConfigureBidirectionalLayout();

        // Load send profiles once the window is loaded.
        Loaded += async (_, _) => await LoadProfilesAsync();
    }

    /// <summary>
    /// Only ever raises MinHeight to the largest height seen, so the window cannot shrink below
    /// content it has grown to show, such as the progress card.
    /// </summary>
    private void KeepMinHeight(object sender, SizeChangedEventArgs e)
    {
        if (e.NewSize.Height > MinHeight)
            MinHeight = e.NewSize.Height;
    }

    // ── Layout ───────────────────────────────────────────────────────────

    private void ConfigureBidirectionalLayout()
    {
        // Swaps every visible text for the exchange-mode strings, including the message-scope
        // descriptions already set by the constructor.
        Title = StringTable.bM();
        HeaderTitle.Text = StringTable.bM();
        HeaderIcon.Text = StringTable.aYr();
        SendButton.Content = StringTable.aYS();
        AllMessagesDescription.Text = _totalMessages != 1
            ? $"{StringTable.aYo()}{_totalMessages:N0}{StringTable.aYs()}"
            : StringTable.aYT();
        FilteredMessagesDescription.Text = StringTable.aYp()
            + Pluralizer.FormatWithCount(_filteredMessageCount, StringTable.aYQ(), null)
            + StringTable.aYt()
            + (_filteredMessageCount == 1 ? StringTable.aYu() : StringTable.aYU());

        // The connection and message cards sit side by side; the response
        // card takes the remaining height.
        SideColumn.Width = new GridLength(300);
        // The connection card gives up the side column so the message card can sit beside it in
        // the same row.
        Grid.SetColumnSpan(ConnectionSection, 1);
        Grid.SetRow(MessagesSection, 1);
        Grid.SetColumn(MessagesSection, 1);
        Grid.SetColumnSpan(MessagesSection, 1);
        MessagesSection.Margin = new Thickness(16, 0, 0, 16);
        SizeToContent = SizeToContent.Manual;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // Height budget is the work area minus 60, but never below 480. For a 1040 work area that
        // is 980, so the values passed are min(860, 980) = 860 and min(640, 980) = 640.
        double availableHeight = Math.Max(480, SystemParameters.WorkArea.Height - 60);
        WindowHelper.A(this, 780, Math.Min(860, availableHeight), 700, Math.Min(640, availableHeight));
        // With SizeToContent switched to manual, the response row takes all remaining height as a
        // star row.
        ResponseRow.Height = new GridLength(1, GridUnitType.Star);
        ResponseSection.Visibility = Visibility.Visible;
        AckResponseCheckBox.Visibility = Visibility.Visible;
        CopyResponseButton.Visibility = Visibility.Visible;
        OpenResponsesButton.Visibility = Visibility.Visible;
        // Sets the initial enabled state and label of the response buttons; no response exists
        // yet, so both start disabled.
        UpdateResponseButtons();
    }

    /// <summary>
    /// Uses the plural texts only for more than one id. With zero ids the singular text still
    /// shows, but the constructor has disabled the option.
    /// </summary>
    private void SetSelectedMessageText()
    {
        int count = _selectedMessageIds.Count;
        bool bidirectional = _mode == TransmissionMode.Bidirectional;
        if (count > 1)
        {
            SelectedMessageTitle.Text = StringTable.aYi();
            SelectedMessageDescription.Text = !bidirectional
                ? $"{StringTable.aYV()}{count:N0}{StringTable.aYv()}"
                : $"{StringTable.aYV()}{count:N0}{StringTable.aYW()}";
            return;
        }
        SelectedMessageTitle.Text = StringTable.aYw();
        SelectedMessageDescription.Text = bidirectional ? StringTable.aYx() : StringTable.aYX();
    }

    // ── Send profiles ────────────────────────────────────────────────────

    private SendProfile? SelectedProfile
        => ProfileCombo.SelectedItem as SendProfile;

    /// <summary>
    /// Trims the name and compares case-insensitively, so " ward a " finds "Ward A". Empty or
    /// whitespace names never match.
    /// </summary>
    private SendProfile? FindProfileByName(string? name)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        return _profiles.FirstOrDefault(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Delete also stays disabled during a run, while _cts is non-null.
    /// </summary>
    private void UpdateProfileButtons()
    {
        // Only an exact name match can be deleted (Save confirms overwrites
        // for the same case-insensitive key, so it never creates duplicates).
        DeleteProfileButton.IsEnabled = _cts == null
            && FindProfileByName(ProfileCombo.Text) != null;
    }

    /// <summary>
    /// Reloads from the service, sorts by name and rebinds the combo. When an id is given, that
    /// profile becomes both the selection and _appliedProfile; otherwise _appliedProfile is
    /// cleared, so a later save under an existing name asks before overwriting.
    /// </summary>
    private async Task LoadProfilesAsync(string? selectProfileId = null)
    {
        try
        {
            var settings = await _profileService.LoadAsync();
            _profiles = settings.Profiles
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            ProfileCombo.ItemsSource = _profiles;
            if (selectProfileId != null)
            {
                ProfileCombo.SelectedItem = _profiles.FirstOrDefault(p => p.Id == selectProfileId);
                _appliedProfile = SelectedProfile;
            }
            else _appliedProfile = null;
            UpdateProfileButtons();
        }
        catch
        {
            // The save/delete calls report their own errors; a load
            // failure just leaves an empty list and disabled buttons.
        }
    }

    /// <summary>
    /// Marks the profile as applied, so saving it again under its own name updates it without the
    /// overwrite prompt.
    /// </summary>
    private void ApplyProfile(SendProfile profile)
    {
        _appliedProfile = profile;
        HostTextBox.Text = profile.Host;
        PortTextBox.Text = profile.Port.ToString();
        TimeoutTextBox.Text = profile.TimeoutSeconds.ToString();
        RetryCheckBox.IsChecked = profile.RetryOnFailure;
    }

    // Profiles apply on browse (opening the dropdown counts): the selection
    // at open is remembered, and closing with a different profile selected
    // fills these fields as defaults for editing.
    private void ProfileCombo_DropDownOpened(object? sender, EventArgs e)
        => _browseSelectionAtOpen = SelectedProfile;

    private void ProfileCombo_DropDownClosed(object? sender, EventArgs e)
    {
        var selected = SelectedProfile;
        // The reference check works because the combo items come from _profiles itself.
        // Reselecting the profile shown at open leaves hand edits in the fields untouched.
        if (selected != null && !ReferenceEquals(selected, _browseSelectionAtOpen))
            ApplyProfile(selected);
    }

    /// <summary>
    /// The profile whose values last filled the fields or that was last saved. Its Id decides
    /// whether a name clash needs confirmation.
    /// </summary>
    private SendProfile? _appliedProfile;

    private void ProfileCombo_SelectionChanged(object sender,
        SelectionChangedEventArgs e) => UpdateProfileButtons();

    private void ProfileCombo_TextChanged(object sender, TextChangedEventArgs e)
        => UpdateProfileButtons();

    private void ClearProfile_Click(object sender, RoutedEventArgs e)
    {
        // Cleared first so a save after Clear treats any existing name as someone else's profile
        // and asks before overwriting.
        _appliedProfile = null;
        ProfileCombo.SelectedItem = null;
        // Clear the name and focus the inner text box so a new name can be
        // typed right away.
        ProfileCombo.Text = "";
        if (_profileEditBox != null) _profileEditBox.Focus();
        else ProfileCombo.Focus();
    }

    private void ProfileCombo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter saves — the name field is single-line, so no newline
        // insertion to worry about; it works while typing or browsing.
        if (e.Key == System.Windows.Input.Key.Return
            && !ProfileCombo.IsDropDownOpen
            && SaveProfileButton.IsEnabled)
        {
            e.Handled = true;
            SaveProfile_Click(sender, e);
        }
    }

    /// <summary>
    /// Validation runs first, so an out-of-range port or timeout never reaches a stored profile.
    /// The clash check re-reads the stored profiles rather than trusting _profiles.
    /// </summary>
    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInputs(out var host, out var port, out var timeout)) return;

        // An empty name box asks for the name in the save dialog.
        var name = ProfileCombo.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            var picker = new SaveSendProfileDialog(null) { Owner = this };
            if (picker.ShowDialog() != true) return;
            name = picker.ProfileName;
        }

        // Both buttons stay off across the awaits so a second click cannot start an overlapping
        // save or delete.
        SaveProfileButton.IsEnabled = false;
        DeleteProfileButton.IsEnabled = false;
        bool saved = false;
        try
        {
            var settings = await _profileService.LoadAsync();
            var existing = settings.Profiles.FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // The prompt appears only when the name belongs to a profile other than the applied
            // one. After applying "Lab" and editing the port, saving as "lab" updates it silently;
            // after Clear, saving as "Lab" asks first.
            if (existing != null && existing.Id != _appliedProfile?.Id)
            {
                var overwrite = MessageBox.Show(this,
                    $"Overwrite the profile '{existing.Name}' with the current settings?",
                    "SEND PROFILES", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining still runs the finally block, which re-enables the buttons, and saved
                // stays false, so no confirmation label shows.
                if (overwrite != MessageBoxResult.Yes) return;
            }

            // Reusing the existing object keeps its Id, so saving updates that entry instead of
            // adding a second profile with the same name.
            var profile = existing ?? new SendProfile();
            profile.Name = name;
            profile.Host = host;
            profile.Port = port;
            profile.TimeoutSeconds = timeout;
            profile.RetryOnFailure = RetryCheckBox.IsChecked == true;
            profile.LastUsed = DateTime.UtcNow;
            await _profileService.SaveProfileAsync(profile);
            // The reload selects the saved profile and makes it the applied one.
            await LoadProfilesAsync(profile.Id);
            saved = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the send profile: " + ex.Message,
                "SEND PROFILES", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Save stays disabled if a run started meanwhile.
            SaveProfileButton.IsEnabled = _cts == null;
            UpdateProfileButtons();
        }
        // Runs after the finally block, so the button is already enabled while it shows the
        // confirmation.
        if (saved) await ShowSaveFeedbackAsync();
    }

    private async Task ShowSaveFeedbackAsync()
    {
        // The button briefly flips to a confirmation. Each save bumps the
        // version so the reset only lands on the latest confirmation.
        var version = ++_saveFeedbackVersion;
        SaveProfileButton.Content = "✓ Saved";
        try
        {
            await Task.Delay(1500);
        }
        catch
        {
            // Deliberate: a missed reset only affects this cosmetic label.
        }
        if (version == _saveFeedbackVersion)
            SaveProfileButton.Content = "Save Profile…";
    }

    /// <summary>
    /// Deletes the profile whose name matches the typed text, after confirmation. The reload clears
    /// the selection and _appliedProfile, and the name box is then emptied.
    /// </summary>
    private async void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        var profile = FindProfileByName(ProfileCombo.Text);
        if (profile == null) return;
        if (MessageBox.Show(this, $"Delete the send profile '{profile.Name}'?",
                "SEND PROFILES", MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        SaveProfileButton.IsEnabled = false;
        DeleteProfileButton.IsEnabled = false;
        try
        {
            await _profileService.DeleteProfileAsync(profile.Id);
            await LoadProfilesAsync();
            ProfileCombo.Text = "";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not delete the send profile: " + ex.Message,
                "SEND PROFILES", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SaveProfileButton.IsEnabled = _cts == null;
            UpdateProfileButtons();
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Validation fails before any state changes, so an invalid field leaves the window as it
        // was.
        if (!ValidateInputs(out var host, out var port, out var timeout)) return;

        bool sendAll = AllMessagesRadio.IsChecked == true;
        bool sendFiltered = FilteredMessagesRadio.IsChecked == true;
        // Scope priority is all, then filtered, then selected. Choosing All with 3,000 loaded
        // messages prompts with 3,000.
        long messageCount = sendAll ? _totalMessages
            : sendFiltered ? _filteredMessageCount
            : _selectedMessageIds.Count;

        if (messageCount > 1)
        {
            var confirm = MessageBox.Show(this,
                $"You're about to send {messageCount:N0} messages to {host}:{port}.\n" +
                $"If that was a mistake, stop now. Otherwise, I'll begin shortly.",
                "SEND MESSAGES", MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;
        }

        // Save settings for next time.
        try
        {
            var settings = App.SettingsService.Load();
            settings.LastSendHost = host;
            settings.LastSendPort = port;
            App.SettingsService.Save(settings);
        }
        catch
        {
            // Deliberate: failing to remember the last target does not stop the send.
        }

        // Every input that feeds the run is disabled so the values captured next cannot drift from
        // what the fields show. ShowSendAgain or ResetUI turn them back on.
        ProgressSection.Visibility = Visibility.Visible;
        SendButton.Visibility = Visibility.Collapsed;
        SendAgainButton.Visibility = Visibility.Collapsed;
        PauseButton.Visibility = Visibility.Visible;
        PauseButton.IsEnabled = true;
        PauseButton.Content = "⏸ Pause";
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        CancelButton.Content = "✕ Cancel";
        HostTextBox.IsEnabled = false;
        PortTextBox.IsEnabled = false;
        TimeoutTextBox.IsEnabled = false;
        RetryCheckBox.IsEnabled = false;
        ProfileCombo.IsEnabled = false;
        SaveProfileButton.IsEnabled = false;
        DeleteProfileButton.IsEnabled = false;
        SelectedMessageRadio.IsEnabled = false;
        AllMessagesRadio.IsEnabled = false;
        FilteredMessagesRadio.IsEnabled = false;
        AckResponseCheckBox.IsEnabled = false;
        CopyResponseButton.IsEnabled = false;
        OpenResponsesButton.IsEnabled = false;

        // Creating _cts marks the run as active for every button helper. _runTotal and _runTimeout
        // feed DescribeExchange for the response card.
        _cts = new CancellationTokenSource();
        _sentCount = 0;
        _errorCount = 0;
        _retryCount = 0;
        _isPaused = false;
        _acknowledgeResponse = AckResponseCheckBox.IsChecked == true;
        _runTotal = messageCount;
        _runTimeout = timeout;
        _runResponses = 0;
        _runAckOnly = 0;

        if (_mode == TransmissionMode.Bidirectional)
            ResetResponseCard();

        // Stamp the profile matching the shown name as last used.
        var sentProfile = FindProfileByName(ProfileCombo.Text);
        if (sentProfile != null)
        {
            try
            {
                await _profileService.SetLastUsedAsync(sentProfile.Id);
            }
            catch
            {
                // Deliberate: a failed last-used stamp is cosmetic — the send proceeds normally.
            }
        }

        StartSpeedReadout();
        // Read after the awaits; the checkbox is already disabled, so it still holds the value
        // shown at start.
        bool retryEnabled = RetryCheckBox.IsChecked == true;
        // Stored before awaiting so OnClosing can see the unfinished task and wait for it.
        _transmissionTask = RunTransmissionAsync(host, port, timeout,
            retryEnabled, sendAll, sendFiltered, _cts.Token);
        await _transmissionTask;
    }

    /// <summary>
    /// Routes the run to the matching sender and turns its outcome into the status line. A normal
    /// finish or a cancellation leaves the window in the finished state with Send Again. Any other
    /// exception shows a red failure and returns the window to configuration through ResetUI.
    /// </summary>
    private async Task RunTransmissionAsync(string host, int port, int timeout,
        bool retryEnabled, bool sendAll, bool sendFiltered, CancellationToken ct)
    {
        try
        {
            if (sendAll)
                await SendMessagesFromSourceAsync(
                    ThreadPoolAsyncEnumerable.EnumerateOnThreadPool(
                        _repo.StreamRawMessagesAsync("", null, ct), ct),
                    _totalMessages, host, port, timeout, retryEnabled, ct);
            else if (sendFiltered)
                await SendMessagesFromSourceAsync(
                    ThreadPoolAsyncEnumerable.EnumerateOnThreadPool(
                        _documentVm!.StreamFilteredMessagesAsync(ct), ct),
                    _filteredMessageCount, host, port, timeout, retryEnabled, ct);
            else if (_selectedMessageIds.Count == 1)
                await SendSingleMessageAsync(host, port, timeout, retryEnabled,
                    _selectedMessageIds[0], ct);
            else if (_selectedMessageIds.Count > 1)
                await SendMessagesFromSourceAsync(ReadSelectedMessagesAsync(ct),
                    _selectedMessageIds.Count, host, port, timeout, retryEnabled, ct);

            // A skipped or failed message leaves _errorCount above zero, so the status line ends
            // in red with the sent and error counts, after the failure text a failed message left
            // there, instead of the success summary. The exchange summary adds the ACK-only count
            // only when it is non-zero.
            if (_errorCount == 0)
            {
                StatusLabel.Text = _mode == TransmissionMode.Bidirectional
                    ? $"✓  {_sentCount:N0} exchanged, {Pluralizer.FormatWithCount(_runResponses, "response", null)}"
                      + (_runAckOnly > 0 ? $", {_runAckOnly:N0} with ACK (sent back)" : "")
                    : $"✓  {_sentCount:N0} sent";
                StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else
            {
                StatusLabel.Text = (string.IsNullOrEmpty(StatusLabel.Text) ? "" : StatusLabel.Text + " — ")
                    + $"{_sentCount:N0} sent, {Pluralizer.FormatWithCount(_errorCount, "error", null)}";
                StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36));
            }
            PauseButton.Visibility = Visibility.Collapsed;
            ShowSendAgain();
        }
        catch (OperationCanceledException)
        {
            // Reports how far the run got before the token fired; messages not yet reached are
            // neither sent nor counted as errors.
            StatusLabel.Text = $"Cancelled after {_sentCount:N0} message(s); {Pluralizer.FormatWithCount(_errorCount, "error", null)}";
            StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
            PauseButton.Visibility = Visibility.Collapsed;
            ShowSendAgain();
        }
        catch (Exception ex)
        {
            // Reached by non-retryable failures of a single send, by source read failures, or by
            // connection failures with retry off on the single path.
            StatusLabel.Text = "Send failed: " + ex.Message;
            StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36));
            ResetUI();
        }
    }

    /// <summary>
    /// Finished state: stops the readout, clears _cts so the helpers see an idle window, and
    /// re-enables the inputs. Radio enabling follows the constructor rules, so an empty selection
    /// or a hidden filtered option stays off.
    /// </summary>
    private void ShowSendAgain()
    {
        StopSpeedReadout();

        _cts?.Dispose();
        _cts = null;

        SendAgainButton.Visibility = Visibility.Visible;
        PauseButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;

        HostTextBox.IsEnabled = true;
        PortTextBox.IsEnabled = true;
        TimeoutTextBox.IsEnabled = true;
        RetryCheckBox.IsEnabled = true;
        AckResponseCheckBox.IsEnabled = true;
        ProfileCombo.IsEnabled = true;
        SaveProfileButton.IsEnabled = true;
        UpdateProfileButtons();
        UpdateResponseButtons();
        if (_selectedMessageIds.Count > 0)
            SelectedMessageRadio.IsEnabled = true;
        AllMessagesRadio.IsEnabled = true;
        if (FilteredMessagesRadio.Visibility == Visibility.Visible)
            FilteredMessagesRadio.IsEnabled = true;
    }

    private async void SendAgain_Click(object sender, RoutedEventArgs e)
    {
        // Return to the configuration state, then start a new send.
        ResetUI();
        // Send_Click validates and confirms again, so the new run uses whatever the fields hold
        // now.
        Send_Click(sender, e);
    }

    private void StartSpeedReadout()
    {
        // The baseline is the global byte total at run start, so the first sample covers only
        // traffic since this run began.
        _rateMeter.Reset(
            NetworkUsageTracker.TotalBytesSent + NetworkUsageTracker.TotalBytesReceived,
            DateTime.UtcNow);
        SpeedLabel.Text = "";

        _speedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Removed before being added, so reusing the timer across runs never attaches the handler
        // twice.
        _speedTimer.Tick -= SpeedTimer_Tick;
        _speedTimer.Tick += SpeedTimer_Tick;
        _speedTimer.Start();
    }

    private void SpeedTimer_Tick(object? sender, EventArgs e)
    {
        // Counts received bytes as well as sent ones; the meter turns the change since the last
        // sample into a rate.
        long total = NetworkUsageTracker.TotalBytesSent + NetworkUsageTracker.TotalBytesReceived;
        double bps = _rateMeter.Sample(total, DateTime.UtcNow);
        SpeedLabel.Text = "Send Speed: " + ByteRateMeter.Format(bps);
    }

    private void StopSpeedReadout()
    {
        _speedTimer?.Stop();
        SpeedLabel.Text = "";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Builds the progress detail from _sentCount and the total. The noun form follows the total,
    /// not the sent count, and exchange mode appends the response count; skipped or failed
    /// messages add the error count.
    /// </summary>
    private string SentDetail(long totalCount)
    {
        string detail = $"{_sentCount:N0}{StringTable.aEE()}{totalCount:N0}{StringTable.FK()}"
            + $"{Pluralizer.ChooseForm(totalCount, StringTable.aEl(), null)}{StringTable.ayA()}";
        if (_mode == TransmissionMode.Bidirectional)
            detail = detail + StringTable.fU() + Pluralizer.FormatWithCount(_runResponses, StringTable.aya(), null);
        if (_errorCount > 0)
            detail += $", {Pluralizer.FormatWithCount(_errorCount, "error", null)}";
        return detail;
    }

    // ── Transmission logic ────────────────────────────────────────────────

    private async Task SendMessagesFromSourceAsync(
        IAsyncEnumerable<(long MessageId, string RawMessage)> source,
        long totalCount, string host, int port, int timeout,
        bool retryEnabled, CancellationToken ct)
    {
        // Batch loop over one reused connection. Each message waits out a pause, then the inner
        // loop connects if needed, transmits, and either records a success or handles the failure.
        // The connection is rebuilt only after it drops or a failure disposes it.
        ProgressBar.Maximum = totalCount;
        ProgressBar.Value = 0;
        ProgressDetail.Text = SentDetail(totalCount);

        // Client, stream and reader are always replaced together because the reader is bound to
        // one stream; none of them may outlive a reconnect.
        TcpClient? client = null;
        NetworkStream? stream = null;
        MessageReader? reader = null;

        try
        {
            await foreach (var (messageId, raw) in source)
            {
                ct.ThrowIfCancellationRequested();

                // Checked once per message, between messages, polling every 100 ms. The token ends
                // the wait, so cancel still works while paused.
                while (_isPaused) { await Task.Delay(100, ct); ct.ThrowIfCancellationRequested(); }

                bool skipped = false;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        // TcpClient.Connected reflects the last socket operation, so a peer that
                        // dropped silently is noticed only when the next write or read fails and
                        // lands in the catch below.
                        if (client == null || !client.Connected)
                        {
                            client?.Dispose();
                            client = null;
                            stream = null;
                            reader = null;
                            ProgressLabel.Text = $"Connecting to {host}:{port}…";
                            client = await MllpTransport.ConnectTcpClientAsync(host, port, timeout, ct);
                            stream = client.GetStream();
                            reader = new MessageReader(stream);
                        }

                        // Safe to dereference here because stream and reader are assigned together
                        // with the client above.
                        await TransmitOneAsync(stream!, reader!, timeout, messageId, raw, ct);

                        _sentCount++;
                        // A success resets the retry number, so the next failure counts from 1
                        // again.
                        _retryCount = 0;
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown before the general catch so a cancellation reaches
                        // RunTransmissionAsync as a cancel, not as a message failure.
                        throw;
                    }
                    catch (NakException nakEx)
                    {
                        // The connection is dropped first, so a retry reconnects and sends on a
                        // fresh stream rather than reusing the one that carried the rejected
                        // exchange.
                        stream = null;
                        reader = null;
                        client?.Dispose();
                        client = null;

                        // Yes resends the same message. No counts an error and goes on with the
                        // next message.
                        if (ShowNakDialog(nakEx.NakDetails) == MessageBoxResult.Yes)
                        {
                            _retryCount++;
                            StatusLabel.Text = "Retrying…";
                            StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
                            continue;
                        }

                        _errorCount++;
                        StatusLabel.Text = "NAK received. Message skipped.";
                        StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36));
                        // Progress counts handled messages, both sent and failed.
                        ProgressBar.Value = _sentCount + _errorCount;
                        ProgressDetail.Text =
                            $"{_sentCount:N0} / {totalCount:N0} ({Pluralizer.ChooseForm(totalCount, StringTable.aEl(), null)})" +
                            $", {Pluralizer.FormatWithCount(_errorCount, "error", null)}";
                        ProgressLabel.Text = "Message skipped due to NAK.";
                        skipped = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        stream = null;
                        reader = null;
                        client?.Dispose();
                        client = null;

                        // Retries only socket or I/O failures, and only when retry is on. Any
                        // other error, or retry off, counts the message as failed and ends the
                        // batch.
                        bool isConnFailure = IsConnectionFailure(ex);
                        if (retryEnabled && isConnFailure)
                        {
                            _retryCount++;
                            StatusLabel.Text = "Connection lost: " + ex.Message;
                            StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
                            ProgressDetail.Text = $"{_sentCount:N0} / {totalCount:N0} ({Pluralizer.ChooseForm(totalCount, StringTable.aEl(), null)}) — reconnecting…";

                            // Waits one second per timeout second while the label counts down; a
                            // timeout of 30 gives labels from 30s down to 1s. The token can cancel
                            // mid-wait. The message is then resent on a new connection, with no
                            // limit on attempts.
                            for (int countdown = timeout; countdown > 0; countdown--)
                            {
                                ProgressLabel.Text = $"Connection failed (retry #{_retryCount}). Retrying in {countdown}s…";
                                await Task.Delay(1000, ct);
                            }
                            continue;
                        }

                        _errorCount++;
                        StatusLabel.Text = $"Message {messageId} failed: {ex.Message}";
                        StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36));
                        ProgressBar.Value = _sentCount + _errorCount;
                        ProgressDetail.Text =
                            $"{_sentCount:N0} / {totalCount:N0} ({Pluralizer.ChooseForm(totalCount, StringTable.aEl(), null)})" +
                            $", {Pluralizer.FormatWithCount(_errorCount, "error", null)}";
                        ProgressLabel.Text = "Message skipped due to error.";
                        return;
                    }
                }

                if (skipped)
                    continue;

                // Reached only after a success broke out of the inner loop.
                ProgressBar.Value = _sentCount + _errorCount;
                ProgressDetail.Text = SentDetail(totalCount);
                ProgressLabel.Text = $"Sending to {host}:{port}…";
                StatusLabel.Text = "";

                // Gives the UI thread a chance to handle input and render between messages.
                await Task.Yield();
            }
        }
        finally
        {
            // Closes whatever connection is still open when the loop completes, is cancelled or
            // returns early.
            stream?.Dispose();
            client?.Dispose();
        }
    }

    /// <summary>
    /// Reads each selected message lazily, in selection order, one repository call per item as the
    /// loop asks for it. EnumeratorCancellation passes the token given to the enumerator into ct.
    /// </summary>
    private async IAsyncEnumerable<(long MessageId, string RawMessage)> ReadSelectedMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        foreach (var id in _selectedMessageIds)
        {
            ct.ThrowIfCancellationRequested();
            string raw = await _repo.GetRawMessageAsync(id, ct);
            yield return (id, raw);
        }
    }

    /// <summary>
    /// Sends one message with a new connection per attempt. A NAK the user declines returns
    /// normally; a non-retryable error is counted and rethrown, so RunTransmissionAsync shows the
    /// red failure and resets the window.
    /// </summary>
    private async Task SendSingleMessageAsync(string host, int port, int timeout,
        bool retryEnabled, long messageId, CancellationToken ct)
    {
        ProgressBar.Maximum = 1;
        ProgressBar.Value = 0;
        ProgressDetail.Text = SentDetail(1);
        ProgressLabel.Text = $"Sending to {host}:{port}…";

        // Read once before the retry loop, so every attempt resends the same text.
        string raw = await _repo.GetRawMessageAsync(messageId, ct);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (_mode == TransmissionMode.Send)
                    await SendMessageAsync(host, port, timeout, raw, ct);
                else
                    await ExchangeSingleAsync(host, port, timeout, messageId, raw, ct);
                _sentCount++;
                _retryCount = 0;
                ProgressBar.Value = 1;
                ProgressDetail.Text = SentDetail(1);
                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (NakException nakEx)
            {
                if (ShowNakDialog(nakEx.NakDetails) == MessageBoxResult.Yes)
                {
                    _retryCount++;
                    StatusLabel.Text = "Retrying…";
                    StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
                    continue;
                }
                // With _errorCount now 1, RunTransmissionAsync leaves this status in place and
                // offers Send Again.
                _errorCount++;
                StatusLabel.Text = "NAK received.";
                StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36));
                ProgressLabel.Text = "Message skipped due to NAK.";
                return;
            }
            catch (Exception ex)
            {
                bool isConnFailure = IsConnectionFailure(ex);
                if (retryEnabled && isConnFailure)
                {
                    _retryCount++;
                    StatusLabel.Text = "Connection lost: " + ex.Message;
                    StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
                    ProgressDetail.Text = $"{_sentCount:N0} / 1 — reconnecting…";
                    for (int countdown = timeout; countdown > 0; countdown--)
                    {
                        ProgressLabel.Text = $"Connection failed (retry #{_retryCount}). Retrying in {countdown}s…";
                        await Task.Delay(1000, ct);
                    }
                    continue;
                }
                _errorCount++;
                throw;
            }
        }
    }

    // One message over an open connection: a plain send waits for its
    // acknowledgement; a bidirectional exchange also records the response.
    private async Task TransmitOneAsync(NetworkStream stream, MessageReader reader,
        int timeout, long messageId, string raw, CancellationToken ct)
    {
        if (_mode == TransmissionMode.Send)
        {
            await MllpTransport.SendAckAsync(stream, reader, timeout, raw, ct);
            return;
        }
        ApiPayloads.ExchangeResult result = await MllpTransport.ExchangeMessageAsync(stream, reader, timeout, raw,
            _acknowledgeResponse, ct);
        // Called before the caller increments _sentCount, so RecordExchangeAsync sees the count of
        // earlier messages and adds one for this message's position.
        await RecordExchangeAsync(messageId, result);
    }

    /// <summary>
    /// Owns its connection: the client and stream are disposed whether the exchange returns or
    /// throws, so each retry in SendSingleMessageAsync starts clean.
    /// </summary>
    private async Task ExchangeSingleAsync(string host, int port, int timeout,
        long messageId, string raw, CancellationToken ct)
    {
        using var client = await MllpTransport.ConnectTcpClientAsync(host, port, timeout, ct);
        await using var stream = client.GetStream();
        await TransmitOneAsync(stream, new MessageReader(stream), timeout, messageId, raw, ct);
    }

    /// <summary>
    /// Same one-connection-per-call pattern as ExchangeSingleAsync, for a plain send that only
    /// waits for the acknowledgement.
    /// </summary>
    private static async Task SendMessageAsync(
        string host, int port, int timeout, string message, CancellationToken ct)
    {
        using var client = await MllpTransport.ConnectTcpClientAsync(host, port, timeout, ct);
        await using var stream = client.GetStream();
        await MllpTransport.SendAckAsync(stream, new MessageReader(stream), timeout, message, ct);
    }

    // ── Window lifecycle ───────────────────────────────────────────────────

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only exchange mode guards closing, because it owns a response store that must stay open
        // while a run writes to it or the index is rebuilt. The close is cancelled, the work is
        // told to stop, and CloseAfterAsync closes again afterwards.
        if (_mode == TransmissionMode.Bidirectional)
        {
            if (_isIndexing)
            {
                e.Cancel = true;
                _indexingCts?.Cancel();
                _ = CloseAfterAsync(_indexingTask);
                return;
            }

            var transmission = _transmissionTask;
            if (transmission != null && !transmission.IsCompleted)
            {
                e.Cancel = true;
                _cts?.Cancel();
                // Also set so nothing is left waiting on the pause event.
                _pauseEvent.Set();
                _ = CloseAfterAsync(_transmissionTask);
                return;
            }

            // A single stored response is discarded without asking. From two upwards the user must
            // confirm, and No is the default.
            if (_responseCount > 1 && !_responseDbHandedOver && !_confirmedDiscard)
            {
                if (MessageBox.Show(this,
                        $"{StringTable.ayv()}{_responseCount:N0}{StringTable.ayW()}" + StringTable.ayw(),
                        StringTable.ayX(), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                _confirmedDiscard = true;
            }
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Waits at most five seconds and ignores the task's outcome, then clears the busy markers so
    /// the repeated OnClosing passes those checks and either prompts or closes.
    /// </summary>
    private async Task CloseAfterAsync(Task? task)
    {
        try
        {
            if (task != null)
                await task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // The task's own error handling has reported the failure; closing goes ahead.
        }
        _isIndexing = false;
        _transmissionTask = null;
        Close();
    }

    /// <summary>
    /// Toggles _isPaused, which the batch loop polls between messages, so a message in flight
    /// finishes first. Resuming rebuilds the progress label from the current field texts.
    /// </summary>
    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (_isPaused)
        {
            _isPaused = false;
            _pauseEvent.Set();
            PauseButton.Content = "⏸ Pause";
            ProgressLabel.Text = $"Sending to {HostTextBox.Text}:{PortTextBox.Text}…";
            return;
        }
        _isPaused = true;
        _pauseEvent.Reset();
        PauseButton.Content = StringTable.ayZ();
        ProgressLabel.Text = StringTable.ayz();
    }

    /// <summary>
    /// During a run the first click requests cancellation and disables Cancel and Pause until the
    /// run unwinds. With no run, or once cancellation has been requested, the button closes the
    /// window.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            CancelButton.IsEnabled = false;
            CancelButton.Content = StringTable.aZA();
            PauseButton.IsEnabled = false;
            ProgressLabel.Text = StringTable.aZA();
            _pauseEvent.Set();
            _cts.Cancel();
            return;
        }
        Close();
    }

    /// <summary>
    /// Checks host, port and timeout in that order and stops at the first bad one with a warning
    /// and focus on its field. Port must be 1–65535 and timeout 1–300 seconds: "0" or "70000"
    /// fails, " 2575 " passes after trimming. The out values are meaningful only when it returns
    /// true.
    /// </summary>
    private bool ValidateInputs(out string host, out int port, out int timeout)
    {
        host = HostTextBox.Text.Trim();
        port = 0;
        timeout = 0;
        if (string.IsNullOrEmpty(host))
        { MessageBox.Show(this, "Please enter a host name or IP address.", StringTable.aZB(), MessageBoxButton.OK, MessageBoxImage.Warning); HostTextBox.Focus(); return false; }
        if (!int.TryParse(PortTextBox.Text.Trim(), out port) || port is < 1 or > 65535)
        { MessageBox.Show(this, "Port must be between 1 and 65535.", StringTable.aZB(), MessageBoxButton.OK, MessageBoxImage.Warning); PortTextBox.Focus(); return false; }
        if (!int.TryParse(TimeoutTextBox.Text.Trim(), out timeout) || timeout is < 1 or > 300)
        { MessageBox.Show(this, "Timeout must be between 1 and 300 seconds.", StringTable.aZB(), MessageBoxButton.OK, MessageBoxImage.Warning); TimeoutTextBox.Focus(); return false; }
        return true;
    }

    /// <summary>
    /// Back to configuration: Send replaces Send Again, with the same re-enabling and radio rules
    /// as ShowSendAgain.
    /// </summary>
    private void ResetUI()
    {
        StopSpeedReadout();

        _cts?.Dispose();
        _cts = null;

        SendButton.Visibility = Visibility.Visible;
        SendAgainButton.Visibility = Visibility.Collapsed;
        PauseButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;

        HostTextBox.IsEnabled = true;
        PortTextBox.IsEnabled = true;
        TimeoutTextBox.IsEnabled = true;
        RetryCheckBox.IsEnabled = true;
        AckResponseCheckBox.IsEnabled = true;
        ProfileCombo.IsEnabled = true;
        SaveProfileButton.IsEnabled = true;
        UpdateProfileButtons();
        UpdateResponseButtons();
        if (_selectedMessageIds.Count > 0)
            SelectedMessageRadio.IsEnabled = true;
        AllMessagesRadio.IsEnabled = true;
        if (FilteredMessagesRadio.Visibility == Visibility.Visible)
            FilteredMessagesRadio.IsEnabled = true;
    }

    private MessageBoxResult ShowNakDialog(string nakDetails)
    {
        string message = nakDetails +
            "\n\nDo you want to retry sending this message?" +
            "\nNo = skip this message and continue sending the rest.";

        // No is the default button, so accepting the default skips the message rather than
        // resending it.
        return MessageBox.Show(this, message, "Server NAK",
            MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No, MessageBoxOptions.None);
    }

    /// <summary>
    /// True for a SocketException or IOException anywhere along the inner-exception chain. An
    /// exception wrapping an IOException counts; a plain InvalidOperationException does not.
    /// </summary>
    internal static bool IsConnectionFailure(Exception ex)
    {
        if (ex is SocketException) return true;
        if (ex is IOException) return true;
        if (ex.InnerException is not null
            && IsConnectionFailure(ex.InnerException)) return true;
        return false;
    }

    /// <summary>
    /// Final teardown: stops any run, releases the pause event before disposing it, then disposes
    /// the response store and deletes it unless it was handed over.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _cts?.Cancel();
        _pauseEvent.Set();
        _pauseEvent.Dispose();
        CleanupResponseStore();
        _indexingCts?.Dispose();
        base.OnClosed(e);
    }
}
