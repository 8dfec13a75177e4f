/*
 * Handles paging through the loaded messages and re-importing them when the acknowledgement
 * exclusion setting changes. The paging methods pass a page number to LoadPageAsync and read
 * pageIndexBase back. SetExcludeAcks cancels any earlier import work and waits for it, then
 * reanalyses and reloads. It runs the import and the match count on worker threads, starts a new
 * search, and builds a status line and an activity record. ImportPathsAsync imports the given
 * paths while indexing is paused and builds the search index afterwards if the import asks for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Loads the page after the current one.
    /// </summary>
    public async Task GoToNextPageAsync()
    {
        // Unlike GoToPageAsync, no clamping happens here; the index is passed to LoadPageAsync as
        // is.
        await LoadPageAsync(pageIndexBase + 1, default);
    }

    /// <summary>
    /// Moves to the given page, clamped to the available range, and returns the current page.
    /// </summary>
    public async Task<int> GoToPageAsync(int page)
    {
        // Clamps to 1..pageCount, and a pageCount below 1 counts as 1. With pageCount 5, page 9
        // becomes 5 and page 0 becomes 1; with pageCount 0 every request becomes 1.
        int target = Math.Min(Math.Max(page, 1), Math.Max(1, pageCount));
        // Asking for the page already shown only refreshes the paging status instead of reloading
        // it.
        if (target == pageIndexBase)
        {
            RefreshPagingStatus();
        }
        else
        {
            await LoadPageAsync(target, default);
        }

        // Returns pageIndexBase rather than target, so the caller gets the state after any load.
        return pageIndexBase;
    }

    /// <summary>
    /// Loads the page before the current one.
    /// </summary>
    public async Task GoToPreviousPageAsync()
    {
        await LoadPageAsync(pageIndexBase - 1, default);
    }

    private async Task<List<string>> ImportPathsAsync(string[] paths, IProgress<ImportProgress>? progress, bool excludeAcks, CancellationToken cancellationToken)
    {
        var importRequest = new ImportRequest();
        importRequest.Owner = this;
        importRequest.Token = cancellationToken;
        importRequest.FilePaths = paths;
        importRequest.Progress = progress;
        importRequest.ForceReimportFlag = excludeAcks;
        importRequest.ForceRebuild = false;

        try
        {
            // Reanalysis finishes before indexing is paused.
            await ReanalyseAsync(false);
            // The pause is released when the using block ends, whether the import returns or
            // throws.
            using (await PauseIndexingAsync())
            {
                // ConfigureAwait(true) resumes on the captured context, so the pause is released
                // and the finally block runs there.
                return await Task.Run(importRequest.RefreshAndImport, importRequest.Token).ConfigureAwait(true);
            }
        }
        finally
        {
            // ForceRebuild starts false and can only become true during the import. The index is
            // built only if a build is not already running, so no second build starts.
            if (importRequest.ForceRebuild && !IsSearchIndexBuilding)
            {
                EnsureSearchIndex();
            }
        }
    }

    /// <summary>
    /// Returns true only when the re-import completes. It returns false when no column names are
    /// loaded, on cancellation and on any failure.
    /// </summary>
    private async Task<bool> SetExcludeAcks(bool excludeAcks)
    {
        var ackScope = new ExcludeAcksScope();
        ackScope.Owner = this;
        ackScope.ForceReimport = excludeAcks;
        // With no column names loaded, the status is set and ExcludeAcks is left unchanged.
        if (columnNames.Count == 0)
        {
            StatusText = UiStrings.BID();
            return false;
        }

        ExcludeAcks = ackScope.ForceReimport;
        // Cancelling the old source before replacing it lets an earlier call's import see the
        // cancellation.
        cancelPendingImport?.Cancel();
        cancelPendingImport = new CancellationTokenSource();
        ackScope.Token = cancelPendingImport.Token;
        importCancellation?.Cancel();
        // Other import work is cancelled and backgroundTask is awaited first, so older work never
        // overlaps the reload.
        Task? pending = backgroundTask;
        if (pending != null)
        {
            await pending.ConfigureAwait(true);
        }

        await ReanalyseAsync(false);
        await ReloadDataAsync();
        IsImportInProgress = true;
        try
        {
            var workItem = new ImportWorkItem();
            workItem.Context = ackScope;
            BeginProgress(UiStrings.BId(), true, true);
            workItem.Progress = CreateProgressReporter();
            // Initialisation and import run on the thread pool with the scope's token; the message
            // types are applied back on the captured context.
            List<string> messageTypes = await Task.Run(workItem.RunInitializeAndImport, ackScope.Token).ConfigureAwait(true);
            ApplyMessageTypes(messageTypes);
            StampIdentity(UiStrings.BIE(), 1);
            // The match count kept in indexStartOffset feeds both the status text and the summary.
            indexStartOffset = await Task.Run(ackScope.CountMatches, ackScope.Token);
            await NewSearchAsync(default);

            // The elapsed time is added only when lastActivity has a value, and it is read before
            // ResetProgress runs.
            DateTime? startedAt = lastActivity;
            ResetProgress();
            StatusText = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null)
                + (startedAt.HasValue ? UiStrings.aEH() + FormatElapsed(DateTime.UtcNow - startedAt.Value) : UiStrings.al());
            pendingReload = true;
            EnsureSearchIndex();

            string sources;
            string summary;
            DocumentSourceInfo info = sourceInfo;
            // With more than one remote file, each path is joined with the host. Otherwise the
            // host is followed by the original path.
            if (info != null && info.IsRemote)
            {
                string location = sourceInfo.RemoteHost + UiStrings.fo() + sourceInfo.OriginalPath;
                string[] remoteFilePaths = sourceInfo.RemoteFilePaths;
                if (remoteFilePaths != null && remoteFilePaths.Length > 1)
                {
                    string remote = string.Join(UiStrings.ae(), sourceInfo.RemoteFilePaths.Select(ackScope.JoinWithHost));
                    sources = remote;
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs()
                        + sourceInfo.RemoteFilePaths.Length + UiStrings.BIF() + remote;
                }
                else
                {
                    sources = location;
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs() + location;
                }
            }
            else
            {
                sources = string.Join(UiStrings.ae(), columnNames);
                // Exactly one name is shown alone; any other count, three for example, shows the
                // count followed by the joined list.
                if (columnNames.Count != 1)
                {
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs()
                        + columnNames.Count + UiStrings.BIf() + sources;
                }
                else
                {
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs() + columnNames[0];
                }
            }

            // The payload carries the column names and the flag, so the action is recorded
            // together with its inputs.
            string payload = JsonSerializer.Serialize(new FileActionRequest<string, string[], bool>(UiStrings.aNj(), columnNames.ToArray(), ackScope.ForceReimport));
            RecordActivity(UiStrings.asH(), summary, sources, DocumentId, Title, payload);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and other failures both hide progress and reset the session. They
            // differ only in the status text, and a failure adds ex.Message.
            IsProgressVisible = false;
            ResetSession();
            StatusText = UiStrings.BHO();
            return false;
        }
        catch (Exception ex)
        {
            IsProgressVisible = false;
            ResetSession();
            StatusText = UiStrings.BHo() + ex.Message;
            return false;
        }
        finally
        {
            IsImportInProgress = false;
        }
    }
}
