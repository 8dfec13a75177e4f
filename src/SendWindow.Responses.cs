/*
 * Handles the replies gathered in exchange mode. TransmitOneAsync passes each exchange result to
 * RecordExchangeAsync, which counts it, stores a real response in a SQLite store created on first
 * need, writes a log line free of message content, and updates the response card. DescribeExchange
 * turns a result into a status text and a severity, and the response box gets segment highlighting
 * through an adorner attached on first use. Opening the responses rebuilds the store's index
 * before handing it over; otherwise CleanupResponseStore removes the files when the window closes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ApiPayloads;

namespace WelviRo;

public partial class SendWindow
{
    // Bidirectional response handling. Responses are stored in a
    // window-owned local store (a SqliteRepository on its own database
    // file). Opening the responses hands the store to the caller as an
    // ordinary (DatabasePath, MessageCount) result; otherwise the store is
    // deleted when the window closes.

    public string? ResultDatabasePath { get; private set; }
    /// <summary>
    /// Both result properties are set only by OpenResponses_Click just before it closes the window.
    /// Otherwise the path stays null and the count zero.
    /// </summary>
    public int ResultMessageCount { get; private set; }

    /// <summary>
    /// Patterns come from StringTable. ExchangeLogLine logs a code only when it matches, so
    /// arbitrary response text never reaches the log.
    /// </summary>
    private static readonly Regex MessageTypeCode = new(StringTable.aZE(), RegexOptions.Compiled);
    private static readonly Regex AckCode = new(StringTable.aZe(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Ordered by weight. DescribeExchange only ever raises Success to Warning and never lowers
    /// Error.
    /// </summary>
    internal enum ExchangeSeverity
    {
        Success = 0,
        Warning = 1,
        Error = 2,
    }

    // ── Report card ───────────────────────────────────────────────────────

    private void ResetResponseCard()
    {
        // Clearing the stored response also disables Copy the next time the buttons are refreshed.
        _latestResponseRaw = null;
        ResponseStatusLabel.Text = StringTable.aYY();
        ResponseStatusLabel.Foreground = MutedBrush();
        SetResponseText("");
    }

    /// <summary>
    /// Both buttons need the window idle, with no run and no indexing. Open also needs at least one
    /// stored response, and its label switches to the counted form from two responses.
    /// </summary>
    private void UpdateResponseButtons()
    {
        if (_mode != TransmissionMode.Bidirectional) return;
        bool idle = _cts == null && !_isIndexing;
        CopyResponseButton.IsEnabled = idle && !string.IsNullOrEmpty(_latestResponseRaw);
        OpenResponsesButton.IsEnabled = idle && _responseCount > 0 && _responseRepo != null;
        OpenResponsesButton.Content = _responseCount <= 1
            ? StringTable.aYy()
            : $"{StringTable.aYZ()}{_responseCount:N0}{StringTable.aYz()}";
    }

    /// <summary>
    /// Uses the themed resource when one is found, otherwise a fixed grey.
    /// </summary>
    private Brush MutedBrush()
        => TryFindResource(StringTable.ayB()) as Brush
           ?? new SolidColorBrush(Color.FromRgb(158, 158, 158));

    /// <summary>
    /// Same green, orange and red as the send-mode status line; anything beyond Warning is red.
    /// </summary>
    private static Brush SeverityBrush(ExchangeSeverity severity)
    {
        switch (severity)
        {
            case ExchangeSeverity.Success:
                return new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            case ExchangeSeverity.Warning:
                return new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
            default:
                return new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
        }
    }

    /// <summary>
    /// Only a Responded result with a body is stored. A storage failure never stops the run: it is
    /// logged and shown as a note in the status. Display errors are logged and swallowed too.
    /// </summary>
    private async Task RecordExchangeAsync(long messageId, ApiPayloads.ExchangeResult result)
    {
        // _sentCount has not yet counted this message, so adding one gives its 1-based position:
        // the third message sees 2 and shows 3.
        int index = _sentCount + 1;
        string? storageNote = null;

        if (result.Outcome == ExchangeOutcome.Responded && result.Response != null)
        {
            // Counts every response, even one that later fails to store; _responseCount counts
            // only stored ones.
            _runResponses++;
            try
            {
                if (await EnsureResponseStoreAsync())
                {
                    var repo = _responseRepo!;
                    var response = result.Response;
                    // Runs on the thread pool with CancellationToken.None, so cancelling the run
                    // does not interrupt an insert already started.
                    await Task.Run(() => repo.InsertSingleMessageAsync(response, StringTable.Boe(),
                        CancellationToken.None));
                    _responseCount++;
                }
                else
                {
                    // A store that could not be created gets no retry within this call; the next
                    // response tries again.
                    storageNote = StringTable.BoI();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"{StringTable.Boi()}{messageId}{StringTable.ac()}{AppLogger.Describe(ex)}");
                storageNote = StringTable.BoJ() + ex.Message;
            }
        }
        else if (result.Outcome == ExchangeOutcome.AcknowledgedOnly)
        {
            _runAckOnly++;
        }

        LogExchange(messageId, result);
        try
        {
            ShowResponse(result, index, storageNote);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"{StringTable.Boj()}{messageId}{StringTable.ac()}{AppLogger.Describe(ex)}");
        }
    }

    private void LogExchange(long messageId, ApiPayloads.ExchangeResult result)
        => AppLogger.Info(ExchangeLogLine(HostTextBox.Text, PortTextBox.Text, messageId, result));

    // Exchange diagnostics log line: target, message id, outcome and
    // validated codes only, never message content.
    internal static string ExchangeLogLine(string host, string port, long messageId,
        ApiPayloads.ExchangeResult result)
    {
        // Starts with target, id and outcome, then appends only the flags that apply. A code that
        // fails its pattern is replaced by a fixed StringTable text.
        string line = $"{StringTable.ayb()}{host}{StringTable.fo()}{port}{StringTable.ayC()}{messageId}{StringTable.aJj()}{result.Outcome}";
        if (result.ResponseMessageType != null)
            line = line + StringTable.FK() + CodeOrNot(result.ResponseMessageType, MessageTypeCode);
        if (result.ResponseAckCode != null)
            line = line + StringTable.ayc() + CodeOrNot(result.ResponseAckCode, AckCode);
        line += $"{StringTable.aEH()}{result.Elapsed.TotalMilliseconds:N0}{StringTable.ayD()}";
        if (result.SentControlId == null)
            line += StringTable.ayd();
        if (result.ControlIdMismatch)
            line += StringTable.ayE();
        if (!result.LooksLikeHl7)
            line += StringTable.aye();
        if (!result.ResponseComplete)
            line += StringTable.ayF();
        if (result.AcknowledgementSent)
            line += StringTable.ayf();
        if (result.AcknowledgementError != null)
            line += StringTable.ayG();
        return line;
    }

    private static string CodeOrNot(string value, Regex code)
        => code.IsMatch(value) ? value : StringTable.ayg();

    private void ShowResponse(ApiPayloads.ExchangeResult result, int index, string? storageNote)
    {
        // Falls back from the response to the acknowledgement and then to an empty string. The
        // same text is kept for Copy.
        string raw = result.Response ?? result.Acknowledgement ?? "";
        _latestResponseRaw = raw;
        var (status, severity) = DescribeExchange(result, index, _runTotal, _runTimeout);
        if (storageNote != null)
            status = status + StringTable.aJ() + storageNote + StringTable.ai();
        ResponseStatusLabel.Text = status;
        ResponseStatusLabel.Foreground = SeverityBrush(severity);
        SetResponseText(raw);
    }

    internal static (string Text, ExchangeSeverity Severity) DescribeExchange(
        ApiPayloads.ExchangeResult result, int index, long total, int timeoutSeconds)
    {
        // Elapsed seconds are formatted with a StringTable format string. A total of one or less
        // drops the position counter.
        string elapsed = result.Elapsed.TotalSeconds.ToString(StringTable.FN()) + StringTable.ayH();
        string position = total <= 1
            ? StringTable.ayh()
            : $"{StringTable.ayI()}{index:N0}{StringTable.FO()}{total:N0}";

        // ACK-only results are always Warning and quote the configured timeout. A missing ack code
        // is replaced by a StringTable text.
        if (result.Outcome == ExchangeOutcome.AcknowledgedOnly)
        {
            string ackCode = result.ResponseAckCode ?? StringTable.fu();
            string subject = total <= 1
                ? StringTable.ayi()
                : $"{StringTable.ayJ()}{index:N0}{StringTable.FO()}{total:N0}{StringTable.ayj()}";
            return ($"{subject}{StringTable.aJ()}{ackCode}{StringTable.ayK()}{timeoutSeconds}{StringTable.ayk()}"
                    + StringTable.ayL(),
                ExchangeSeverity.Warning);
        }

        if (!result.LooksLikeHl7)
        {
            // Counts UTF-8 bytes, not characters, so multi-byte text counts more: "é" is 2 bytes.
            int bytes = Encoding.UTF8.GetByteCount(result.Response ?? "");
            return ($"{position}{StringTable.ayl()}{elapsed}{StringTable.ac()}"
                    + $"{Pluralizer.FormatWithCount(bytes, StringTable.aaZ(), null)}{StringTable.axx()}"
                    + $"{(bytes == 1 ? StringTable.aym() : StringTable.ayM())}{StringTable.ayN()}",
                ExchangeSeverity.Warning);
        }

        var text = new StringBuilder();
        text.Append($"{position}{StringTable.ayl()}{elapsed}{StringTable.ac()}{result.ResponseMessageType ?? StringTable.ayn()}{StringTable.ayO()}{result.ResponseControlId ?? StringTable.ayo()}");
        if (result.ResponseAckCode != null)
        {
            text.Append($"{StringTable.ayP()}{result.ResponseAckCode}");
            if (result.AcknowledgedControlId != null)
                text.Append($"{StringTable.ayp()}{result.AcknowledgedControlId}");
        }
        if (result.Acknowledgement != null)
            text.Append(StringTable.ayQ());
        text.Append('.');

        // Severity only rises. An error response makes it Error, while a control-id mismatch, an
        // incomplete response or a failed acknowledgement lift only Success to Warning. A
        // mismatched id alone gives Warning; with ResponseIsError it stays Error.
        var severity = ExchangeSeverity.Success;
        if (result.ResponseIsError)
        {
            text.Append(StringTable.ayq());
            severity = ExchangeSeverity.Error;
        }
        if (result.ControlIdMismatch)
        {
            text.Append($"{StringTable.ayR()}{result.SentControlId}{StringTable.aFq()}");
            if (severity == ExchangeSeverity.Success)
                severity = ExchangeSeverity.Warning;
        }
        if (!result.ResponseComplete)
        {
            text.Append($"{StringTable.ayr()}{timeoutSeconds}{StringTable.ayS()}");
            if (severity == ExchangeSeverity.Success)
                severity = ExchangeSeverity.Warning;
        }
        if (result.AcknowledgementSent)
            text.Append(StringTable.ays());
        if (result.AcknowledgementError != null)
        {
            text.Append($"{StringTable.ayT()}{result.AcknowledgementError}");
            if (severity == ExchangeSeverity.Success)
                severity = ExchangeSeverity.Warning;
        }
        return (text.ToString(), severity);
    }

    private void SetResponseText(string raw)
    {
        // Normalizes line endings, then applies a fixed StringTable replacement before any
        // truncation.
        string text = Hl7LineEndings.Normalize(raw).Replace(StringTable.hw(), StringTable.Fm());
        // The limit applies to the processed text, but the note quotes the raw length: 120,000 raw
        // characters show 50,000 characters plus a note with 120,000.
        if (text.Length > MaxResponseDisplayChars)
            text = text.Substring(0, MaxResponseDisplayChars)
                + $"{StringTable.ayt()}{raw.Length:N0}{StringTable.ayU()}";
        ResponseTextBox.Text = text;
        ResponseTextBox.ScrollToHome();
        RefreshResponseHighlights();
    }

    /// <summary>
    /// Empty text clears the highlights instead of setting them. Any highlighting error is
    /// swallowed and leaves the plain text.
    /// </summary>
    private void RefreshResponseHighlights()
    {
        try
        {
            var adorner = EnsureResponseAdorner();
            if (adorner == null) return;
            string text = ResponseTextBox.Text;
            if (string.IsNullOrEmpty(text))
                adorner.ClearSegmentHighlights();
            else
                adorner.SetSegmentHighlights(text);
        }
        catch (Exception)
        {
            // Highlighting is cosmetic; the plain text stays readable.
        }
    }

    /// <summary>
    /// Returns null while the box has no adorner layer, and a later call tries again. The scroll
    /// and selection handlers are attached only when the adorner is first created, so they are
    /// never doubled.
    /// </summary>
    private TextBoxHighlightAdorner? EnsureResponseAdorner()
    {
        if (_responseAdorner != null) return _responseAdorner;
        var layer = AdornerLayer.GetAdornerLayer(ResponseTextBox);
        if (layer == null) return null;
        _responseAdorner = new TextBoxHighlightAdorner(ResponseTextBox);
        layer.Add(_responseAdorner);
        ResponseTextBox.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => _responseAdorner?.Refresh()));
        ResponseTextBox.SelectionChanged += (_, _) => _responseAdorner?.Refresh();
        return _responseAdorner;
    }

    private void CopyResponse_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_latestResponseRaw)) return;
        // Warns only when the clipboard could not be set; an empty response makes the method
        // return before this point.
        if (!ClipboardHelper.TrySetText(_latestResponseRaw))
            MessageBox.Show(this, StringTable.ayu(), StringTable.ayV(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ── Response store ────────────────────────────────────────────────────

    private async Task<bool> EnsureResponseStoreAsync()
    {
        // The store is created only when a response needs storing, in the sessions directory under
        // a time-stamped name. It is kept only after initialization succeeds; a failed store is
        // disposed and false is returned, so the next response tries again.
        if (_responseRepo != null) return true;
        SqliteRepository? repo = null;
        try
        {
            string path = Path.Combine(AppPaths.SessionsDirectory,
                StringTable.BoG() + DateTime.Now.ToString(StringTable.BII()) + StringTable.aqV());
            var store = new SqliteRepository(path);
            repo = store;
            await Task.Run(() => store.InitializeAsync(CancellationToken.None));
            _responseRepo = store;
            _responseDbPath = path;
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(StringTable.Bog() + AppLogger.Describe(ex));
            repo?.Dispose();
            return false;
        }
    }

    private async void OpenResponses_Click(object sender, RoutedEventArgs e)
    {
        // Refuses while a run or indexing is active or when nothing has been stored.
        if (_responseRepo == null || _responseCount == 0 || _isIndexing || _cts != null) return;

        // Setting the flag first makes UpdateResponseButtons disable both buttons and tells
        // OnClosing to wait for the rebuild.
        _isIndexing = true;
        UpdateResponseButtons();
        SendButton.IsEnabled = false;
        SendAgainButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        ProfileCombo.IsEnabled = false;
        SaveProfileButton.IsEnabled = false;
        DeleteProfileButton.IsEnabled = false;
        ProgressSection.Visibility = Visibility.Visible;
        ProgressLabel.Text = StringTable.BoH();
        ProgressBar.Maximum = 100;
        ProgressBar.Value = 0;
        ProgressDetail.Text = "";
        StatusLabel.Text = "";

        var progress = new Progress<ImportProgress>(p =>
        {
            if (p.TotalMessagesEstimated > 0)
            {
                // Scales progress to 0–100: 250 of 1,000 gives 25. An estimate of zero leaves the
                // bar and detail unchanged.
                ProgressBar.Value = (double)p.MessagesImported / p.TotalMessagesEstimated * 100;
                ProgressDetail.Text = $"{p.MessagesImported:N0}{StringTable.aEE()}{p.TotalMessagesEstimated:N0}{StringTable.FK()}"
                    + Pluralizer.ChooseForm(p.TotalMessagesEstimated, StringTable.aya(), null);
            }
        });
        var repo = _responseRepo;
        _indexingCts = new CancellationTokenSource();
        var token = _indexingCts.Token;

        try
        {
            // Kept in a field so OnClosing can cancel the rebuild and wait for it.
            _indexingTask = Task.Run(() => repo.RebuildFtsIndexForReceivedAsync(progress, token));
            await _indexingTask;
        }
        catch (OperationCanceledException)
        {
            // A cancel comes from OnClosing, which closes the window itself, so nothing is handed
            // over and the store is deleted.
            return;
        }
        catch (Exception ex)
        {
            // Other rebuild failures are logged, and the handover still goes ahead below.
            AppLogger.Warn(StringTable.Boh() + AppLogger.Describe(ex));
        }
        finally
        {
            // Cleared here so the Close below passes OnClosing's indexing check.
            _isIndexing = false;
        }

        ResultDatabasePath = _responseDbPath;
        ResultMessageCount = _responseCount;
        // Set before Close so OnClosing skips the discard prompt and CleanupResponseStore keeps
        // the file.
        _responseDbHandedOver = true;
        Close();
    }

    /// <summary>
    /// Always disposes the repository. Unless the store was handed over, it then clears pooled
    /// connections for the path so the files can be deleted, and removes the database and its two
    /// companion files named by StringTable suffixes. Deletion errors are logged, not thrown.
    /// </summary>
    private void CleanupResponseStore()
    {
        try
        {
            _responseRepo?.Dispose();
        }
        catch
        {
            // The store is being discarded; a failed dispose changes nothing.
        }
        _responseRepo = null;
        if (_responseDbHandedOver || string.IsNullOrEmpty(_responseDbPath)) return;

        try
        {
            SqliteRepository.ClearConnectionPool(_responseDbPath);
            if (File.Exists(_responseDbPath))
                File.Delete(_responseDbPath);
            if (File.Exists(_responseDbPath + StringTable.aKk()))
                File.Delete(_responseDbPath + StringTable.aKk());
            if (File.Exists(_responseDbPath + StringTable.aKL()))
                File.Delete(_responseDbPath + StringTable.aKL());
        }
        catch (Exception ex)
        {
            AppLogger.Warn(StringTable.ayx() + AppLogger.Describe(ex));
        }
    }
}
