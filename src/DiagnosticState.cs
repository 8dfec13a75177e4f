/*
 * Builds a snapshot of the viewer's state from a MainViewModel and its active document, then maps
 * the progress title onto a short category string. CaptureSnapshot reads each property in its own
 * guarded step, so one failing getter leaves only that field null. With no active document, only
 * the tab count is filled. ClassifyOperation is called only while progress is visible, and it
 * checks the lowercased title against text fragments in a fixed order.
 */
using System.Text.Json.Serialization;

namespace WelviRo
{
    /// <summary>
    /// Every field is nullable so that a value that was not read, or failed to read, stays distinct
    /// from a real zero or false.
    /// </summary>
    public sealed class DiagnosticState
    {
        [JsonPropertyName("tabs")] public int? Tabs { get; set; }
        [JsonPropertyName("active_messages")] public long? ActiveMessages { get; set; }
        [JsonPropertyName("index_building")] public bool? IndexBuilding { get; set; }
        [JsonPropertyName("index_percent")] public double? IndexPercent { get; set; }
        [JsonPropertyName("busy")] public bool? Busy { get; set; }
        [JsonPropertyName("import_in_progress")] public bool? ImportInProgress { get; set; }
        [JsonPropertyName("operation")] public string Operation { get; set; }
        [JsonPropertyName("capture_ms")] public long? CaptureMs { get; set; }

        /// <summary>
        /// Returns null for a null view model; otherwise it always returns an object, even if every
        /// field in it is null.
        /// </summary>
        internal static DiagnosticState CaptureSnapshot(MainViewModel viewModel)
        {
            if (viewModel == null) { return null; }

            DiagnosticState state = new DiagnosticState();
            try { state.Tabs = viewModel.Documents.Count; } catch { }

            DocumentViewModel document = null;
            try { document = viewModel.ActiveDocument; } catch { }
            // Without an active document there is nothing else to read, so the snapshot holds at
            // most the tab count.
            if (document == null) { return state; }

            try { state.ActiveMessages = document.TotalMessagesInDocument; } catch { }
            try { state.IndexBuilding = document.IsSearchIndexBuilding; } catch { }
            // Rounds to three decimals to keep the JSON short; for example, 42.12345 becomes
            // 42.123.
            try { state.IndexPercent = System.Math.Round(document.SearchIndexPercent, 3); } catch { }
            try { state.Busy = document.IsProgressVisible; } catch { }
            try { state.ImportInProgress = document.IsImportInProgress; } catch { }
            // Visibility is read again here rather than reused from Busy, so a failed earlier read
            // does not block this field.
            try { state.Operation = document.IsProgressVisible ? ClassifyOperation(document.ProgressTitle) : Resources2.UiStrings.aiE(); } catch { }
            return state;
        }

        // Map a free-text progress title onto a small stable enum.
        internal static string ClassifyOperation(string title)
        {
            // Blank or whitespace-only titles get their own result before any matching is done.
            if (string.IsNullOrWhiteSpace(title)) { return Resources2.UiStrings.aie(); }
            // Lowercasing with the invariant culture makes the match independent of the title's
            // case and of the UI culture.
            string key = title.ToLowerInvariant();
            // Checks run top to bottom and the first hit wins, so a title that matches several
            // groups falls into the earliest one.
            if (key.Contains(Resources2.UiStrings.aiF())) { return Resources2.UiStrings.aif(); }
            if (key.Contains(Resources2.UiStrings.aiG())) { return Resources2.UiStrings.aig(); }
            if (key.Contains(Resources2.UiStrings.aiH())) { return Resources2.UiStrings.aiH(); }
            if (key.Contains(Resources2.UiStrings.aih())) { return Resources2.UiStrings.aiI(); }
            if (key.Contains(Resources2.UiStrings.aii()) || key.Contains(Resources2.UiStrings.aiJ())) { return Resources2.UiStrings.aij(); }
            if (key.Contains(Resources2.UiStrings.aiK()) || key.Contains(Resources2.UiStrings.aFR())) { return Resources2.UiStrings.aik(); }
            if (key.Contains(Resources2.UiStrings.aiL()) || key.Contains(Resources2.UiStrings.ail()) || key.Contains(Resources2.UiStrings.aiM()) || key.Contains(Resources2.UiStrings.aim())) { return Resources2.UiStrings.aiL(); }
            if (key.Contains(Resources2.UiStrings.aiN()) || key.Contains(Resources2.UiStrings.ain()) || key.Contains(Resources2.UiStrings.aiO()) || key.Contains(Resources2.UiStrings.aio())) { return Resources2.UiStrings.aiN(); }
            if (key.Contains(Resources2.UiStrings.aiP())) { return Resources2.UiStrings.aiP(); }
            if (key.Contains(Resources2.UiStrings.aip()) || key.Contains(Resources2.UiStrings.aiQ())) { return Resources2.UiStrings.aiq(); }
            if (key.Contains(Resources2.UiStrings.aiR()) || key.Contains(Resources2.UiStrings.air())) { return Resources2.UiStrings.aiR(); }
            // Any title that matches no fragment gets this catch-all result.
            return Resources2.UiStrings.aiS();
        }
    }
}
