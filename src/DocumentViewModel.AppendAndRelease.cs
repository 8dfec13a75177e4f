/*
 * Extends the document view model with small capture classes that hold values for repository calls
 * and filter predicates, plus public operations to add a custom column, add a field repetition,
 * append files and release the database. Each public method checks its input first, then calls the
 * repository or editor, then updates StatusText. Edits and imports also hand over a JSON payload
 * of their arguments. The shared repository is reached through Owner in each capture class.
 * Database release must dispose the repository and clear the connection pool before any file
 * deletion is tried.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ApiPayloads;
namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Chooses one of three deletion modes. An explicit messageIds list wins over everything
    /// else. Otherwise skipMissing picks the above or below direction relative to messageId. For
    /// example, with messageIds null, skipMissing true and messageId 500, the above-500 path runs.
    /// The result is the repository's returned count.
    /// </summary>
    private async Task<long> ImportAsync2(long messageId, bool skipMissing, List<long>? messageIds, IProgress<ImportProgress> progress, CancellationToken cancelToken)
    {
        if (messageIds != null)
            return await repository.DeleteMessagesAsync(messageIds, cancelToken, progress);
        if (skipMissing)
            return await repository.DeleteAllMessagesAboveAsync(messageId, cancelToken, progress);
        return await repository.DeleteAllMessagesBelowAsync(messageId, cancelToken, progress);
    }

    /// <summary>
    /// ExcludedIds must be assigned before either predicate runs, because a null set throws. Both
    /// predicates return the same result.
    /// </summary>
    private sealed class ExcludedIdFilter
    {
        public HashSet<long> ExcludedIds;

        internal bool IsNotExcluded(long id) => !ExcludedIds.Contains(id);

        internal bool IsAllowed(long id) => !ExcludedIds.Contains(id);
    }

    /// <summary>
    /// Captures the search arguments and the token so the repository lookup can be passed around as
    /// a parameterless delegate.
    /// </summary>
    private sealed class MatchingIdsQuery
    {
        public DocumentViewModel Owner;
        public string Query;
        public string MessageType;
        public MessageSort Sort;
        public CancellationToken Token;

        internal Task<List<long>> ListMatchingIdsAsync() =>
            Owner.repository.ListMatchingIdsAsync(Query, MessageType, Sort, Token);
    }

    private sealed class AdvancedMatchClosure
    {
        public string Segment;
        public int FieldIndex;
        public int ComponentIndex;

        /// <summary>
        /// Accepts only existence criteria that have no phrase, on the same segment
        /// (case-insensitive) and the same field. A null criterion component counts as 0, and a
        /// closure component of 0 accepts any component. So a closure of PID, 3, 0 matches a
        /// criterion of PID, 3, 2, while a closure of PID, 3, 1 does not.
        /// </summary>
        internal bool Matches(SearchCriteria criteria)
        {
            if (criteria.MustExist && string.IsNullOrEmpty(criteria.Phrase)
                && string.Equals(criteria.Segment, Segment, StringComparison.OrdinalIgnoreCase)
                && criteria.FieldIndex == FieldIndex)
            {
                return criteria.ComponentIndex.GetValueOrDefault() == ComponentIndex || ComponentIndex == 0;
            }
            return false;
        }
    }

    /// <summary>
    /// Holds the two counting paths. One passes the field filters of the request and the other
    /// counts on query and type alone.
    /// </summary>
    private sealed class CountRequest
    {
        public DocumentViewModel Owner;
        public SearchRequest Criteria;
        public CancellationToken Token;

        internal Task<long> CountWithFieldFilterAsync() =>
            Owner.repository.CountMatchesWithFieldFilterAsync(Criteria.Query, Criteria.Type, Criteria.Filters, Token);

        internal Task<long> CountAsync() =>
            Owner.repository.CountMatchesAsync(Criteria.Query, Criteria.Type, Token);
    }

    private sealed class ControlIdLookup
    {
        public DocumentViewModel Owner;
        public string ControlId;

        /// <summary>
        /// Runs without cancellation, so the lookup cannot be cut short once it has started.
        /// </summary>
        internal async Task<long?> FindMessageIdAsync() =>
            await Owner.repository.FindMessageByControlIdAsync(ControlId, CancellationToken.None);
    }

    private sealed class ExcludeFilterContext
    {
        public string Segment;
        public int FieldIndex;
        public int ComponentIndex;
        public int SubComponentIndex;
        public FieldCondition Condition;

        /// <summary>
        /// Every part must be equal, including Exclude. Condition is compared with object.Equals,
        /// so two null conditions count as equal.
        /// </summary>
        internal bool MatchesExcludeFilter(FieldFilter filter) =>
            filter.Exclude && filter.Segment == Segment && filter.FieldIndex == FieldIndex
            && filter.ComponentIndex == ComponentIndex && filter.SubComponentIndex == SubComponentIndex
            && object.Equals(filter.Condition, Condition);
    }

    private sealed class MessageIdMatcher
    {
        public long Id;

        internal bool IsMatch(MessageRow row) => row.Id == Id;

        internal bool IsMatchById(MessageRow row) => row.Id == Id;
    }

    private sealed class FieldFilterMatcher
    {
        public string Segment;
        public int FieldIndex;
        public int ComponentIndex;
        public int SubComponentIndex;
        public FieldCondition Condition;

        /// <summary>
        /// Same exact comparison as the exclude matcher, but it requires IncludeAny and rejects
        /// filters that apply to the message type.
        /// </summary>
        internal bool MatchesIncludeAny(FieldFilter filter) =>
            filter.IncludeAny && !filter.OnMessageType && filter.Segment == Segment
            && filter.FieldIndex == FieldIndex && filter.ComponentIndex == ComponentIndex
            && filter.SubComponentIndex == SubComponentIndex && object.Equals(filter.Condition, Condition);
    }

    private sealed class DatabaseReleaseContext
    {
        public Task PendingTask;
        public DocumentViewModel Owner;
        public bool DeleteBackups;
        public string DatabasePath;

        /// <summary>
        /// Any failure is logged as a warning and never rethrown, so callers always see completion.
        /// </summary>
        internal async Task ReleaseDatabaseAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            long disposeElapsedMs = 0;
            long clearElapsedMs = 0;
            try
            {
                // Waits for pending work before disposal, so that work does not run on a disposed
                // repository.
                if (PendingTask != null)
                    await PendingTask.ConfigureAwait(false);
                // Records the time at which the pending task finished, which is the moment just
                // before disposal starts.
                disposeElapsedMs = stopwatch.ElapsedMilliseconds;
                Owner.repository.Dispose();
                // Pooled connections can keep the file open after Dispose. Clearing the pool here
                // is needed before the files can be deleted.
                SqliteRepository.ClearConnectionPool();
                clearElapsedMs = stopwatch.ElapsedMilliseconds;
                if (DeleteBackups)
                {
                    // Deletes the database path and two paths derived from it by suffix. The
                    // pool-clearing method is handed to each retry.
                    var backupPaths = new[]
                    {
                        DatabasePath,
                        DatabasePath + Resources2.UiStrings.aKk(),
                        DatabasePath + Resources2.UiStrings.aKL()
                    };
                    for (var index = 0; index < backupPaths.Length; index++)
                        await DeleteWithRetryAsync(backupPaths[index], SqliteRepository.ClearConnectionPool).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn(Resources2.UiStrings.BPw() + Path.GetFileName(DatabasePath) + Resources2.UiStrings.BPX() + AppLogger.Describe(ex));
            }
            // The timing line is written only when the whole release took longer than one second.
            if (stopwatch.ElapsedMilliseconds > 1000)
            {
                AppLogger.Info(
                    $"{Resources2.UiStrings.BPx()}{Path.GetFileName(DatabasePath)}{Resources2.UiStrings.aEH()}{stopwatch.ElapsedMilliseconds}{Resources2.UiStrings.BPY()}{disposeElapsedMs}{Resources2.UiStrings.BPy()}{clearElapsedMs}{Resources2.UiStrings.BPZ()}");
            }
        }
    }

    /// <summary>
    /// Blank paths and paths already present by the matcher's rule are ignored silently. A missing
    /// display name falls back to the resource default.
    /// </summary>
    public async Task AddColumnAsync(string columnName, string? defaultName)
    {
        var matcher = new ColumnFieldPathMatcher { ColumnPath = columnName };
        if (string.IsNullOrWhiteSpace(matcher.ColumnPath))
            return;
        if (customFieldColumns.Any(matcher.MatchesColumnPath))
            return;
        var column = new CustomFieldColumn(matcher.ColumnPath, defaultName ?? Resources2.UiStrings.al());
        customFieldColumns.Add(column);
        // Passes a copy of the current rows and only the new column, so the rebuild works on just
        // that column and not on a list that could change during the await.
        await RebuildRowsAsync(messageRows.ToList(), new List<CustomFieldColumn> { column });
    }

    /// <summary>
    /// Does nothing when no matching segment is resolved for the selection.
    /// </summary>
    public async Task AddFieldRepetitionInSelectedMessageAsync(string segment, int repetitionIndex, int fieldIndex, int componentIndex, string? value)
    {
        var current = ResolveSelectedSegment(segment, fieldIndex);
        if (current == null)
            return;
        var label = $"{segment}{Resources2.UiStrings.GQ()}{fieldIndex}";
        var updated = Hl7FieldEditor.AddFieldRepetition(current, segment, repetitionIndex, fieldIndex, componentIndex, value ?? Resources2.UiStrings.al());
        // An empty or unchanged result from the editor means nothing changed. Only the status is
        // set and nothing is stored.
        if (string.IsNullOrEmpty(updated) || string.Equals(updated, current, StringComparison.Ordinal))
        {
            StatusText = Resources2.UiStrings.BHJ() + label + Resources2.UiStrings.ay();
            return;
        }
        // The seven-value payload carries the operation key and every argument, plus the control
        // id of the selected row. An empty fallback is used when no row is selected.
        var replay = JsonSerializer.Serialize(new SevenTuple<string, string, int, int, int, string, string>(
            Resources2.UiStrings.BHj(), segment, repetitionIndex, fieldIndex, componentIndex,
            value ?? Resources2.UiStrings.al(), selectedRow?.ControlId ?? Resources2.UiStrings.al()));
        await ReplaceSegmentField(updated, Resources2.UiStrings.BHK() + label, replay);
    }

    /// <summary>
    /// Returns true only when the import, the count and the new search all complete.
    /// </summary>
    public async Task<bool> AppendFilesAsync(string[] files, bool recursive = false)
    {
        var importContext = new ImportContext { Owner = this };
        // Paths that do not exist are dropped before anything else happens. If none remain, the
        // method stops with a status message.
        files = files.Where(File.Exists).ToArray();
        if (files.Length == 0)
        {
            StatusText = Resources2.UiStrings.BHk();
            return false;
        }
        if (!databaseInitialized)
        {
            AppLogger.Warn(Resources2.UiStrings.BHL());
            StatusText = Resources2.UiStrings.BHl();
            return false;
        }
        // Cancels any earlier import before creating the source whose token this import uses.
        cancelPendingImport?.Cancel();
        cancelPendingImport = new CancellationTokenSource();
        importContext.Token = cancelPendingImport.Token;
        try
        {
            BeginProgress(Resources2.UiStrings.BHM(), true, true);
            var progress = CreateProgressReporter();
            var messageTypes = await ImportPathsAsync(files, progress, recursive, importContext.Token);
            // Collects the file paths without duplicates. With more than one path, the title
            // switches to showing the count.
            foreach (var file in files)
            {
                if (!loadedFiles.Contains(file))
                    loadedFiles.Add(file);
            }
            if (loadedFiles.Count > 1)
                Title = $"{loadedFiles.Count}{Resources2.UiStrings.ajw()}";
            RaisePropertyChanged(Resources2.UiStrings.amB());
            ApplyMessageTypes(messageTypes);
            // Counts on the thread pool. The token passed to Task.Run only stops the task from
            // starting when it is already cancelled.
            totalMessageCount = await Task.Run(new Func<Task<long>>(importContext.CountMatches), importContext.Token);
            ClearSearch();
            await NewSearchAsync(default);
            IsModified = true;
            ShowEmptyState = false;
            ResetProgress();
            // Chooses singular or plural wording for exactly one file. The message count further
            // down uses the same check against 1.
            var fileWord = files.Length == 1 ? Resources2.UiStrings.aNI() : Resources2.UiStrings.aNh();
            StatusText =
                $"{Resources2.UiStrings.BHm()}{files.Length}{Resources2.UiStrings.FK()}{fileWord}{Resources2.UiStrings.aFs()}{totalMessageCount.ToString(Resources2.UiStrings.fT())}{Resources2.UiStrings.FK()}{(totalMessageCount == 1 ? Resources2.UiStrings.aEl() : Resources2.UiStrings.aIn())}{Resources2.UiStrings.BHN()}";
            // Stores the files and the recursive flag as JSON alongside the activity entry.
            RecordActivity(
                Resources2.UiStrings.asH(),
                $"{Resources2.UiStrings.BHm()}{files.Length}{Resources2.UiStrings.FK()}{fileWord}{Resources2.UiStrings.BHn()}",
                null,
                DocumentId,
                Title,
                JsonSerializer.Serialize(new FileActionRequest<string, string[], bool>(Resources2.UiStrings.aNM(), files, recursive)));
            return true;
        }
        catch (OperationCanceledException)
        {
            IsProgressVisible = false;
            StatusText = Resources2.UiStrings.BHO();
            return false;
        }
        catch (Exception ex)
        {
            IsProgressVisible = false;
            StatusText = Resources2.UiStrings.BHo() + ex.Message;
            return false;
        }
    }
}
