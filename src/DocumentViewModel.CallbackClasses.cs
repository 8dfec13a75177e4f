/*
 * Small nested helper classes hold captured values so that their methods can be passed as
 * callbacks by DocumentViewModel. The first group reads strings from JsonElement values, filters
 * out empty strings, and projects dictionary entries to keys, flags, numbers or dates for
 * ordering. The matcher classes compare column paths, filter-order entries and field filters
 * against a stored value. The import classes run repository calls in a fixed order: initialise,
 * import files, force garbage collection, then return the message types. Progress reports are
 * turned into status text and a completion fraction for the owner.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    private sealed partial class DelegateCache2
    {
        /// <summary>
        /// GetString returns null when the element holds JSON null, and throws
        /// InvalidOperationException when the element is neither a string nor null.
        /// </summary>
        internal string ReadString(JsonElement element)
        {
            return element.GetString();
        }

        /// <summary>
        /// Both null and the empty string count as empty, so a JSON null read by the readers above
        /// is dropped together with blank text.
        /// </summary>
        internal bool IsNotEmpty(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        internal string ReadStringValue(JsonElement element)
        {
            return element.GetString();
        }

        internal bool IsNotNullOrEmpty(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        internal string ReadRawString(JsonElement element)
        {
            return element.GetString();
        }

        internal string ReadTextValue(JsonElement element)
        {
            return element.GetString();
        }

        internal string ReadTextContent(JsonElement element)
        {
            return element.GetString();
        }

        /// <summary>
        /// When the element holds JSON null, the string from Resources2.UiStrings.al() is returned
        /// in its place.
        /// </summary>
        internal string ReadStringOrDefault(JsonElement element)
        {
            return element.GetString() ?? Resources2.UiStrings.al();
        }

        internal string ReadStringOrFallback(JsonElement element)
        {
            return element.GetString() ?? Resources2.UiStrings.al();
        }

        /// <summary>
        /// Only the key is kept. The int count of the entry is discarded.
        /// </summary>
        internal string GetValueList(KeyValuePair<string, int> entry)
        {
            return entry.Key;
        }

        /// <summary>
        /// Drops the entry whose text equals the string from Resources2.UiStrings.WI(). Every other
        /// value passes.
        /// </summary>
        internal bool IsNotSentinel(string value)
        {
            return value != Resources2.UiStrings.WI();
        }

        /// <summary>
        /// Returns 1 only for the WI() key and 0 for every other key. An ascending order on this
        /// value therefore places the WI() entry after all others.
        /// </summary>
        internal int ToFlagValue(KeyValuePair<string, int> entry)
        {
            return entry.Key == Resources2.UiStrings.WI() ? 1 : 0;
        }

        /// <summary>
        /// Parsing uses the invariant culture and NumberStyles.Any, so "1,234.5" gives 1234.5. A
        /// key that is not numeric throws FormatException. The WI() key is never parsed and maps to
        /// 0.
        /// </summary>
        internal double ParseKeyAsDouble(KeyValuePair<string, int> entry)
        {
            if (entry.Key != Resources2.UiStrings.WI())
            {
                return double.Parse(entry.Key, NumberStyles.Any, CultureInfo.InvariantCulture);
            }
            return 0d;
        }

        internal int ToFlagIndicator(KeyValuePair<string, int> entry)
        {
            return entry.Key == Resources2.UiStrings.WI() ? 1 : 0;
        }

        /// <summary>
        /// The WI() key maps to DateTime.MaxValue instead of being parsed, so it sorts after every
        /// real date in ascending order.
        /// </summary>
        internal DateTime ParseKeyAsDate(KeyValuePair<string, int> entry)
        {
            if (entry.Key != Resources2.UiStrings.WI())
            {
                return ParseDate(entry.Key);
            }
            return DateTime.MaxValue;
        }

        internal int ToFlagMarker(KeyValuePair<string, int> entry)
        {
            return entry.Key == Resources2.UiStrings.WI() ? 1 : 0;
        }

        internal string SelectKeyText(KeyValuePair<string, int> entry)
        {
            return entry.Key;
        }
    }

    private sealed class ColumnFieldPathMatcher
    {
        public string ColumnPath;

        /// <summary>
        /// The comparison is ordinal and ignores case, so a column with path "pid-5" matches a
        /// stored "PID-5".
        /// </summary>
        internal bool MatchesColumnPath(CustomFieldColumn column)
        {
            return string.Equals(column.FieldPath, ColumnPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ColumnMatcher
    {
        public string ExpectedPath;

        internal bool MatchesExpectedPath(CustomFieldColumn column)
        {
            return string.Equals(column.FieldPath, ExpectedPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class CustomFieldExtractor
    {
        public List<MessageRow> Rows;
        public DocumentViewModel Owner;
        public List<CustomFieldColumn> Columns;

        /// <summary>
        /// Each row's raw message is loaded through the owner's repository. A failed or empty load
        /// skips the row, so the result can be shorter than Rows. For a loaded row, each column's
        /// value is extracted and stored under the column's FieldPath, on top of a copy of the
        /// row's existing custom fields.
        /// </summary>
        internal List<(MessageRow, Dictionary<string, string>)> ExtractCustomFields()
        {
            var result = new List<(MessageRow, Dictionary<string, string>)>(Rows.Count);
            foreach (MessageRow row in Rows)
            {
                string raw = null;
                // Any exception from GetRawMessage is swallowed. raw stays null and the row is
                // skipped below.
                try
                {
                    raw = Owner.repository.GetRawMessage(row.Id);
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }

                // A new dictionary is built so that row.CustomFields itself is never modified.
                // Keys ignore case, so differently cased paths share one entry.
                var values = row.CustomFields != null
                    ? new Dictionary<string, string>(row.CustomFields, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (CustomFieldColumn column in Columns)
                {
                    try
                    {
                        string value = Hl7Parser.ExtractFieldValue(raw, column.Segment, column.FieldIndex, 0, 0);
                        // Fields that Hl7Parser judges structurally empty are stored as null, the
                        // same as a failed extraction below. The encoding characters are read
                        // again from raw for every column.
                        if (Hl7Parser.IsStructurallyEmptyField(column.Segment, column.FieldIndex, value, Hl7EncodingCharacters.FromMessage(raw)))
                        {
                            value = null;
                        }
                        // The indexer overwrites any existing custom value that has the same path.
                        values[column.FieldPath] = value;
                    }
                    catch
                    {
                        values[column.FieldPath] = null;
                    }
                }

                result.Add((row, values));
            }
            return result;
        }
    }

    private sealed class PrefixJoiner
    {
        public string Prefix;

        internal string JoinWithPrefix(string value)
        {
            // The result is Prefix, then the separator string from fo(), then the value.
            return Prefix + Resources2.UiStrings.fo() + value;
        }
    }

    private sealed class RemoteHostJoiner
    {
        public DocumentSourceInfo Source;

        internal string JoinWithRemoteHost(string value)
        {
            return Source.RemoteHost + Resources2.UiStrings.fo() + value;
        }
    }

    private sealed class FileNameUpdater
    {
        public DocumentViewModel Owner;
        public string FileName;

        internal Task UpdateFileName()
        {
            // CancellationToken.None is passed, so no caller token can cancel the rename once it
            // has started.
            return Owner.repository.UpdateFileNameAsync(FileName, CancellationToken.None);
        }
    }

    private sealed class CaseInsensitiveMatcher
    {
        public string ExpectedValue;

        internal bool EqualsIgnoreCase(string value)
        {
            return value.Equals(ExpectedValue, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SelectedIdFilter
    {
        public IdGenerationKey Selection;

        internal bool IsSelected(MessageRow row)
        {
            return Selection.Ids.Contains(row.Id);
        }
    }

    private sealed class FieldSplitState
    {
        public Hl7EncodingCharacters Encoding;
        public Func<char, bool> Predicate;

        /// <summary>
        /// Returns true only when c is none of the five encoding characters of the message: field,
        /// component, repetition, escape and sub-component.
        /// </summary>
        internal bool IsNotDelimiter(char c)
        {
            return c != Encoding.FieldSeparator
                && c != Encoding.ComponentSeparator
                && c != Encoding.RepetitionSeparator
                && c != Encoding.EscapeCharacter
                && c != Encoding.SubComponentSeparator;
        }
    }

    private sealed class FilterOrderLookup
    {
        public string FilterType;
        public int Index;

        /// <summary>
        /// An entry matches only when both its filter type (ordinal ==) and its index equal the
        /// stored pair.
        /// </summary>
        internal bool MatchesFilterOrder(FilterOrderEntry entry)
        {
            return entry.FilterType == FilterType && entry.Index == Index;
        }
    }

    private sealed class FilterOrderMatcherTwo
    {
        public string FilterType;
        public int Index;

        internal bool MatchesFilterOrderCopy(FilterOrderEntry entry)
        {
            return entry.FilterType == FilterType && entry.Index == Index;
        }
    }

    private sealed class FilterOrderMatcherThree
    {
        public string FilterType;
        public int Index;

        internal bool MatchesFilterOrderAgain(FilterOrderEntry entry)
        {
            return entry.FilterType == FilterType && entry.Index == Index;
        }
    }

    private sealed class CaseInsensitiveValueMatcher
    {
        public string ExpectedText;

        internal bool EqualsIgnoreCaseText(string value)
        {
            return value.Equals(ExpectedText, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class DefaultFilterTypeMatcher
    {
        public int Index;

        internal bool MatchesDefaultFilter(FilterOrderEntry entry)
        {
            // The filter type is fixed to the string from amY(). Only the index varies between
            // instances.
            return entry.FilterType == Resources2.UiStrings.amY() && entry.Index == Index;
        }
    }

    private sealed class FieldFilterMatcher2
    {
        public string Segment;
        public int FieldIndex;
        public int ComponentIndex;
        public string Value;

        /// <summary>
        /// The segment comparison ignores case but the value comparison is ordinal. So "pid"
        /// matches "PID", but "Smith" does not match "SMITH".
        /// </summary>
        internal bool MatchesFieldFilter(FieldFilter filter)
        {
            return string.Equals(filter.Segment, Segment, StringComparison.OrdinalIgnoreCase)
                && filter.FieldIndex == FieldIndex
                && filter.ComponentIndex == ComponentIndex
                && string.Equals(filter.Value, Value, StringComparison.Ordinal);
        }
    }

    private sealed class ExcludeAcksScope
    {
        public DocumentViewModel Owner;
        public CancellationToken Token;
        public bool ForceReimport;

        internal Task<long> CountMatches()
        {
            return Owner.repository.CountMatchesAsync(Resources2.UiStrings.al(), null, Token);
        }

        internal string JoinWithHost(string value)
        {
            return Owner.sourceInfo.RemoteHost + Resources2.UiStrings.fo() + value;
        }
    }

    private sealed class ImportWorkItem
    {
        public Progress<ImportProgress> Progress;
        public ExcludeAcksScope Context;

        /// <summary>
        /// Each UpdateProgress call is made before its step runs: first with a null fraction around
        /// initialisation, then 0 before the import, then 1 once the import finishes. The owner's
        /// loadedFiles array is passed as the first import argument, along with ForceReimport and
        /// true.
        /// </summary>
        internal async Task<List<string>> RunInitializeAndImport()
        {
            DocumentViewModel owner = Context.Owner;

            owner.UpdateProgress(Resources2.UiStrings.BPV(), null);
            await owner.repository.InitializeAsync(Context.Token);

            owner.UpdateProgress(Resources2.UiStrings.BPv(), 0d);
            await owner.repository.ImportFilesAsync(owner.loadedFiles.ToArray(), Progress, Context.Token, Context.ForceReimport, true);

            owner.UpdateProgress(Resources2.UiStrings.BPW(), 1d);
            // CompactOnce applies to the next blocking full collection and then resets to the
            // default. The first Collect therefore compacts the large object heap.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            // Waiting for finalizers between the two collections lets the second pass reclaim
            // objects that were released by finalizers.
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);

            return await owner.repository.GetMessageTypesAsync(Context.Token);
        }
    }

    private sealed class ImportRequest
    {
        public DocumentViewModel Owner;
        public CancellationToken Token;
        public bool ForceRebuild;
        public string[] FilePaths;
        public IProgress<ImportProgress> Progress;
        public bool ForceReimportFlag;

        internal async Task<List<string>> RefreshAndImport()
        {
            // ForceRebuild is always overwritten here. A search index that is not ready makes the
            // import rebuild it.
            bool indexReady = await Owner.repository.RefreshSearchIndexReadyAsync(Token);
            ForceRebuild = !indexReady;

            await Owner.repository.ImportFilesAsync(FilePaths, Progress, Token, ForceReimportFlag, ForceRebuild);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            return await Owner.repository.GetMessageTypesAsync(Token);
        }
    }

    private sealed class ImportContext
    {
        public DocumentViewModel Owner;
        public CancellationToken Token;

        internal Task<long> CountMatches()
        {
            return Owner.repository.CountMatchesAsync(Resources2.UiStrings.al(), null, Token);
        }
    }

    private sealed class ImportStatusReporter
    {
        public DocumentViewModel Owner;
        public CancellationToken Token;

        /// <summary>
        /// The stage decides the status text. Stage ani() shows only BHF(). Stage Fn() and every
        /// other stage append the imported count, formatted with fT(), to different prefixes.
        /// </summary>
        internal void ReportProgress(ImportProgress progress)
        {
            string statusText;
            string stage = progress.Stage;
            if (stage == Resources2.UiStrings.ani())
            {
                statusText = Resources2.UiStrings.BHF();
            }
            else if (stage == Resources2.UiStrings.Fn())
            {
                statusText = Resources2.UiStrings.BHf() + progress.MessagesImported.ToString(Resources2.UiStrings.fT());
            }
            else
            {
                statusText = Resources2.UiStrings.BHG() + progress.MessagesImported.ToString(Resources2.UiStrings.fT());
            }

            // The row count is shown only during stage ani() with a positive estimate. Otherwise
            // it is hidden.
            if (progress.Stage == Resources2.UiStrings.ani() && progress.TotalMessagesEstimated > 0L)
            {
                Owner.ProgressTotalMessages = progress.TotalMessagesEstimated;
                Owner.ShowProgressCount = true;
            }
            else
            {
                Owner.ShowProgressCount = false;
            }

            // The fraction is null when the estimate is zero or negative, which avoids dividing by
            // zero. For example, 250 imported of 1000 estimated gives 0.25. The fraction is not
            // clamped if the import runs past the estimate.
            double? fraction = progress.TotalMessagesEstimated <= 0L
                ? null
                : (double)progress.MessagesImported / progress.TotalMessagesEstimated;
            Owner.UpdateProgress(statusText, fraction);

            if (progress.Stage == Resources2.UiStrings.ani())
            {
                Owner.ReportRowProgress(progress.MessagesImported, progress.TotalMessagesEstimated);
            }
        }

        internal Task<long> CountPendingMatches()
        {
            return Owner.repository.CountMatchesAsync(Resources2.UiStrings.al(), null, Token);
        }
    }

    private sealed class ImportJob
    {
        public string FilePath;
        public Progress<ImportProgress> Progress;
        public ImportStatusReporter Reporter;

        internal async Task<List<string>> RunSingleFileImport()
        {
            DocumentViewModel owner = Reporter.Owner;

            // databaseInitialized is set only after InitializeAsync succeeds. A failed initialisation
            // therefore leaves it false, and the next job retries the initialisation.
            if (!owner.databaseInitialized)
            {
                await owner.repository.InitializeAsync(Reporter.Token);
                owner.databaseInitialized = true;
            }

            await owner.repository.ImportFilesAsync(new[] { FilePath }, Progress, Reporter.Token, false, false);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            return await owner.repository.GetMessageTypesAsync(Reporter.Token);
        }
    }

    private sealed class ImportScope
    {
        public DocumentViewModel Owner;
        public IProgress<ImportProgress> Progress;
        public long StartOffset;
        public CancellationToken Token;

        internal async Task BuildSearchIndex()
        {
            (long, long)? indexRange = await Owner.IndexPendingRowsAsync(Progress, StartOffset, Token);

            // indexQueuedFlag is true only while the job waits for the gate. The finally block
            // clears it even when the wait is cancelled.
            Owner.indexQueuedFlag = true;
            try
            {
                await importGate.WaitAsync(Token);
            }
            finally
            {
                Owner.indexQueuedFlag = false;
            }

            // The wait sits in its own try, so Release runs only after the gate was actually
            // acquired. A cancelled wait never releases a slot it never held.
            try
            {
                await Owner.repository.BuildSearchIndexAsync(Token, Progress);
            }
            finally
            {
                importGate.Release();
            }
        }
    }

    private sealed class DispatchContext<T>
    {
        public Func<SqliteRepository, CancellationToken, Task<T>> Factory;
        public DocumentViewModel Owner;
        public CancellationToken Token;

        internal Task<T> Invoke2()
        {
            // Each call invokes Factory with the owner's current repository and the stored token.
            return Factory(Owner.repository, Token);
        }
    }
}
