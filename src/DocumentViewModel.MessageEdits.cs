/*
 * Edits the selected message and keeps cached id lists in the current sort order. Each segment or
 * field edit checks the selection, builds an edited copy of the raw text with the segment or field
 * editor, and treats an empty or unchanged result as "not found". Otherwise it serializes the
 * edit's parameters with the row's control id and passes both to ReplaceSegmentField.
 * DeleteMessageAsync runs the deletion on a worker thread while indexing is paused, then clears
 * cached and selected state and reruns the search. The two id methods sort on a worker thread and
 * store the result only if the list was not replaced meanwhile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;

namespace WelviRo;
public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>Deletes the given segment of the selected message (MSH excluded).</summary>
    public async Task DeleteSegmentInSelectedMessageAsync(string code, int segmentIndex)
    {
        if (selectedRow is null) { StatusText = "Select a message to edit."; return; }
        // The edit reads the selectedRawMessage field, not the SelectedRawMessage property.
        var raw = selectedRawMessage;
        if (string.IsNullOrEmpty(raw)) { StatusText = "Nothing to edit."; return; }
        if (code.Equals("MSH", StringComparison.OrdinalIgnoreCase))
            { StatusText = "Cannot delete the MSH segment."; return; }
        // A message made of MSH and PID has two children and may lose PID, but a lone remaining
        // segment is never removed.
        if (ParsedRoot.Children.Count <= 1) { StatusText = "Cannot delete the last segment."; return; }
        var edited = Hl7SegmentEditor.DeleteSegment(raw, code, segmentIndex);
        // The comparison is ordinal, so an identical string means no segment matched that code and
        // index, and nothing is written.
        if (string.IsNullOrEmpty(edited) || string.Equals(edited, raw, StringComparison.Ordinal))
            { StatusText = $"Segment '{code}' was not found."; return; }
        // The tuple holds the operation name, code, index and control id, with an empty string
        // when the row has no control id.
        var parameters = JsonSerializer.Serialize(new FourTuple<string, string, int, string>("DeleteSegment", code,
            segmentIndex, selectedRow?.ControlId ?? ""));
        await ReplaceSegmentField(edited, $"Delete segment {code}", parameters);
    }

    /// <summary>Deletes a stored message, refreshes the listing and records the deletion.</summary>
    public async Task DeleteMessageAsync(long messageId)
    {
        // The control id is read before deletion because the rows are rebuilt by the search that
        // follows.
        var controlId = messageRows.FirstOrDefault(r => r.Id == messageId)?.ControlId;
        // This runs outside the try, so a failure here propagates to the caller instead of being
        // shown in StatusText.
        var identity = await ResolveIdentityAsync(messageId, default);
        try
        {
            await ReanalyseAsync(false);
            // Disposing the pause resumes indexing even when DeleteAsync throws.
            using (await PauseIndexingAsync())
            {
                // Any exception from the worker thread comes back through this await and reaches
                // the catch below.
                await Task.Run(() => repository.DeleteMessageAsync(messageId, CancellationToken.None));
            }
            // TryRemove does nothing when the message was never parsed.
            parsedCache.TryRemove(messageId, out _);
            ResetStructureState(false);
            // filteredMessageIds can be null, so the removal is skipped in that case.
            filteredMessageIds?.Remove(messageId);
            // The selection and parsed tree are cleared only when the deleted message was the
            // selected one.
            if (selectedRow?.Id == messageId)
            {
                selectedRow = null;
                SelectedRawMessage = "";
                ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
            }
            // The offset drops by one for each deleted message and is checked again once the new
            // search has finished.
            totalMessageCount--;
            ClearAdvancedSearch();
            await NewSearchAsync(default);
            if (totalMessageCount <= 0) ShowEmptyState = false;
            StatusText = AppendQueryContext("Message deleted.");
            IsModified = true;
            var parameters = JsonSerializer.Serialize(new MessageKey<string, string>("DeleteMessage", controlId ?? ""));
            // The activity is recorded only after every step above has succeeded, with the
            // parameters stamped with the identity resolved before deletion.
            RecordActivity("Delete", "Delete message", null, DocumentId, Title, UpdateProgress(parameters, identity));
        }
        catch (Exception ex)
        {
            StatusText = "Delete failed: " + ex.Message;
        }
    }

    /// <summary>Duplicates the given segment of the selected message (MSH excluded).</summary>
    public async Task DuplicateSegmentInSelectedMessageAsync(string code, int segmentIndex)
    {
        if (selectedRow is null) { StatusText = "Select a message to edit."; return; }
        var raw = selectedRawMessage;
        if (string.IsNullOrEmpty(raw)) { StatusText = "Nothing to edit."; return; }
        if (code.Equals("MSH", StringComparison.OrdinalIgnoreCase))
            { StatusText = "Cannot duplicate MSH here."; return; }
        var edited = Hl7SegmentEditor.DuplicateSegment(raw, code, segmentIndex);
        if (string.IsNullOrEmpty(edited) || string.Equals(edited, raw, StringComparison.Ordinal))
            { StatusText = $"Segment '{code}' was not found."; return; }
        var parameters = JsonSerializer.Serialize(new FourTuple<string, string, int, string>("DuplicateSegment", code,
            segmentIndex, selectedRow?.ControlId ?? ""));
        await ReplaceSegmentField(edited, $"Duplicate segment {code}", parameters);
    }

    /// <summary>Deletes a single field within the selected segment.</summary>
    public async Task DeleteFieldInSelectedMessageAsync(string segmentCode, int segmentIndex, int fieldIndex, int repetitionIndex)
    {
        // A null result ends the edit without changing StatusText here.
        var raw = ResolveSelectedSegment(segmentCode, fieldIndex);
        if (raw is null) return;
        // For example, PID and 5 give the label "PID-5".
        var label = $"{segmentCode}-{fieldIndex}";
        var edited = Hl7FieldEditor.DeleteField(raw, segmentCode, segmentIndex, fieldIndex, repetitionIndex);
        if (string.IsNullOrEmpty(edited) || string.Equals(edited, raw, StringComparison.Ordinal))
            { StatusText = $"Field {label} was not found."; return; }
        // The order is operation, segment code, segment index, field index, repetition index and
        // control id.
        var parameters = JsonSerializer.Serialize(new SixTuple<string, string, int, int, int, string>("EditDelete", segmentCode,
            segmentIndex, fieldIndex, repetitionIndex, selectedRow?.ControlId ?? ""));
        await ReplaceSegmentField(edited, $"Delete field {label}", parameters);
    }

    /// <summary>Duplicates a field repetition within the selected segment.</summary>
    public async Task DuplicateFieldInSelectedMessageAsync(string segmentCode, int segmentIndex, int fieldIndex, int repetitionIndex)
    {
        var raw = ResolveSelectedSegment(segmentCode, fieldIndex);
        if (raw is null) return;
        var label = $"{segmentCode}-{fieldIndex}";
        var edited = Hl7FieldEditor.DuplicateField(raw, segmentCode, segmentIndex, fieldIndex, repetitionIndex);
        if (string.IsNullOrEmpty(edited) || string.Equals(edited, raw, StringComparison.Ordinal))
            { StatusText = $"Field {label} was not found."; return; }
        var parameters = JsonSerializer.Serialize(new SixTuple<string, string, int, int, int, string>("EditDuplicate", segmentCode,
            segmentIndex, fieldIndex, repetitionIndex, selectedRow?.ControlId ?? ""));
        await ReplaceSegmentField(edited, $"Duplicate field {label}", parameters);
    }

    // Re-sorts the advanced-search match ids to the current sort order; retries when the
    // list was replaced while sorting.
    private async Task<List<long>> CollectMatchingIdsAsync(CancellationToken token)
    {
        var scope = new PrimaryRefreshScope { Owner = this, Token = token };
        // On a normal run, the first pass stores the sorted list and the second returns at the
        // check below. If the list is replaced during all three passes, advancedMatchIds is
        // returned in whatever order it holds.
        for (int pass = 0; pass < 3; pass++)
        {
            var batch = new PrimaryRefreshBatch { Host = scope, Ids5 = advancedMatchIds };
            // tertiarySort records the order of the stored list, so a list that already matches
            // messageSort is returned without sorting.
            if (batch.Ids5 == null || batch.Ids5.Count == 0 || tertiarySort == messageSort)
                return batch.Ids5;
            batch.Sort6 = messageSort;
            var sorted = await Task.Run(batch.SortIds);
            // The reference check keeps a list assigned during sorting from being overwritten by a
            // sorted copy of the old list.
            if (advancedMatchIds == batch.Ids5)
            {
                advancedMatchIds = sorted;
                tertiarySort = batch.Sort6;
            }
        }
        return advancedMatchIds;
    }

    /// <summary>Waits for the structure analysis unless the database is already initialised.</summary>
    public async Task EnsureDatabaseAsync()
    {
        // Once the database is initialised, neither the wait nor the status change happens.
        if (databaseInitialized) return;
        try
        {
            await EnsureStructureTask();
            StatusText = "Structure analysis complete.";
        }
        catch (Exception ex)
        {
            // Failures of the structure task are shown in the status and are not rethrown.
            StatusText = "Structure analysis failed: " + ex.Message;
        }
    }

    // Re-sorts the filtered message ids to the current sort order; retries when the
    // list was replaced while sorting.
    private async Task<List<long>> GetMatchingIdsAsync(CancellationToken token)
    {
        var scope = new SecondaryRefreshScope { Owner = this, Token = token };
        for (int pass = 0; pass < 3; pass++)
        {
            var batch = new SecondaryRefreshBatch { Host = scope, Ids4 = filteredMessageIds };
            // secondarySort records the order of the stored filtered list, so a list that already
            // matches messageSort is returned as is.
            if (batch.Ids4 == null || batch.Ids4.Count == 0 || secondarySort == messageSort)
                return batch.Ids4;
            batch.Sort5 = messageSort;
            var sorted = await Task.Run(batch.SortIds);
            // The result is stored only if no other code replaced filteredMessageIds during the
            // sort, for example the removal made by DeleteMessageAsync.
            if (filteredMessageIds == batch.Ids4)
            {
                filteredMessageIds = sorted;
                secondarySort = batch.Sort5;
            }
        }
        // After three passes in which the list was replaced each time, the current list is
        // returned in whatever order it holds.
        return filteredMessageIds;
    }
}
