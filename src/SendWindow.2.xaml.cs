/*
 * Sends stored HL7 messages to a host over TCP with MLLP framing, either the one selected message
 * or every message streamed from the repository. Send_Click validates the form, locks the inputs
 * and runs SendSingleMessageAsync or SendAllMessagesAsync. Both frame each message and wait for
 * the reply through SendMessageOnStreamAsync, which raises NakException for reject or error
 * acknowledgements. The counters, pause flag and cancellation source are shared between the click
 * handlers and the running send. Connection failures can be retried after a countdown, while a NAK
 * asks the user whether to retry or stop.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace WelviRo;

public partial class SendWindow : Window
{
    private readonly SqliteRepository _repo;
    private readonly long? _selectedMessageId; // null if no message selected
    /// <summary>
    /// The progress bar and the counts shown to the user use this figure, but the send-all loop
    /// itself runs until the repository stream ends.
    /// </summary>
    private readonly long _totalMessages;
    
    /// <summary>
    /// Created fresh for each send run; Cancel_Click and OnClosed cancel it, and the send methods
    /// observe its token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts signalled (not paused) and is toggled together with _isPaused; the sending loop
    /// checks _isPaused.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent = new(true);
    private bool _isPaused;
    
    /// <summary>
    /// These counters are reset at the start of each run; _retryCount numbers the retries of the
    /// current message and returns to 0 after each success.
    /// </summary>
    private int _sentCount;
    private int _errorCount;
    private int _retryCount;
    
    // MLLP frame characters
    private const byte MLLP_START = 0x0B; // VT (Vertical Tab)
    private const byte MLLP_END_1 = 0x1C; // FS (File Separator)
    private const byte MLLP_END_2 = 0x0D; // CR (Carriage Return)

    /// <summary>
    /// Without a selected message only the send-all option is usable, so its radio is preselected
    /// and the other is disabled.
    /// </summary>
    public SendWindow(SqliteRepository repo, long? selectedMessageId, long totalMessages)
    {
        InitializeComponent();
        Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
        _repo = repo;
        _selectedMessageId = selectedMessageId;
        _totalMessages = totalMessages;
        
        AllMessagesDescription.Text = $"Send all {totalMessages:N0} messages in this tab";
        
        if (!selectedMessageId.HasValue)
        {
            SelectedMessageRadio.IsEnabled = false;
            AllMessagesRadio.IsChecked = true;
        }
    }

    /// <summary>
    /// Because this is an async void event handler, every exception from the send methods is caught
    /// here. Success or a stop after a NAK leaves a Close button, cancellation shows the counts,
    /// and any other error restores the form through ResetUI so the user can edit and send again.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInputs(out var host, out var port, out var timeout))
            return;
            
        var sendAll = AllMessagesRadio.IsChecked == true;
        var messageCount = sendAll ? _totalMessages : 1;
        
        // Only a multi-message batch asks for confirmation; with 1 message in the tab the prompt
        // is skipped.
        if (sendAll && messageCount > 1)
        {
            var result = MessageBox.Show(
                this,
                $"You are about to send {messageCount:N0} messages to {host}:{port}.\n\nDo you want to continue?",
                "Confirm Send",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
                
            if (result != MessageBoxResult.Yes)
                return;
        }
        
        // Start sending
        ProgressSection.Visibility = Visibility.Visible;
        SendButton.Visibility = Visibility.Collapsed;
        PauseButton.Visibility = Visibility.Visible;
        
        // The inputs stay locked while sending because the running task has already captured the
        // host, port, timeout and retry settings.
        HostTextBox.IsEnabled = false;
        PortTextBox.IsEnabled = false;
        TimeoutTextBox.IsEnabled = false;
        RetryCheckBox.IsEnabled = false;
        SelectedMessageRadio.IsEnabled = false;
        AllMessagesRadio.IsEnabled = false;
        
        _cts = new CancellationTokenSource();
        _sentCount = 0;
        _errorCount = 0;
        _retryCount = 0;
        _isPaused = false;
        
        var retryEnabled = RetryCheckBox.IsChecked == true;

        try
        {
            if (sendAll)
            {
                await SendAllMessagesAsync(host, port, timeout, retryEnabled, _cts.Token);
            }
            else if (_selectedMessageId.HasValue)
            {
                await SendSingleMessageAsync(host, port, timeout, retryEnabled, _selectedMessageId.Value, _cts.Token);
            }
            
            // Only show success if no errors occurred (NAK, etc.)
            if (_errorCount == 0)
            {
                // When a NAK stop or a send-all error has raised _errorCount, the red status text
                // those paths set stays in place instead.
                StatusLabel.Text = $"Completed: {_sentCount:N0} sent";
                StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            
            PauseButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Close";
        }
        catch (OperationCanceledException)
        {
            StatusLabel.Text = $"Cancelled. {_sentCount:N0} sent, {_errorCount:N0} errors";
            StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
            PauseButton.Visibility = Visibility.Collapsed;
            // Cancel_Click disabled the button while cancelling, so it is re-enabled here to let
            // the user close the window.
            CancelButton.IsEnabled = true;
            CancelButton.Content = "Close";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Error: {ex.Message}";
            StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
            ResetUI();
        }
    }

    /// <summary>
    /// One connection is kept open across all messages and reopened only after a failure or a NAK,
    /// so a batch normally reuses one TCP session. Each message has its own retry loop: success
    /// moves on to the next message, and a connection failure waits timeout seconds and tries again
    /// when retries are on. A declined NAK or any other error ends the batch by returning, not by
    /// throwing.
    /// </summary>
    private async Task SendAllMessagesAsync(string host, int port, int timeout, bool retryEnabled, CancellationToken ct)
    {
        ProgressBar.Maximum = _totalMessages;
        ProgressBar.Value = 0;
        ProgressDetail.Text = $"0 / {_totalMessages:N0} messages sent";
        
        // Track connection across all messages
        TcpClient? client = null;
        NetworkStream? stream = null;
        
        try
        {
            // Each (id, raw) pair is sent completely, including any retries, before the next pair
            // is requested.
            await foreach (var (id, raw) in _repo.StreamRawMessagesAsync("", null, ct))
        {
            ct.ThrowIfCancellationRequested();
            
            // Pausing takes effect only between messages: the loop polls every 100 ms, and the
            // delay observes ct, so cancelling while paused ends the wait at once.
            while (_isPaused)
                await Task.Delay(100, ct);
            
            // Retry loop for individual messages
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                
                try
                {
                    // Reconnect if connection was closed (e.g., after a NAK retry)
                    if (client == null || !client.Connected)
                    {
                        // The old client is disposed before it is replaced; timeouts are given in
                        // seconds and converted to milliseconds, e.g. 30 becomes 30000.
                        client?.Dispose();
                        client = new TcpClient();
                        client.SendTimeout = timeout * 1000;
                        client.ReceiveTimeout = timeout * 1000;
                        
                        // The linked source cancels either when the user cancels or when the
                        // timeout elapses.
                        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        connectCts.CancelAfter(timeout * 1000);
                        
                        ProgressLabel.Text = $"Connecting to {host}:{port}...";
                        try
                        {
                            await client.ConnectAsync(host, port, connectCts.Token);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // A timeout, as opposed to a user cancel, becomes a SocketException
                            // with TimedOut so that IsConnectionFailure treats it as retryable.
                            throw new SocketException((int)SocketError.TimedOut);
                        }
                        
                        // Kept in the outer variable so that later messages write on the same
                        // stream.
                        stream = client.GetStream();
                    }
                    
                    await SendMessageOnStreamAsync(stream, timeout, raw, ct);
                    _sentCount++;
                    // Reset so that retry numbering starts again for the next message.
                    _retryCount = 0;
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown before the general catch so that a user cancel is never counted as
                    // a connection failure.
                    throw;
                }
                catch (NakException nakEx)
                {
                    // NAK - close the connection so the next message gets a fresh one
                    stream = null;
                    client?.Dispose();
                    client = null;
                    
                    // Yes repeats the same message on a new connection. No counts one error and
                    // ends the batch, and Send_Click then keeps this red status because
                    // _errorCount is nonzero.
                    var result = ShowNakDialog(nakEx.NakDetails);
                    if (result == MessageBoxResult.Yes)
                    {
                        _retryCount++;
                        StatusLabel.Text = "Retrying after NAK...";
                        StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                        continue;
                    }
                    else
                    {
                        _errorCount++;
                        StatusLabel.Text = "Stopped: Negative acknowledgement received";
                        StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                        // The bar counts handled messages, sent plus failed, e.g. 40 sent and 1
                        // failed shows 41.
                        ProgressBar.Value = _sentCount + _errorCount;
                        ProgressDetail.Text = $"{_sentCount:N0} / {_totalMessages:N0} messages sent ({_errorCount:N0} errors)";
                        ProgressLabel.Text = "Stopped by user";
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Close the connection so the next attempt reconnects
                    stream = null;
                    client?.Dispose();
                    client = null;
                    
                    // A retry happens only when the retry box was checked and a SocketException or
                    // IOException appears somewhere in the exception chain; anything else stops
                    // the batch.
                    if (retryEnabled && IsConnectionFailure(ex))
                    {
                        _retryCount++;
                        StatusLabel.Text = $"Connection failed: {ex.Message}";
                        StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                        ProgressDetail.Text = $"{_sentCount:N0} / {_totalMessages:N0} messages sent (retrying...)";
                        
                        // The wait before reconnecting equals the timeout, counted down one second
                        // at a time, e.g. timeout 5 shows 5s down to 1s. Task.Delay observes ct,
                        // so Cancel interrupts the countdown, and then the while loop resends the
                        // same message.
                        for (int countdown = timeout; countdown > 0; countdown--)
                        {
                            ProgressLabel.Text = $"Retry #{_retryCount} in {countdown}s...";
                            await Task.Delay(1000, ct);
                        }
                    }
                    else
                    {
                        _errorCount++;
                        StatusLabel.Text = $"Error on message {id}: {ex.Message}";
                        StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                        ProgressBar.Value = _sentCount + _errorCount;
                        ProgressDetail.Text = $"{_sentCount:N0} / {_totalMessages:N0} messages sent ({_errorCount:N0} errors)";
                        ProgressLabel.Text = "Stopped due to error";
                        return;
                    }
                }
            }

            // Reached only after the message was sent; this clears any retry status left from
            // earlier attempts.
            ProgressBar.Value = _sentCount;
            ProgressDetail.Text = $"{_sentCount:N0} / {_totalMessages:N0} messages sent";
            ProgressLabel.Text = $"Sending to {host}:{port}...";
            StatusLabel.Text = "";
            
            // Periodic UI refresh
            await Task.Yield();
        }
        }
        finally
        {
            // Runs on normal completion, on an early return and on exceptions alike, closing
            // whatever connection is still open.
            stream?.Dispose();
            client?.Dispose();
        }
    }

    /// <summary>
    /// Each attempt opens a new connection through SendMessageAsync. Unlike the batch path, a
    /// non-retryable error is rethrown to Send_Click, which shows it and resets the form. A
    /// declined NAK breaks out of the loop quietly, with _errorCount set.
    /// </summary>
    private async Task SendSingleMessageAsync(string host, int port, int timeout, bool retryEnabled, long messageId, CancellationToken ct)
    {
        ProgressBar.Maximum = 1;
        ProgressBar.Value = 0;
        ProgressDetail.Text = "0 / 1 messages sent";
        ProgressLabel.Text = $"Sending to {host}:{port}...";
        
        var raw = await _repo.GetRawMessageAsync(messageId, ct);
        
        // Retry loop
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            
            try
            {
                await SendMessageAsync(host, port, timeout, raw, ct);
                _sentCount++;
                _retryCount = 0;
                ProgressBar.Value = 1;
                ProgressDetail.Text = "1 / 1 messages sent";
                break;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (NakException nakEx)
            {
                // On Yes the loop runs again and reconnects, because SendMessageAsync creates a
                // fresh client for each attempt.
                var result = ShowNakDialog(nakEx.NakDetails);
                if (result == MessageBoxResult.Yes)
                {
                    _retryCount++;
                    StatusLabel.Text = "Retrying after NAK...";
                    StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                    // continue the retry loop
                }
                else
                {
                    _errorCount++;
                    StatusLabel.Text = "Stopped: Negative acknowledgement received";
                    StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                    ProgressLabel.Text = "Stopped by user";
                    break;
                }
            }
            catch (Exception ex)
            {
                var isConnectionFailure = IsConnectionFailure(ex);
                if (retryEnabled && isConnectionFailure)
                {
                    _retryCount++;
                    StatusLabel.Text = $"Connection failed: {ex.Message}";
                    StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                    ProgressDetail.Text = "0 / 1 messages sent (retrying...)";
                    
                    for (int countdown = timeout; countdown > 0; countdown--)
                    {
                        ProgressLabel.Text = $"Retry #{_retryCount} in {countdown}s...";
                        await Task.Delay(1000, ct);
                    }
                }
                else
                {
                    _errorCount++;
                    // Rethrown after _errorCount is raised; the general catch in Send_Click shows
                    // the message and calls ResetUI.
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Connects, sends one framed message and reads the reply, then disposes the stream and the
    /// client whatever the outcome. The connect timeout here is separate from the read timeout
    /// applied in SendMessageOnStreamAsync.
    /// </summary>
    private static async Task SendMessageAsync(string host, int port, int timeout, string message, CancellationToken ct)
    {
        using var client = new TcpClient();
        client.SendTimeout = timeout * 1000;
        client.ReceiveTimeout = timeout * 1000;
        
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(timeout * 1000);
        
        try
        {
            await client.ConnectAsync(host, port, connectCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new SocketException((int)SocketError.TimedOut);
        }
        
        await using var stream = client.GetStream();
        await SendMessageOnStreamAsync(stream, timeout, message, ct);
    }
    
    /// <summary>
    /// Wraps the UTF-8 bytes in a start byte and two end bytes, writes them, then reads until the
    /// reply's end-of-block byte arrives, the peer closes, or timeout seconds pass. For example, a
    /// 3-byte message becomes 6 bytes: 0x0B, the three bytes, 0x1C, 0x0D. Only a reply containing
    /// AR, AE or CR in an MSA field throws; any other reply, including one with no MSA segment,
    /// counts as accepted.
    /// </summary>
    private static async Task SendMessageOnStreamAsync(NetworkStream stream, int timeout, string message, CancellationToken ct)
    {
        var messageBytes = Encoding.UTF8.GetBytes(message);
        // The extra 3 bytes hold the start byte and the two end bytes, and the message is copied
        // in starting at index 1.
        var framedMessage = new byte[messageBytes.Length + 3];
        framedMessage[0] = MLLP_START;
        Buffer.BlockCopy(messageBytes, 0, framedMessage, 1, messageBytes.Length);
        framedMessage[messageBytes.Length + 1] = MLLP_END_1;
        framedMessage[messageBytes.Length + 2] = MLLP_END_2;
        
        await stream.WriteAsync(framedMessage, ct);
        await stream.FlushAsync(ct);
        
        // Read response
        var buffer = new byte[4096];
        // A single deadline covers the whole reply, not each read.
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readCts.CancelAfter(timeout * 1000);
        
        using var received = new MemoryStream();
        int bytesRead;
        try
        {
            do
            {
                // A zero-byte read means the server closed the connection, and it ends the loop.
                bytesRead = await stream.ReadAsync(buffer, readCts.Token);
                received.Write(buffer, 0, bytesRead);
            } while (bytesRead > 0 && !HasFrameEnd(received));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // An IOException makes a read timeout retryable under IsConnectionFailure, which
            // resends the whole message.
            throw new IOException("No response received from server within the timeout");
        }
        // Getting here with no data means the peer closed without replying; a plain Exception is
        // not retryable, so this stops the send.
        if (received.Length == 0)
            throw new Exception("No response received from server");
            
        // GetBuffer can be longer than the data written, so only Length bytes are decoded.
        var response = Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length);
        // Remove MLLP framing from response
        if (response.Length > 0 && response[0] == MLLP_START)
            response = response[1..];
        // When reading stopped at FS before the CR arrived, this check fails and a trailing FS
        // remains, which does not affect the MSA search below.
        if (response.EndsWith($"{(char)MLLP_END_1}{(char)MLLP_END_2}"))
            response = response[..^2];
            
        // Check for Error/Reject acknowledgment codes (AR = Application Reject, AE = Application Error, CR = Commit Reject)
        if (response.Contains("MSA|AR") || response.Contains("MSA|AE") || response.Contains("MSA|CR"))
        {
            throw new NakException(response);
        }
    }

    // The reply is complete at its end-of-block byte; the CR after it is not waited for.
    private static bool HasFrameEnd(MemoryStream received)
        => Array.IndexOf(received.GetBuffer(), MLLP_END_1, 0, (int)received.Length) >= 0;

    /// <summary>
    /// Toggles between paused and running. Only the send-all loop reads _isPaused, so pausing a
    /// single send changes the label but not the transfer.
    /// </summary>
    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (_isPaused)
        {
            _isPaused = false;
            _pauseEvent.Set();
            PauseButton.Content = "Pause";
            // The label is rebuilt from the text boxes, which are locked during sending and so
            // still match the running target.
            ProgressLabel.Text = $"Sending to {HostTextBox.Text}:{PortTextBox.Text}...";
        }
        else
        {
            _isPaused = true;
            _pauseEvent.Reset();
            PauseButton.Content = "Resume";
            ProgressLabel.Text = "Paused";
        }
    }

    /// <summary>
    /// The button's text doubles as state: it reads Close after a finished or cancelled run and
    /// Cancel while sending, so the same click either closes the window or requests cancellation.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // If CancelButton shows "Close", just close the window
        if (CancelButton.Content as string == "Close")
        {
            DialogResult = true; // Indicate completion
            Close();
            return;
        }
        
        // A running send is cancelled rather than closed; the window stays open until the catch in
        // Send_Click turns the button into Close.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            CancelButton.IsEnabled = false;
            CancelButton.Content = "Cancelling...";
            PauseButton.IsEnabled = false;
            ProgressLabel.Text = "Cancelling...";
            
            _pauseEvent.Set(); // Resume if paused
            _cts.Cancel();
        }
        else
        {
            // No run is active, or cancellation was already requested, so the dialog simply
            // closes.
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// On failure the offending box gets focus and the caller stops. The accepted ranges are port 1
    /// to 65535 and timeout 1 to 300 seconds, so port 0 or timeout 301, for example, is rejected.
    /// </summary>
    private bool ValidateInputs(out string host, out int port, out int timeout)
    {
        host = HostTextBox.Text.Trim();
        port = 0;
        timeout = 0;
        
        if (string.IsNullOrEmpty(host))
        {
            MessageBox.Show(this, "Please enter a host or IP address.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            HostTextBox.Focus();
            return false;
        }
        
        if (!int.TryParse(PortTextBox.Text.Trim(), out port) || port < 1 || port > 65535)
        {
            MessageBox.Show(this, "Please enter a valid port number (1-65535).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            PortTextBox.Focus();
            return false;
        }
        
        if (!int.TryParse(TimeoutTextBox.Text.Trim(), out timeout) || timeout < 1 || timeout > 300)
        {
            MessageBox.Show(this, "Please enter a valid timeout (1-300 seconds).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            TimeoutTextBox.Focus();
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Used after an unexpected error so the form can be edited and sent again; the progress
    /// section stays visible with the error text.
    /// </summary>
    private void ResetUI()
    {
        SendButton.Visibility = Visibility.Visible;
        PauseButton.Visibility = Visibility.Collapsed;
        PauseButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
        CancelButton.Content = "Cancel";
        
        HostTextBox.IsEnabled = true;
        PortTextBox.IsEnabled = true;
        TimeoutTextBox.IsEnabled = true;
        RetryCheckBox.IsEnabled = true;
        if (_selectedMessageId.HasValue)
            SelectedMessageRadio.IsEnabled = true;
        AllMessagesRadio.IsEnabled = true;
    }

    /// <summary>
    /// No is passed as the default result, which favours stopping over resending.
    /// </summary>
    private MessageBoxResult ShowNakDialog(string nakDetails)
    {
        var message = nakDetails + "\n\nWould you like to retry sending this message?";
        return MessageBox.Show(
            this,
            message,
            "A Negative Acknowledgement was sent",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
    }

    /// <summary>
    /// Walks the InnerException chain, so a SocketException wrapped inside another exception still
    /// counts. For example, an IOException from a read timeout returns true, while a plain
    /// Exception with no inner exception returns false.
    /// </summary>
    internal static bool IsConnectionFailure(Exception ex)
    {
        if (ex is SocketException || ex is IOException)
            return true;
        if (ex.InnerException != null)
            return IsConnectionFailure(ex.InnerException);
        return false;
    }

    /// <summary>
    /// Closing mid-send cancels the running task and releases any pause before the event is
    /// disposed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _cts?.Cancel();
        _pauseEvent.Set();
        _pauseEvent.Dispose();
        base.OnClosed(e);
    }
}
