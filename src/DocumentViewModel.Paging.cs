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

}
