/*
 * Reopens a document from a file path and collects the message ids a view should show.
 * ApplyFileAsync cancels any pending import, then reanalyses and reloads the data, imports, runs a
 * fresh search, updates title, description and status, and records a "Reopened File" activity.
 * JumpBackToAsync sends a recorded action key either to action replay or to list-state display.
 * CollectMatchingIds picks its id source in order: advanced search, field filter, then a plain
 * query with the selected message type and sort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo
{
public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    // =========================================================================
    // STANDALONE FILE APPLICATION
    // =========================================================================

    public async Task ApplyFileAsync(string filePath, bool isNewDocument = false)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            StatusText = "No file path specified."; return;
        }
        // Only one operation may run at a time, so a second call only sets a status message.
        if (IsBusy)
        {
            StatusText = "Another operation is already in progress."; return;
        }

        // Any earlier import is cancelled before its token source is replaced, so only the newest
        // call's token drives the work below.
        cancelPendingImport?.Cancel();
        cancelPendingImport = new CancellationTokenSource();
        var ct = cancelPendingImport.Token;
        string tempFile = null;

        try
        {
            BeginProgress(UiStrings.BIH(), true, true);

            var tempDir = Path.Combine(AppPaths.TempRoot, "DocTemp");
            Directory.CreateDirectory(tempDir);
            // The millisecond timestamp gives calls made within the same second distinct temp
            // names.
            tempFile = Path.Combine(tempDir, $"{UiStrings.BIh()}{DateTime.Now:HHmmss_fff}.temp");
            await using (var source = File.OpenRead(filePath))
            await using (var target = File.Create(tempFile))
                await source.CopyToAsync(target, ct);

            var progress = new Progress<ImportProgress>(p => ReportImportProgress(p));
            string importPath = tempFile;

            await ReanalyseAsync(false);
            await ReloadDataAsync();

            // -- Import --
            List<string> importedPaths;
            // The multi-path import runs only for a new document whose database is initialised; otherwise
            // the single-file import runs on a background thread.
            if (isNewDocument && databaseInitialized)
                importedPaths = await ImportPathsAsync(new[] { importPath }, progress, false, ct);
            else
                importedPaths = await Task.Run(() => ImportSingleFileAsync(importPath, progress, ct), ct).ConfigureAwait(true);

            ApplyMessageTypes(importedPaths);

            // The total record count is stored in totalMessageCount and is used by both the status
            // label and the activity text.
            totalMessageCount = await Task.Run(() => CountAllMatchesAsync(), ct);

            if (isNewDocument)
                ClearSearch();

            // -- Initial query --
            await NewSearchAsync();

            string countLabel;
            if (isNewDocument)
            {
                IsModified = true;
                ShowEmptyState = false;
                if (pageCount > 1)
                    await GoToLastPageAsync();

                // Auto-select the last imported message so the viewer isn't blank after reopening
                if (messageRows.Count > 0)
                    SelectedRow = messageRows[^1];

                countLabel = UiStrings.BIi() + Pluralizer.FormatWithCount(totalMessageCount, UiStrings.aEl(), null) + UiStrings.BHN();
            }
            else
            {
                countLabel = UiStrings.BIe() + Pluralizer.FormatWithCount(totalMessageCount, UiStrings.aEl(), null) + UiStrings.BIJ();
                Title = "Ready";
            }

            string stamp = $"{UiStrings.BHE()}{UiStrings.fU()}{DateTime.Now:MMM d, yyyy, h:mm tt}";
            // A new document keeps its earlier description and gains the stamp, while a plain
            // reopen replaces the description with the stamp alone.
            OriginDescription = isNewDocument ? MergeFileLines(originDescription, stamp) : stamp;
            SetProgressStatus(countLabel);

            RecordActivity("Reopened File",
                isNewDocument
                    ? UiStrings.BIl()
                    : $"{UiStrings.BIk()}{totalMessageCount:N0}{UiStrings.BIL()}{(totalMessageCount == 1 ? UiStrings.al() : UiStrings.Fk())}",
                null, DocumentId, Title, JsonSerializer.Serialize(new ActionHolder<string>(UiStrings.aNK())));
        }
        catch (OperationCanceledException)
        {
            IsProgressVisible = false;
            StatusText = "Cancelled.";
        }
        catch (Exception ex)
        {
            IsProgressVisible = false;
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // The temp file is deleted on success, cancel and error alike, and a failed delete is
            // ignored.
            if (tempFile != null)
                try { File.Delete(tempFile); } catch { }
        }
    }

    // -- Replay helper: jump back to a recorded state --
    public async Task JumpBackToAsync(string actionKey)
    {
        string kind = ReadReplayKind(actionKey);
        // Null kinds and three listed kinds return without action; aNK is also the kind that
        // ApplyFileAsync records, so its reopen entries are never replayed.
        if (kind == null || kind == UiStrings.aNj() || kind == UiStrings.aNK() || kind == UiStrings.aNM())
            return;

        if (IsReplayMarker(kind))
            await RunReplayActionAsync(actionKey);
        else
            await ShowListStateOfAsync(actionKey);
    }

    private async Task<List<long>> CollectMatchingIds(CancellationToken ct, bool ignoreCancellation = true, IProgress<int>? progress = null)
    {
        if (advancedSearchApplied && searchCriteria.Count > 0)
        {
            // Advanced matches are searched only while advancedMatchIds is null, so repeat calls
            // reuse the cached ids.
            if (advancedMatchIds == null)
            {
                var result = await SearchAdvancedAsync(searchCriteria.ToList(), advancedAndLogic, 0L, 0, progress, ct);
                advancedMatchIds = result.MatchingIds;
                tertiarySort = MessageSort.Default;
            }

            // With ignoreCancellation set, the default token is passed, so this step runs even
            // after ct is cancelled.
            await CollectMatchingIdsAsync(ignoreCancellation ? default : ct);
            // The caller gets a copy, so changing the returned list never alters the cached ids.
            return new List<long>(advancedMatchIds ?? new List<long>());
        }

        string query = GetCombinedSearchQuery();
        if (ignoreCancellation)
            await RunQueryAsync(query, default);
        else if (!string.IsNullOrWhiteSpace(query))
            await RefreshAsync(ct);

        if (HasFieldFilter)
        {
            // An empty or null filter result returns an empty list at once, without fetching ids.
            if (filteredMessageIds == null || filteredMessageIds.Count == 0)
                return new List<long>();

            await GetMatchingIdsAsync(ignoreCancellation ? default : ct);
            return new List<long>(filteredMessageIds ?? new List<long>());
        }

        if (!string.IsNullOrWhiteSpace(query))
            await RefreshAsync(ignoreCancellation ? default : ct);

        // If the selected type equals the aMV entry, the list is not filtered by message type.
        string messageType = SelectedMessageType == UiStrings.aMV() ? null : SelectedMessageType;
        var sort = messageSort;
        var listCt = ignoreCancellation ? default : ct;
        return await Task.Run(() => ListMatchingIdsAsync(query, messageType, sort, listCt), listCt);
    }
}
}
