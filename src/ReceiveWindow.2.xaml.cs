/*
 * Runs a dialog that listens on a TCP port for MLLP-framed HL7 messages, saves each one into a new
 * SQLite file under the temp folder, and can hand that file to the caller for import. Start_Click
 * checks the port and free disk space, creates the database and starts AcceptClientsAsync, which
 * serves one connection at a time through HandleClientAsync. HandleClientAsync reads frames with
 * ReadMllpMessageAsync, checks disk space for each message, stores it, and can reply with a
 * generated ACK or NAK. Stopping cancels the shared token, closes the listener and client, and
 * rebuilds the search index. Import_Click keeps the file; closing the window any other way deletes
 * it in Cleanup.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace WelviRo
{
    public partial class ReceiveWindow : Window
    {
        /// <summary>
        /// Set only by Import_Click, just before the dialog closes with DialogResult true; the
        /// caller reads it after that.
        /// </summary>
        public string ResultDatabasePath { get; private set; }
        /// <summary>
        /// Copied from _messageCount in Import_Click, so it counts only messages actually stored,
        /// not rejected ones.
        /// </summary>
        public int ResultMessageCount { get; private set; }

        // MLLP protocol constants
        private const byte MLLP_START = 0x0B;    // <VT>
        /// <summary>
        /// An incoming frame ends as soon as this byte is seen inside a message;
        /// ReadMllpMessageAsync does not check the byte after it.
        /// </summary>
        private const byte MLLP_END_1 = 0x1C;    // <FS>
        /// <summary>
        /// Written after MLLP_END_1 only on outgoing frames built by SendMllpMessageAsync.
        /// </summary>
        private const byte MLLP_END_2 = 0x0D;    // <CR>

        // Disk space thresholds
        private const double DISK_SPACE_WARNING_THRESHOLD = 0.30; // 30%
        /// <summary>
        /// Ratios are free space divided by total size, so 15 GB free on a 100 GB drive gives 0.15:
        /// below WARNING (0.30) but not below CRITICAL (0.10).
        /// </summary>
        private const double DISK_SPACE_CRITICAL_THRESHOLD = 0.10; // 10%

        /// <summary>
        /// Result of the disk checks. Critical always blocks start and saving. Warning blocks them
        /// unless the user chose to ignore low disk space.
        /// </summary>
        private enum DiskSpaceStatus
        {
            Ok,
            Warning,
            Critical
        }

        /// <summary>
        /// Created fresh in each successful Start_Click. Stopping it makes a pending
        /// AcceptTcpClientAsync throw, which ends the accept loop.
        /// </summary>
        private TcpListener _listener;
        /// <summary>
        /// One token per listening session, shared by the accept loop, the client handler and every
        /// read and write.
        /// </summary>
        private CancellationTokenSource _cts;
        private SqliteRepository _repo;
        /// <summary>
        /// Path of this session's database file. Cleanup deletes the file while this is non-empty,
        /// so Import_Click sets it to null to keep the file. The per-message disk checks also use
        /// its drive.
        /// </summary>
        private string _databasePath;
        /// <summary>
        /// Counts only messages that were stored. It decides whether StopListeningAsync rebuilds
        /// the index and whether Import_Click does anything.
        /// </summary>
        private int _messageCount;
        private int _rejectedCount;
        private int _acksSent;
        private bool _isListening;
        /// <summary>
        /// Copied from the checkbox at start; the checkbox is then disabled, and the handler reads
        /// this field instead of the control.
        /// </summary>
        private bool _ignoreLowDiskSpace;
        /// <summary>
        /// Copied from the checkbox at start, like _ignoreLowDiskSpace. It decides whether ACK and
        /// NAK replies are sent at all.
        /// </summary>
        private bool _sendAckResponses;
        /// <summary>
        /// The connection being served, guarded by _clientLock so the accept loop and the stop and
        /// cleanup paths don't race over it.
        /// </summary>
        private TcpClient _activeClient;
        private int _listeningPort;
        private readonly object _clientLock = new object();
        /// <summary>
        /// Shared between calls to ReadMllpMessageAsync. Bytes from _readPos up to _readLen are
        /// already received but not yet parsed, for example the start of the next frame that
        /// arrived in the same read.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[4096];
        /// <summary>
        /// Index of the next unparsed byte in _readBuffer. When it equals _readLen, the next read
        /// fetches fresh bytes from the stream.
        /// </summary>
        private int _readPos;
        private int _readLen;

        public ReceiveWindow()
        {
            InitializeComponent();
            // The theme is applied on Loaded rather than here, presumably because it needs the
            // window's handle to exist.
            Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);

            // Check initial disk space
            UpdateInitialDiskSpaceIndicator();
        }

        /// <summary>
        /// Fills the disk bar before any session exists, so it measures the drive of the temp
        /// folder, where Start_Click will create the database. The colour and warning choice follow
        /// the same thresholds as CheckInitialDiskSpace.
        /// </summary>
        private void UpdateInitialDiskSpaceIndicator()
        {
            try
            {
                var tempPath = Path.GetTempPath();
                var drive = Path.GetPathRoot(Path.Combine(tempPath, "WelviRo"));
                // A temp path without a root leaves the indicator at its default, with no error
                // shown.
                if (string.IsNullOrEmpty(drive)) return;

                var driveInfo = new DriveInfo(drive);
                var freeSpaceRatio = (double)driveInfo.AvailableFreeSpace / driveInfo.TotalSize;
                var freeSpacePercent = freeSpaceRatio * 100;

                InitialDiskSpaceBar.Value = freeSpacePercent;
                // Example: 20 GB free of 80 GB gives 25% and a label like "25% free (20 GB
                // available on C:)", since TrimEnd removes the trailing backslash of "C:\".
                InitialDiskSpaceLabel.Text = $"{freeSpacePercent:F0}% free ({FormatBytes(driveInfo.AvailableFreeSpace)} available on {drive.TrimEnd('\\')})";

                if (freeSpaceRatio < DISK_SPACE_CRITICAL_THRESHOLD)
                {
                    InitialDiskSpaceBar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
                    InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                    InitialCriticalDiskWarning.Visibility = Visibility.Visible;
                }
                else if (freeSpaceRatio < DISK_SPACE_WARNING_THRESHOLD)
                {
                    InitialDiskSpaceBar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));
                    InitialLowDiskWarning.Visibility = Visibility.Visible;
                    InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
                }
                else
                {
                    InitialDiskSpaceBar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                    InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                    InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // Any failure from the drive query lands here. Only the text changes; the bar and
                // warnings keep their previous state.
                InitialDiskSpaceLabel.Text = "Unable to determine disk space";
            }
        }

        /// <summary>
        /// Validates the input, then creates the database and starts the listener. Counters and
        /// option snapshots are reset only after the listener has started, so a failed start leaves
        /// the previous session's numbers untouched.
        /// </summary>
        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            // TryParse fails on empty or non-numeric text, and the range test rejects 0 and
            // anything above 65535. In both cases nothing is created.
            if (!int.TryParse(PortTextBox.Text, out var port) || port < 1 || port > 65535)
            {
                MessageBox.Show(this, "Please enter a valid port number (1-65535).", "Invalid Port", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check disk space before starting
            var diskSpaceStatus = CheckInitialDiskSpace();
            // This checks the temp drive, because the database does not exist yet. Critical cannot
            // be overridden by the checkbox.
            if (diskSpaceStatus == DiskSpaceStatus.Critical)
            {
                MessageBox.Show(this, "Disk space is critically low (below 10%). Cannot start receiving messages until more space is available.", 
                    "Cannot Start", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            else if (diskSpaceStatus == DiskSpaceStatus.Warning && IgnoreLowDiskSpaceCheckBox.IsChecked != true)
            {
                MessageBox.Show(this, "Disk space is below 30%. You must check 'Ignore low disk space warnings' to start receiving messages.", 
                    "Low Disk Space", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Create database
                var tempFolder = Path.Combine(Path.GetTempPath(), "WelviRo");
                Directory.CreateDirectory(tempFolder);
                // The name has one-second resolution; two starts within the same second would
                // reuse the same file name.
                _databasePath = Path.Combine(tempFolder, $"received-{DateTime.Now:yyyyMMdd-HHmmss}.db");
                _repo = new SqliteRepository(_databasePath);
                // The schema must exist before any message can be inserted. If this throws, the
                // catch blocks run Cleanup, which deletes the half-created file.
                await _repo.InitializeAsync(CancellationToken.None);

                // Start listener
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                _cts = new CancellationTokenSource();
                _isListening = true;
                _messageCount = 0;
                _rejectedCount = 0;
                _acksSent = 0;
                _listeningPort = port;
                // The option values are captured here and the controls are disabled below, so the
                // user cannot change them during the session.
                _ignoreLowDiskSpace = IgnoreLowDiskSpaceCheckBox.IsChecked == true;
                _sendAckResponses = SendAckCheckBox.IsChecked == true;

                StartButton.Visibility = Visibility.Collapsed;
                StopButton.Visibility = Visibility.Visible;
                PortTextBox.IsEnabled = false;
                SendAckCheckBox.IsEnabled = false;
                IgnoreLowDiskSpaceCheckBox.IsEnabled = false;
                StatusSection.Visibility = Visibility.Visible;
                StatusLabel.Text = $"Listening on port {port}...";
                
                // Initial disk space indicator update
                UpdateDiskSpaceIndicator();

                // Started without awaiting, so the click handler returns. AcceptClientsAsync
                // catches its own exceptions and reports them in the status label.
                _ = AcceptClientsAsync(_cts.Token);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                MessageBox.Show(this, $"Port {port} is already in use. Please choose a different port.", 
                    "Port In Use", MessageBoxButton.OK, MessageBoxImage.Error);
                // Cleanup deletes the new database file and restores the start-up UI, so the user
                // can pick another port and try again.
                Cleanup();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to start listener: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Cleanup();
            }
        }

        /// <summary>
        /// Accept loop for one session. Because it awaits HandleClientAsync before it accepts
        /// again, connections are served strictly one after another, and later connections wait
        /// until the current one ends.
        /// </summary>
        private async Task AcceptClientsAsync(CancellationToken ct)
        {
            try
            {
                // The loop ends on cancellation or when the accept throws after Stop or Cleanup
                // stops the listener. Those exceptions are caught below without changing the
                // status text.
                while (!ct.IsCancellationRequested && _listener != null)
                {
                    var client = await _listener.AcceptTcpClientAsync(ct);
                    
                    // Only accept one client at a time
                    bool acceptClient = false;
                    lock (_clientLock)
                    {
                        // A client is taken only when none is held; otherwise it is closed at once
                        // in the branch below.
                        if (_activeClient == null)
                        {
                            _activeClient = client;
                            acceptClient = true;
                        }
                    }
                    
                    if (!acceptClient)
                    {
                        // Already have an active connection, reject this one
                        try { client.Close(); } catch { }
                        continue;
                    }

                    var remoteEndpoint = client.Client.RemoteEndPoint as IPEndPoint;
                    var remoteIp = remoteEndpoint?.Address.ToString() ?? "unknown";
                    // Dispatcher.Invoke runs the UI update on the window's thread, whichever
                    // thread this continuation resumes on.
                    Dispatcher.Invoke(() =>
                    {
                        StatusLabel.Text = $"Connected on port {_listeningPort} to {remoteIp}";
                        StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                    });

                    // Blocks this loop until the peer disconnects, the read times out, or the
                    // session is cancelled. HandleClientAsync closes the client itself in its
                    // finally block.
                    await HandleClientAsync(client, ct);

                    // Client disconnected, clear it and accept more
                    lock (_clientLock) { _activeClient = null; }
                    Dispatcher.Invoke(() =>
                    {
                        // Skipped after StopListeningAsync has run, so the "Stopped" status it set
                        // is not overwritten.
                        if (_isListening)
                        {
                            StatusLabel.Text = $"Listening on port {_listeningPort}...";
                            StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                        }
                    });
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => 
                {
                    StatusLabel.Text = "Error: " + ex.Message;
                    StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
                });
            }
        }

        /// <summary>
        /// Serves one connection: it reads frames until the stream ends, then checks disk space,
        /// stores the message and sends the reply for each one. Every exception is swallowed here,
        /// and the client is always closed on the way out.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                client.NoDelay = true;
                // Any bytes left over from the previous connection are discarded, so they are not
                // parsed as part of this client's first message.
                _readPos = 0;
                _readLen = 0;
                using (var stream = client.GetStream())
                {
                    // ReadWithTimeoutAsync uses this value as its cancellation delay. An idle peer
                    // is therefore dropped after 300000 ms (five minutes), through an
                    // OperationCanceledException caught below.
                    stream.ReadTimeout = 300000; // 5 minute read timeout
                    stream.WriteTimeout = 30000; // 30 second write timeout
                    while (!ct.IsCancellationRequested && client.Connected)
                    {
                        var message = await ReadMllpMessageAsync(stream, ct);
                        // Null means the peer closed the connection or the read raised an
                        // IOException. The loop ends and the client is closed.
                        if (message == null) break;

                        // Check disk space before processing
                        var diskSpaceStatus = CheckDiskSpace();
                        // Disk space is rechecked on the database's drive before every message. A
                        // message rejected here is not stored and does not count towards
                        // _messageCount.
                        if (diskSpaceStatus == DiskSpaceStatus.Critical || 
                            (diskSpaceStatus == DiskSpaceStatus.Warning && !_ignoreLowDiskSpace))
                        {
                            // Reject message due to low disk space
                            _rejectedCount++;
                            Dispatcher.Invoke(() =>
                            {
                                // Only the rejected count is shown on this path; the disk
                                // indicator is refreshed only after a stored message.
                                RejectedLabel.Text = $"{_rejectedCount} message(s) rejected due to disk space";
                                RejectedLabel.Visibility = Visibility.Visible;
                            });

                            // Send NAK response only if SendAckResponses is enabled
                            if (_sendAckResponses)
                            {
                                // Sent as an application reject (AR) that names the original
                                // message's control ID, so the sender knows this message was not
                                // accepted.
                                var nakResponse = GenerateNak(message, "Receiver disk space critically low");
                                await SendMllpMessageAsync(stream, nakResponse, ct);
                            }
                        }
                        else
                        {
                            try
                            {
                                // The message is counted and acknowledged only after this insert
                                // succeeds. A failed insert goes to the catch below and can be
                                // answered with a NAK.
                                await _repo.InsertSingleMessageAsync(message, "TCP Receive", ct);
                                _messageCount++;

                                Dispatcher.Invoke(() =>
                                {
                                    MessageCountLabel.Text = _messageCount.ToString("N0");
                                    // Refreshing after each stored message keeps the bar and
                                    // banners current as the database file grows.
                                    UpdateDiskSpaceIndicator();
                                });

                                // Send ACK response only if SendAckResponses is enabled
                                if (_sendAckResponses)
                                {
                                    try
                                    {
                                        var ackResponse = GenerateAck(message);
                                        await SendMllpMessageAsync(stream, ackResponse, ct);
                                        // Only ACKs whose write completed are counted. If the
                                        // write fails, the message stays stored and counted, and
                                        // only the status text changes.
                                        _acksSent++;
                                    }
                                    catch (Exception ackEx)
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            StatusLabel.Text = "ACK send failed: " + ackEx.Message;
                                        });
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Cancellation during the insert is not shown as an error, but if
                                // replies are enabled a NAK is still attempted. With a cancelled
                                // token that write will normally fail, and the failure is ignored.
                                if (ex is not OperationCanceledException)
                                    Dispatcher.Invoke(() =>
                                    {
                                        StatusLabel.Text = "Message save failed: " + ex.Message;
                                    });

                                // Send NAK response only if SendAckResponses is enabled
                                if (_sendAckResponses)
                                {
                                    try
                                    {
                                        var nakResponse = GenerateNak(message, "Error processing message: " + ex.Message);
                                        await SendMllpMessageAsync(stream, nakResponse, ct);
                                    }
                                    catch { } // Ignore if we can't send error response
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { } // Client disconnected
            catch (Exception) { }
            finally
            {
                // Reached on every exit path, so the socket is released before the accept loop
                // clears _activeClient.
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Returns the next frame's payload as UTF-8 text, or null when the connection ends. Bytes
        /// before a start byte are skipped, and bytes after an end byte are kept in _readBuffer for
        /// the next call. Example: a single read of VT,'A','B',FS,CR,VT,'C' returns "AB" and leaves
        /// _readPos at 4. The next call parses from index 4, skips the CR, starts a new message at
        /// VT, stores 'C', then reads more from the stream to finish that frame.
        /// </summary>
        private async Task<string> ReadMllpMessageAsync(NetworkStream stream, CancellationToken ct)
        {
            var buffer = _readBuffer;
            // Local to this call, so a frame split across several reads is joined within one call,
            // and a partial frame is dropped if the connection ends.
            var messageBuilder = new MemoryStream();
            var inMessage = false;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                int bytesRead;
                try
                {
                    // When unparsed bytes remain, the buffer is reused up to _readLen instead of
                    // reading, and the loop below resumes at _readPos. A cancelled or timed-out
                    // read throws OperationCanceledException, which is not caught here.
                    bytesRead = _readPos < _readLen ? _readLen : await ReadWithTimeoutAsync(stream, buffer, ct);
                }
                catch (IOException)
                {
                    return null; // Connection closed or timeout
                }
                if (bytesRead == 0) return null; // Connection closed
                // Only a fresh read resets the window, making the new bytes span index 0 up to
                // bytesRead.
                if (_readPos >= _readLen) { _readPos = 0; _readLen = bytesRead; }

                for (int i = _readPos; i < bytesRead; i++)
                {
                    var b = buffer[i];

                    if (!inMessage)
                    {
                        if (b == MLLP_START)
                        {
                            inMessage = true;
                            // A new start byte discards anything collected so far, so a second VT
                            // before an FS restarts the message.
                            messageBuilder.SetLength(0);
                        }
                    }
                    else
                    {
                        if (b == MLLP_END_1)
                        {
                            // The trailing CR after FS is not checked
                            inMessage = false;
                            // Parsing of the leftover bytes resumes after the FS on the next call.
                            // The CR that usually follows is skipped there, because it falls
                            // outside a message.
                            _readPos = i + 1;
                            var messageBytes = messageBuilder.ToArray();
                            return Encoding.UTF8.GetString(messageBytes);
                        }
                        else
                        {
                            messageBuilder.WriteByte(b);
                        }
                    }
                }
                // Marks the whole buffer as consumed, so the next pass of the loop reads fresh
                // bytes from the stream.
                _readPos = bytesRead;
            }
        }

        /// <summary>
        /// Wraps ReadAsync because NetworkStream's ReadTimeout does not govern asynchronous reads.
        /// The linked source cancels the read either when the session token fires or after
        /// ReadTimeout milliseconds.
        /// </summary>
        private static async Task<int> ReadWithTimeoutAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
        {
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                readCts.CancelAfter(stream.ReadTimeout);
                return await stream.ReadAsync(buffer, readCts.Token);
            }
        }

        /// <summary>
        /// Frames a reply as VT, payload, FS, CR. For example, "AB" becomes the five bytes 0x0B,
        /// 'A', 'B', 0x1C, 0x0D; the array is the UTF-8 byte length plus 3.
        /// </summary>
        private static async Task SendMllpMessageAsync(NetworkStream stream, string message, CancellationToken ct)
        {
            var messageBytes = Encoding.UTF8.GetBytes(message);
            var framedMessage = new byte[messageBytes.Length + 3];
            framedMessage[0] = MLLP_START;
            Buffer.BlockCopy(messageBytes, 0, framedMessage, 1, messageBytes.Length);
            framedMessage[messageBytes.Length + 1] = MLLP_END_1;
            framedMessage[messageBytes.Length + 2] = MLLP_END_2;

            await stream.WriteAsync(framedMessage, ct);
            // Flushing right after the write, together with NoDelay on the socket, sends the reply
            // without waiting for more data.
            await stream.FlushAsync(ct);
        }

        /// <summary>
        /// Builds an accept acknowledgement (MSA|AA) that echoes the original control ID. The
        /// sender and receiver fields are swapped so the reply is addressed back to the sender.
        /// </summary>
        private static string GenerateAck(string originalMessage)
        {
            var msh = Hl7Msh.ParseMshFields(originalMessage);
            var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            // A "N"-format GUID is 32 hex characters; only the first 20 are kept as this reply's
            // own control ID.
            var controlId = Guid.NewGuid().ToString("N").Substring(0, 20);

            // Extract MSH fields
            var msgType = "";
            // If MshRaw begins with "MSH|", index 1 holds the encoding characters, so indexes 2 to
            // 5 are MSH-3 to MSH-6. Missing fields become empty strings instead of throwing.
            var mshParts = (msh.MshRaw ?? "").Split('|');
            var sendingApp = mshParts.Length > 2 ? mshParts[2] : "";
            var sendingFacility = mshParts.Length > 3 ? mshParts[3] : "";
            var receivingApp = mshParts.Length > 4 ? mshParts[4] : "";
            var receivingFacility = mshParts.Length > 5 ? mshParts[5] : "";
            
            // Extract trigger event from MSH-9 (e.g., "ADT^A01" -> "A01")
            if (!string.IsNullOrEmpty(msh.MsgType))
            {
                var msgTypeParts = msh.MsgType.Split('^');
                // A type without a '^' part, such as "ADT", leaves msgType empty, giving "ACK^" in
                // the reply.
                if (msgTypeParts.Length > 1) msgType = msgTypeParts[1];
            }

            var ack = new StringBuilder();
            // MSH segment (swap sender/receiver)
            ack.Append($"MSH|^~\\&|{receivingApp}|{receivingFacility}|{sendingApp}|{sendingFacility}|{timestamp}||ACK^{msgType}|{controlId}|P|2.4\r");
            // MSA segment
            ack.Append($"MSA|AA|{msh.ControlId}\r");

            // Both segments end with '\r', the HL7 segment terminator. SendMllpMessageAsync adds
            // the MLLP framing.
            return ack.ToString();
        }

        /// <summary>
        /// Built like GenerateAck, but replies with MSA|AR and adds an ERR segment. errorText is
        /// placed into both segments exactly as given.
        /// </summary>
        private static string GenerateNak(string originalMessage, string errorText)
        {
            var msh = Hl7Msh.ParseMshFields(originalMessage);
            var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            var controlId = Guid.NewGuid().ToString("N").Substring(0, 20);

            // Extract MSH fields
            var msgType = "";
            // Same field positions as in GenerateAck: indexes 2 to 5 hold the sending and
            // receiving application and facility.
            var mshParts = (msh.MshRaw ?? "").Split('|');
            var sendingApp = mshParts.Length > 2 ? mshParts[2] : "";
            var sendingFacility = mshParts.Length > 3 ? mshParts[3] : "";
            var receivingApp = mshParts.Length > 4 ? mshParts[4] : "";
            var receivingFacility = mshParts.Length > 5 ? mshParts[5] : "";
            
            // Extract trigger event from MSH-9 (e.g., "ADT^A01" -> "A01")
            if (!string.IsNullOrEmpty(msh.MsgType))
            {
                var msgTypeParts = msh.MsgType.Split('^');
                if (msgTypeParts.Length > 1) msgType = msgTypeParts[1];
            }

            var nak = new StringBuilder();
            // MSH segment (swap sender/receiver)
            nak.Append($"MSH|^~\\&|{receivingApp}|{receivingFacility}|{sendingApp}|{sendingFacility}|{timestamp}||ACK^{msgType}|{controlId}|P|2.4\r");
            // MSA segment with error
            nak.Append($"MSA|AR|{msh.ControlId}|{errorText}\r");
            // ERR segment
            nak.Append($"ERR|^^^207&Application internal error&HL70357||E|||{errorText}\r");

            // Used both for disk-space rejections and for failed inserts; only errorText differs
            // between the two.
            return nak.ToString();
        }

        /// <summary>
        /// Used only before a session starts, when no database path exists, so it measures the temp
        /// folder's drive.
        /// </summary>
        private DiskSpaceStatus CheckInitialDiskSpace()
        {
            try
            {
                var tempPath = Path.GetTempPath();
                var drive = Path.GetPathRoot(Path.Combine(tempPath, "WelviRo"));
                if (string.IsNullOrEmpty(drive)) return DiskSpaceStatus.Ok;

                var driveInfo = new DriveInfo(drive);
                var freeSpaceRatio = (double)driveInfo.AvailableFreeSpace / driveInfo.TotalSize;

                if (freeSpaceRatio < DISK_SPACE_CRITICAL_THRESHOLD)
                    return DiskSpaceStatus.Critical;
                if (freeSpaceRatio < DISK_SPACE_WARNING_THRESHOLD)
                    return DiskSpaceStatus.Warning;

                return DiskSpaceStatus.Ok;
            }
            catch
            {
                // A failed drive query counts as enough space, so an error here never blocks
                // starting.
                return DiskSpaceStatus.Ok;
            }
        }

        /// <summary>
        /// Per-message check on the drive that holds the database. With no database path it reports
        /// Ok.
        /// </summary>
        private DiskSpaceStatus CheckDiskSpace()
        {
            if (_databasePath == null) return DiskSpaceStatus.Ok;

            try
            {
                var drive = Path.GetPathRoot(_databasePath);
                if (string.IsNullOrEmpty(drive)) return DiskSpaceStatus.Ok;

                var driveInfo = new DriveInfo(drive);
                var freeSpaceRatio = (double)driveInfo.AvailableFreeSpace / driveInfo.TotalSize;

                if (freeSpaceRatio < DISK_SPACE_CRITICAL_THRESHOLD)
                    return DiskSpaceStatus.Critical;
                if (freeSpaceRatio < DISK_SPACE_WARNING_THRESHOLD)
                    return DiskSpaceStatus.Warning;

                return DiskSpaceStatus.Ok;
            }
            catch
            {
                // An exception while measuring lets the message through instead of rejecting it.
                return DiskSpaceStatus.Ok;
            }
        }

        /// <summary>
        /// Session version of UpdateInitialDiskSpaceIndicator. It also sets the banners inside the
        /// status area, and hides the warning banner when low-space warnings are ignored, because
        /// messages are still accepted in that case.
        /// </summary>
        private void UpdateDiskSpaceIndicator()
        {
            if (_databasePath == null) return;

            try
            {
                var drive = Path.GetPathRoot(_databasePath);
                if (string.IsNullOrEmpty(drive)) return;

                var driveInfo = new DriveInfo(drive);
                var freeSpaceRatio = (double)driveInfo.AvailableFreeSpace / driveInfo.TotalSize;
                var freeSpacePercent = freeSpaceRatio * 100;

                InitialDiskSpaceBar.Value = freeSpacePercent;
                InitialDiskSpaceLabel.Text = $"{freeSpacePercent:F0}% free ({FormatBytes(driveInfo.AvailableFreeSpace)} available on {drive.TrimEnd('\\')})";

                // Update warning visibility
                if (freeSpaceRatio < DISK_SPACE_CRITICAL_THRESHOLD)
                {
                    InitialDiskSpaceBar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54)); // Red
                    InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                    InitialCriticalDiskWarning.Visibility = Visibility.Visible;
                    WarningBanner.Visibility = Visibility.Collapsed;
                    ErrorBanner.Visibility = Visibility.Visible;
                }
                else if (freeSpaceRatio < DISK_SPACE_WARNING_THRESHOLD)
                {
                    InitialDiskSpaceBar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0)); // Orange
                    InitialLowDiskWarning.Visibility = Visibility.Visible;
                    InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
                    ErrorBanner.Visibility = Visibility.Collapsed;
                    // With the override on, the low-space label stays visible but the banner is
                    // hidden, since the warning banner's text claims messages are being rejected.
                    if (_ignoreLowDiskSpace)
                    {
                        WarningBanner.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        WarningBanner.Visibility = Visibility.Visible;
                        WarningText.Text = "Low disk space (below 30%). Messages are being rejected.";
                    }
                }
                else
                {
                    InitialDiskSpaceBar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80)); // Green
                    InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                    InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
                    WarningBanner.Visibility = Visibility.Collapsed;
                    ErrorBanner.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                InitialDiskSpaceLabel.Text = "Unable to determine disk space";
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the TB suffix is reached. For example,
        /// 1536 gives "1.5 KB" and 5368709120 gives "5 GB", because the format drops a zero
        /// decimal.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double size = bytes;
            while (size >= 1024 && i < suffixes.Length - 1)
            {
                i++;
                size /= 1024;
            }
            return $"{size:0.#} {suffixes[i]}";
        }

        /// <summary>
        /// async void, so any exception StopListeningAsync lets escape is raised on the UI thread.
        /// </summary>
        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            await StopListeningAsync();
        }

        /// <summary>
        /// Ends the session and, if anything was stored, rebuilds the search index so the file is
        /// ready for import. It then turns Cancel into Close, so the next click closes the window.
        /// </summary>
        private async Task StopListeningAsync()
        {
            _isListening = false;
            // Cancelling first makes the reads and the accept wait exit with
            // OperationCanceledException, which both loops swallow.
            _cts?.Cancel();
            try { _listener?.Stop(); } catch { }
            lock (_clientLock)
            {
                if (_activeClient != null)
                {
                    // Closing the socket also ends a handler stuck in a read, rather than waiting
                    // up to five minutes for the read timeout.
                    try { _activeClient.Close(); } catch { }
                    _activeClient = null;
                }
            }

            StopButton.Visibility = Visibility.Collapsed;
            StatusLabel.Text = "Stopped. Processing received messages...";
            StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 158, 158));

            // Build FTS indexes
            if (_messageCount > 0 && _repo != null)
            {
                IndexingSection.Visibility = Visibility.Visible;
                
                // Created on the UI thread, so reports from the background rebuild are posted back
                // to it. Example: 250 of 1000 messages puts the bar at 25.
                var progress = new Progress<ImportProgress>(p =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (p.TotalMessagesEstimated > 0)
                        {
                            var pct = (double)p.MessagesImported / p.TotalMessagesEstimated * 100;
                            IndexingProgress.Value = pct;
                            IndexingLabel.Text = $"Preparing messages for searching... {p.MessagesImported:N0}/{p.TotalMessagesEstimated:N0}";
                        }
                    });
                });

                try
                {
                    // Runs on the thread pool so the window stays responsive. It is not
                    // cancellable, and a failure only warns; Import stays available afterwards.
                    await Task.Run(async () => await _repo.RebuildFtsIndexForReceivedAsync(progress, CancellationToken.None));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Error preparing messages for searching: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                IndexingSection.Visibility = Visibility.Collapsed;
                var ackInfo = _sendAckResponses ? $" ({_acksSent:N0} ACKs sent)" : "";
                StatusLabel.Text = $"Received {_messageCount:N0} messages{ackInfo}. Ready to import.";
                ImportButton.Visibility = Visibility.Visible;
            }
            else
            {
                StatusLabel.Text = "No messages received.";
            }

            // Change Cancel to Close
            CancelButton.Content = "Close";
        }

        /// <summary>
        /// Does nothing when no messages were stored. Otherwise it gives the caller the path and
        /// count and keeps the file by clearing _databasePath before Close runs OnClosed.
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (_messageCount > 0 && !string.IsNullOrEmpty(_databasePath))
            {
                // Set the result for the caller to use
                ResultDatabasePath = _databasePath;
                ResultMessageCount = _messageCount;
                _databasePath = null; // Don't delete it in Cleanup
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// While a session is listening, the first click only stops it. Once _isListening is false,
        /// a click closes the dialog with DialogResult false, which deletes the file.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isListening)
            {
                _ = StopListeningAsync();
            }
            else
            {
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Stops everything and deletes this session's database file. It serves both for failed
        /// starts, where the reset UI lets the user retry, and for closing without import.
        /// </summary>
        private void Cleanup()
        {
            _cts?.Cancel();
            try { _listener?.Stop(); } catch { }
            lock (_clientLock)
            {
                if (_activeClient != null)
                {
                    try { _activeClient.Close(); } catch { }
                    _activeClient = null;
                }
            }
            // The repository is disposed before the delete, so its own connection no longer holds
            // the file open.
            _repo?.Dispose();

            // Delete database file
            if (!string.IsNullOrEmpty(_databasePath))
            {
                try 
                { 
                    // Pooled SQLite connections can keep the file locked. Clearing the pools first
                    // lets the deletes succeed, including the -wal and -shm side files that
                    // SQLite's write-ahead log mode creates.
                    SqliteConnection.ClearAllPools();
                    if (File.Exists(_databasePath)) File.Delete(_databasePath);
                    if (File.Exists(_databasePath + "-wal")) File.Delete(_databasePath + "-wal");
                    if (File.Exists(_databasePath + "-shm")) File.Delete(_databasePath + "-shm");
                } 
                catch { }
            }

            // Reset UI to initial state
            StartButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;
            ImportButton.Visibility = Visibility.Collapsed;
            StatusSection.Visibility = Visibility.Collapsed;
            IndexingSection.Visibility = Visibility.Collapsed;
            PortTextBox.IsEnabled = true;
            SendAckCheckBox.IsEnabled = true;
            IgnoreLowDiskSpaceCheckBox.IsEnabled = true;
            CancelButton.Content = "Cancel";
        }

        protected override void OnClosed(EventArgs e)
        {
            // A null or false DialogResult, such as closing with the title-bar button, is treated
            // as not imported, and the file is deleted.
            if (!DialogResult.GetValueOrDefault())
            {
                Cleanup();
            }
            else
            {
                // Just dispose connection, don't delete file
                _repo?.Dispose();
            }
            // Called last so the base Closed event fires only after the database has been released
            // or deleted.
            base.OnClosed(e);
        }
    }
}
