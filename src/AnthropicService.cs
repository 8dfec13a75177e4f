/*
 * Sends healthcare interface specification text to an AI proxy over one shared HttpClient and
 * turns the replies into field, event type and example message objects. Extraction takes one of
 * three routes: one request per detected section with that section's event type forced into the
 * prompt, one request for text of up to MaxSingleRequestChars characters, or overlapping chunks from
 * SplitIntoChunks. Every request goes through ExtractSectionAsync and ParseExtractionResponse, and
 * the pieces are then merged, deduplicated and renumbered. Parsing tolerates code fences,
 * surrounding chatter and cut-off replies by salvaging the longest parseable JSON prefix, and
 * DescribeTruncationPoint reads a cut-off reply to say where it stopped. Separate calls enrich
 * allowed values, suggest translations, claim a dated planner run under its own 20-second limit
 * and probe reachability; the claim and the probe turn failures into user-facing messages instead
 * of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;

namespace WelviRo
{
    /// <summary>
    /// Handles communication with the WelviRo backend proxy for AI-powered spec extraction and enrichment.
    /// </summary>
    public sealed partial class AnthropicService : IDisposable
    {
        /// <summary>
        /// Address that TestAiServiceConnectivityAsync probes with a plain GET.
        /// </summary>
        private static string ProxyUrl => ProxyBase + "/ai-proxy.php";
        /// <summary>
        /// The proxy's address: the setting WELVIRO_AI_PROXY (e.g. a server on this machine), or the
        /// address the program names when it is not set.
        /// </summary>
        private static string ProxyBase => Environment.GetEnvironmentVariable("WELVIRO_AI_PROXY") is { Length: > 0 } b
            ? b.TrimEnd('/') : "https://proxy.example/api";
        /// <summary>
        /// Endpoint for ClaimPlannerRunAsync, which POSTs the plan id and the local date there with
        /// the license key in a header.
        /// </summary>
        private static string PlannerRunUrl => ProxyBase + "/planner-run.php";
        private const string Haiku = "claude-haiku-4-5-20251001";
        private const string Sonnet = "claude-sonnet-4-6";

        /// <summary>
        /// Output limit passed on every extraction and enrichment request. It is also the fallback
        /// when the short SendAiRequestAsync overload gets zero or a negative number.
        /// </summary>
        private const int ExtractionMaxTokens = 64_000;
        // Character count above which a document is split into overlapping chunks.
        private const int MaxSingleRequestChars = 150_000;
        /// <summary>
        /// Characters repeated between neighbouring chunks, so a definition cut at one chunk's end
        /// appears whole at the next chunk's start. It must stay below half of MaxSingleRequestChars, or
        /// SplitIntoChunks could fail to move forward between chunks.
        /// </summary>
        private const int ChunkOverlap = 5_000;
        private const int MaxRetries = 3;

        /// <summary>
        /// Returned when a 200 planner answer has no usable ok field, and for any unexpected
        /// exception during the claim.
        /// </summary>
        private const string UnreadableAnswerMessage = "The WelviRo server gave an answer this version cannot read. Please update WelviRo, or try again later.";

        /// <summary>
        /// Upper bound on one planner claim, well under the client's 180-second timeout. It is
        /// combined with the caller's token rather than replacing it.
        /// </summary>
        private static readonly TimeSpan PlannerRunCancelAfter = TimeSpan.FromSeconds(20);

        // Sent with every planner-run claim so the server knows which build is calling.
        private static readonly string ForensicsClientVersion =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";

        /// <summary>
        /// Used both to serialize translation comparisons and to read suggestions back, with lower
        /// snake_case property names. Null properties are left out of the outgoing JSON.
        /// </summary>
        private static readonly JsonSerializerOptions SnakeCaseJsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Segment names that ApplyFieldPath accepts as a whole first path part, without splitting
        /// letters from digits. Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> KnownSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Resources2.UiStrings.il(), Resources2.UiStrings.im(), Resources2.UiStrings.@in(), Resources2.UiStrings.ik(),
            Resources2.UiStrings.id(), Resources2.UiStrings.ig(), Resources2.UiStrings.aIu(), Resources2.UiStrings.ip(),
            Resources2.UiStrings.iq(), Resources2.UiStrings.aIV(), Resources2.UiStrings.aIv(), Resources2.UiStrings.aIW(),
            Resources2.UiStrings.aIw(), Resources2.UiStrings.aIX(), Resources2.UiStrings.aIx(), Resources2.UiStrings.aIY(),
            Resources2.UiStrings.jv(), Resources2.UiStrings.jw(), Resources2.UiStrings.jx(), Resources2.UiStrings.aIy(),
            Resources2.UiStrings.ix(), Resources2.UiStrings.aIZ(), Resources2.UiStrings.aIz(),
        };

        /// <summary>
        /// Created once per instance and reused for every call. Dispose releases it, so the
        /// instance cannot be used afterwards.
        /// </summary>
        private readonly HttpClient _http;

        private string _plannerPlanId;
        /// <summary>
        /// Plain storage for callers. ClaimPlannerRunAsync receives its plan id as a parameter and
        /// neither reads nor sets this property.
        /// </summary>
        public string PlannerPlanId { get => _plannerPlanId; set => _plannerPlanId = value; }

        // Overridable so tests can pin the date deterministically against the
        // server's per-day planner cap.
        private Func<DateTime> _localNow = () => DateTime.Now;
        /// <summary>
        /// Tests can replace this delegate. LocalDate calls it every time it is read, so a
        /// replacement takes effect on the next claim.
        /// </summary>
        internal Func<DateTime> LocalNow { get => _localNow; set => _localNow = value; }
        /// <summary>
        /// Always formatted with the invariant culture and quoted hyphens, giving a four-digit
        /// year, a two-digit month and a two-digit day whatever the user's regional settings are.
        /// </summary>
        internal string LocalDate => LocalNow().ToString("yyyy'-'MM'-'dd", System.Globalization.CultureInfo.InvariantCulture);

        public AnthropicService()
        {
            // The 180-second limit applies to every request on this client, including long
            // extraction calls. The planner claim is cut off sooner by its own linked token.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(180) };
        }

        // Test-injection seam.
        internal AnthropicService(HttpMessageHandler handler)
        {
            // Same limit as the public constructor, so tests see the same timeout behaviour.
            // Disposing this client also disposes the supplied handler, because HttpClient owns a
            // handler passed this way.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(180) };
        }

        /// <summary>
        /// Asks the server to record one planner run for planId on the local date and maps the
        /// reply to an outcome. An ok value of true gives Proceed, or AlreadyCalled when called is
        /// also true. An ok value of false gives Refused with the server's error text. HTTP errors,
        /// timeouts, network failures and unreadable bodies all give Failed with a sentence for the
        /// user. Only cancellation through ct escapes as an exception.
        /// </summary>
        public async Task<PlannerRunClaim> ClaimPlannerRunAsync(string licenseKey, string planId, CancellationToken ct = default)
        {
            // The linked source lets the 20-second cutoff cancel the request without touching ct.
            // The catch clauses below rely on this to tell a timeout apart from a caller
            // cancellation.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(PlannerRunCancelAfter);
            try
            {
                // Serialized as a flat string map: the plan id goes under the key from
                // UiStrings.gY and LocalDate goes under client_date.
                string bodyJson = JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    [Resources2.UiStrings.gY()] = planId,
                    ["client_date"] = LocalDate,
                });
                using var request = new HttpRequestMessage(HttpMethod.Post, PlannerRunUrl);
                // The license key travels in the X-Proxy-Token header, not in the body.
                request.Headers.Add("X-Proxy-Token", licenseKey);
                // Carries the three-part assembly version, or "0" when the assembly has none.
                request.Headers.Add("X-WelviRo-Version", ForensicsClientVersion);
                request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                using var response = await _http.SendAsync(request, linked.Token);
                // The body is read before the status check because both the error path and the
                // success path need it.
                string responseJson = await response.Content.ReadAsStringAsync(linked.Token);
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Warn(Resources2.UiStrings.BdP() + (int)response.StatusCode + Resources2.UiStrings.ay());
                    // ProxyErrorToMessage turns the error body into the text shown to the user, so
                    // a refusal sent with an error status still reaches them. No plan id is kept
                    // on this path.
                    return new PlannerRunClaim(PlannerRunOutcome.Failed, null, ProxyErrorToMessage(responseJson, response.StatusCode));
                }
                using var document = JsonDocument.Parse(responseJson);
                var root = document.RootElement;
                // The server's plan id is taken only when it is a JSON string. It is carried in
                // the claim for the Proceed, AlreadyCalled and Refused outcomes.
                string planIdFromServer = root.TryGetProperty(Resources2.UiStrings.Bdp(), out var planIdElement) && planIdElement.ValueKind == JsonValueKind.String
                    ? planIdElement.GetString() : null;
                // Only ok=true proceeds; ok=false carries the refusal; any other shape is logged.
                var okKind = root.TryGetProperty("ok", out var okElement) ? okElement.ValueKind : JsonValueKind.Undefined;
                if (okKind == JsonValueKind.True)
                {
                    // called counts only as a JSON true. A missing, false or non-boolean value
                    // means a fresh run, so the outcome is Proceed.
                    bool called = root.TryGetProperty("called", out var calledElement) && calledElement.ValueKind == JsonValueKind.True;
                    return new PlannerRunClaim(called ? PlannerRunOutcome.AlreadyCalled : PlannerRunOutcome.Proceed, planIdFromServer, null);
                }
                if (okKind == JsonValueKind.False)
                {
                    // A refusal without a string error leaves the reason null.
                    string reason = root.TryGetProperty("error", out var reasonElement) && reasonElement.ValueKind == JsonValueKind.String
                        ? reasonElement.GetString() : null;
                    return new PlannerRunClaim(PlannerRunOutcome.Refused, planIdFromServer, reason);
                }
                AppLogger.Warn("POST /api/planner-run.php 200 without a recognizable ok field");
                return new PlannerRunClaim(PlannerRunOutcome.Failed, null, UnreadableAnswerMessage);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException)
            {
                // Reached only when ct was not cancelled, so the cancellation came from the
                // 20-second limit or the client timeout. It becomes a Failed claim instead of an
                // exception.
                AppLogger.Warn($"POST /api/planner-run.php cancelled after {PlannerRunCancelAfter.TotalSeconds:0}s");
                return new PlannerRunClaim(PlannerRunOutcome.Failed, null, "The request to the proxy timed out. Please try again.");
            }
            catch (HttpRequestException ex)
            {
                // Connection failures such as name resolution or refused connections end here and
                // are reported as a connectivity problem.
                AppLogger.Warn(Resources2.UiStrings.BdT() + AppLogger.Describe(ex) + Resources2.UiStrings.aFq());
                return new PlannerRunClaim(PlannerRunOutcome.Failed, null, "Could not reach the proxy server. Check your internet connection and try again.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn(Resources2.UiStrings.BdU() + AppLogger.Describe(ex) + Resources2.UiStrings.aFq());
                // A 200 body that JsonDocument.Parse rejects lands here, as does any other
                // unexpected error, and both get the unreadable-answer message.
                return new PlannerRunClaim(PlannerRunOutcome.Failed, null, UnreadableAnswerMessage);
            }
        }

        public void Dispose()
        {
            // This also disposes a handler passed to the test constructor. Any call made after
            // this will fail.
            _http.Dispose();
        }

        // Cheap reachability probe for the activation flow: "can the program
        // reach the AI service right now?"
        public async Task<(bool Reachable, string FailureReason)> TestAiServiceConnectivityAsync(CancellationToken ct = default(CancellationToken))
        {
            // The probe sends a bodiless GET and only cares whether the service answers. Any
            // status below 500 other than 410 counts as reachable.
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, ProxyUrl);
                // ResponseHeadersRead completes as soon as the headers arrive, so the body is
                // never downloaded.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                int status = (int)response.StatusCode;
                // 410 is read as the server no longer accepting this client version.
                if (status == 410)
                {
                    return (false, "This version of WelviRo is too old to contact the AI service. Please update to the latest version.");
                }
                if (status >= 500)
                {
                    return (false, "The AI service is temporarily unreachable.");
                }
                // Client-error statuses such as 401 or 404 still count as reachable here.
                return (true, null);
            }
            catch (HttpRequestException ex)
            {
                return (false, Resources2.UiStrings.BEK() + ex.Message);
            }
            catch (TaskCanceledException)
            {
                // Covers both the 180-second client timeout and cancellation through ct. Both are
                // reported as a timeout instead of being thrown.
                return (false, "Connection timed out.");
            }
            catch (Exception ex)
            {
                return (false, Resources2.UiStrings.BEL() + ex.Message);
            }
        }

        /// <summary>Extracts field specifications and enum values for the given document text.</summary>
        public async Task<SpecExtractionResult> ExtractSpecFieldsAsync(string documentText, string licenseKey, IProgress<SpecExtractionProgress> progress = null, CancellationToken ct = default)
        {
            // Blank input returns an empty result with a null RawResponse, without sending any
            // request.
            if (string.IsNullOrWhiteSpace(documentText))
                return new SpecExtractionResult(new List<SpecField>(), new List<SpecExampleMessage>(), new List<PlanEventType>(), null);

            progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEB(), 0.05, null));
            // When SpecSectionDetector finds more than one section, each is extracted on its own
            // with its event type forced into the prompt, whatever the total length is.
            var sections = SpecSectionDetector.Detect(documentText);
            if (sections.Count > 1)
            {
                progress?.Report(new SpecExtractionProgress(
                    $"{Resources2.UiStrings.BEb()}{sections.Count}{Resources2.UiStrings.FK()}{(sections.Count == 1 ? Resources2.UiStrings.BEc() : Resources2.UiStrings.BEC())}{Resources2.UiStrings.BED()}",
                    0.1, null));
                var sectionFields = new List<SpecField>();
                var sectionExamples = new List<SpecExampleMessage>();
                var sectionEvents = new List<PlanEventType>();
                string sectionRaw = null;
                for (int i = 0; i < sections.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var section = sections[i];
                    // Progress runs from 0.1 to just under 0.9 across the sections. With four
                    // sections the fractions are 0.1, 0.3, 0.5 and 0.7, and the final report jumps
                    // to 1.0.
                    double fraction = 0.1 + 0.8 * i / sections.Count;
                    string label = section.EventType == null
                        ? $"{Resources2.UiStrings.BEd()}{i + 1}{Resources2.UiStrings.FO()}{sections.Count}{Resources2.UiStrings.aVc()}"
                        : $"{Resources2.UiStrings.BEE()}{section.EventType}{Resources2.UiStrings.BEe()}{i + 1}{Resources2.UiStrings.FO()}{sections.Count}{Resources2.UiStrings.aVc()}";
                    progress?.Report(new SpecExtractionProgress(label, fraction, Pluralizer.FormatWithCount(section.Text.Length, Resources2.UiStrings.aIg(), null)));
                    // Sections are sent one after another, never in parallel. Each call passes its
                    // own position and the total so the prompt can name where the section sits.
                    var sectionResult = await ExtractSectionAsync(section.Text, licenseKey, ct, i + 1, sections.Count, progress, null, section.EventType);
                    sectionFields.AddRange(sectionResult.Fields);
                    sectionExamples.AddRange(sectionResult.ExampleMessages);
                    sectionEvents.AddRange(sectionResult.DiscoveredEventTypes);
                    // Only the last section's raw reply survives in the merged result.
                    sectionRaw = sectionResult.RawResponse;
                }
                // DeduplicateResult merges fields repeated across sections, fills component values
                // from their parent fields and renumbers SortOrder.
                var merged = DeduplicateResult(new SpecExtractionResult(sectionFields, sectionExamples, sectionEvents, sectionRaw));
                progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEF(), 1.0,
                    $"{merged.Fields.Count}{Resources2.UiStrings.FK()}{(merged.Fields.Count == 1 ? Resources2.UiStrings.aFR() : Resources2.UiStrings.ahz())}{Resources2.UiStrings.BEf()}{merged.DiscoveredEventTypes.Count}{Resources2.UiStrings.FK()}{(merged.DiscoveredEventTypes.Count == 1 ? Resources2.UiStrings.BEg() : Resources2.UiStrings.BEG())}"));
                return merged;
            }

            if (documentText.Length <= MaxSingleRequestChars)
            {
                progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEH(), 0.1, null));
                // A single request still goes through DeduplicateResult, because one reply can
                // list the same position twice.
                var single = DeduplicateResult(await ExtractSectionAsync(documentText, licenseKey, ct, 1, 1, progress, null, null));
                progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEF(), 1.0, null));
                return single;
            }

            // Longer text without detected sections is split into overlapping chunks;
            // SplitIntoChunks shows the sizes with worked numbers.
            var chunks = SplitIntoChunks(documentText, MaxSingleRequestChars, ChunkOverlap);
            var chunkFields = new List<SpecField>();
            var chunkExamples = new List<SpecExampleMessage>();
            var chunkEvents = new List<PlanEventType>();
            string lastRaw = null;
            for (int i = 0; i < chunks.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Same progress spread as the section loop: 0.1 plus 0.8 times the share of chunks
                // already done.
                double fraction = 0.1 + 0.8 * i / chunks.Count;
                progress?.Report(new SpecExtractionProgress(
                    $"{Resources2.UiStrings.BEh()}{i + 1}{Resources2.UiStrings.FO()}{chunks.Count}{Resources2.UiStrings.Wq()}",
                    fraction,
                    Resources2.UiStrings.BEI() + chunks[i].Length.ToString(Resources2.UiStrings.Fj())));
                // Chunks get no forced event type, only their position, so each reply is read on
                // its own terms.
                var chunkResult = await ExtractSectionAsync(chunks[i], licenseKey, ct, i + 1, chunks.Count, progress, null, null);
                chunkFields.AddRange(chunkResult.Fields);
                chunkExamples.AddRange(chunkResult.ExampleMessages);
                chunkEvents.AddRange(chunkResult.DiscoveredEventTypes);
                lastRaw = chunkResult.RawResponse;
            }

            // The first occurrence of each segment, field, component and subcomponent position
            // wins. A field repeated in the overlap therefore keeps the earlier chunk's version.
            var fields = chunkFields
                .GroupBy(f => (f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex))
                .Select(g => g.First())
                .ToList();
            // This merge does not call DeduplicateResult, so component rows here do not inherit
            // values from their parent. Parent rows are only dropped.
            var componentParents = fields.Where(f => f.ComponentIndex > 0).Select(f => (f.Segment, f.FieldIndex)).ToHashSet();
            // Keeps component rows, segment rows (FieldIndex 0) and fields that have no
            // components. For example, PID.5 is dropped when PID.5.1 or PID.5.2 exists.
            fields = fields.Where(f => f.ComponentIndex > 0 || f.FieldIndex == 0 || !componentParents.Contains((f.Segment, f.FieldIndex))).ToList();
            // Each chunk numbered its fields from zero, so SortOrder is rewritten to follow the
            // merged order.
            for (int i = 0; i < fields.Count; i++) fields[i].SortOrder = i;
            // Event types are matched case-insensitively and the earliest chunk's entry wins.
            // Example messages are kept as returned, duplicates included.
            var events = chunkEvents.GroupBy(e => e.EventType, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEF(), 1.0,
                Pluralizer.FormatWithCount(fields.Count, Resources2.UiStrings.aFR(), null) + Resources2.UiStrings.aK()
                + Pluralizer.FormatWithCount(events.Count, Resources2.UiStrings.BEg(), null) + Resources2.UiStrings.BEi()));
            // Unlike the other two routes, this result does not pass through DeduplicateResult.
            return new SpecExtractionResult(fields, chunkExamples, events, lastRaw);
        }

        /// <summary>
        /// Builds one prompt from fixed text pieces around sectionText, sends it and parses the
        /// reply. A chunk position clause is added only when totalChunks exceeds 1, and an event
        /// type clause only when forceEventType is not empty. overrideModel replaces the default
        /// model from UiStrings.BDY.
        /// </summary>
        private async Task<SpecExtractionResult> ExtractSectionAsync(string sectionText, string licenseKey, CancellationToken ct, int chunkIndex = 1, int totalChunks = 1, IProgress<SpecExtractionProgress> progress = null, string overrideModel = null, string forceEventType = null)
        {
            string eventTypeInstruction = string.IsNullOrEmpty(forceEventType)
                ? string.Empty
                : Resources2.UiStrings.BdX() + forceEventType + Resources2.UiStrings.Bdx() + forceEventType + Resources2.UiStrings.BdY();
            string chunkInstruction = totalChunks <= 1
                ? string.Empty
                : Resources2.UiStrings.Bdy() + chunkIndex + Resources2.UiStrings.FO() + totalChunks + Resources2.UiStrings.BdZ();
            string prompt = Resources2.UiStrings.Bdz() + chunkInstruction + eventTypeInstruction
                + Resources2.UiStrings.BEA() + sectionText + Resources2.UiStrings.BdW();
            // Exceptions from the request are not caught here; they reach the extraction caller.
            string response = await SendAiRequestAsync(Resources2.UiStrings.BEa(), prompt, licenseKey, ct, ExtractionMaxTokens, progress, overrideModel ?? Resources2.UiStrings.BDY());
            return ParseExtractionResponse(response);
        }

        /// <summary>
        /// Asks the model for allowed values, a value table and notes for the listed fields of one
        /// event type, with the section text as context. When there are no fields or no text, it
        /// returns an empty list without sending a request.
        /// </summary>
        public async Task<List<EnrichedField>> EnrichFieldsAsync(string sectionText, string eventType, List<SpecField> fieldsToEnrich, string licenseKey, CancellationToken ct = default, IProgress<SpecExtractionProgress> progress = null)
        {
            if (fieldsToEnrich.Count == 0 || string.IsNullOrWhiteSpace(sectionText))
                return new List<EnrichedField>();

            // Each field contributes its path and name joined by fixed text. TrimEnd strips
            // trailing whitespace from each entry before the entries are joined with UiStrings.ae.
            string fieldList = string.Join(Resources2.UiStrings.ae(),
                fieldsToEnrich.Select(f => (Resources2.UiStrings.fJ() + f.FieldPath + Resources2.UiStrings.aqH() + f.FieldName).TrimEnd()));
            string prompt = Resources2.UiStrings.Bdu() + eventType + Resources2.UiStrings.BdV() + fieldList
                + Resources2.UiStrings.Bdv() + sectionText + Resources2.UiStrings.BdW();
            string response = await SendAiRequestAsync(Resources2.UiStrings.Bdw(), prompt, licenseKey, ct, ExtractionMaxTokens, progress, Resources2.UiStrings.BDY());
            return ParseEnrichedFields(response);
        }

        /// <summary>
        /// Accepts either a bare JSON array or an object whose UiStrings.ahz property holds the
        /// array. Any other shape, or text that is not valid JSON, yields an empty list.
        /// </summary>
        private static List<EnrichedField> ParseEnrichedFields(string text)
        {
            var result = new List<EnrichedField>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            try
            {
                string json = text.Trim();
                // A reply wrapped in a Markdown code fence is unwrapped before parsing.
                if (json.StartsWith("```"))
                    json = StripCodeFence(json);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A default JsonElement has ValueKind Undefined, so a missing property falls into
                // the empty return just below.
                JsonElement items = root.ValueKind == JsonValueKind.Array
                    ? root
                    : (root.TryGetProperty(Resources2.UiStrings.ahz(), out var fieldsElement) ? fieldsElement : default);
                if (items.ValueKind != JsonValueKind.Array) return result;
                foreach (var item in items.EnumerateArray())
                {
                    if (!item.TryGetProperty(Resources2.UiStrings.HB(), out var pathElement)) continue;
                    string fieldPath = pathElement.GetString();
                    // Entries without a usable path are skipped, because the path is what links a
                    // suggestion back to its field.
                    if (string.IsNullOrWhiteSpace(fieldPath)) continue;
                    // values stays null when the entry has no array, so a missing list and an
                    // empty one stay distinguishable.
                    List<string> values = null;
                    if (item.TryGetProperty(Resources2.UiStrings.aIA(), out var valuesElement) && valuesElement.ValueKind == JsonValueKind.Array)
                    {
                        values = new List<string>();
                        foreach (var value in valuesElement.EnumerateArray())
                        {
                            // Non-string entries such as numbers are dropped rather than
                            // converted.
                            if (value.ValueKind == JsonValueKind.String) values.Add(value.GetString());
                        }
                    }
                    string valueTable = item.TryGetProperty(Resources2.UiStrings.HE(), out var tableElement) && tableElement.ValueKind == JsonValueKind.String
                        ? tableElement.GetString() : null;
                    string notes = item.TryGetProperty(Resources2.UiStrings.He(), out var notesElement) && notesElement.ValueKind == JsonValueKind.String
                        ? notesElement.GetString() : null;
                    result.Add(new EnrichedField(fieldPath, values, valueTable, notes));
                }
            }
            catch (JsonException) { }
            return result;
        }

        /// <summary>
        /// Drops the first and last lines, so a fenced reply of "```json", "[...]", "```" becomes
        /// "[...]". Text with fewer than two lines comes back unchanged. The remaining lines are
        /// rejoined with UiStrings.ae, and leftover backticks at the end are trimmed.
        /// </summary>
        private static string StripCodeFence(string text)
        {
            string[] lines = text.Split('\n');
            if (lines.Length < 2) return text;
            return string.Join(Resources2.UiStrings.ae(), lines.Skip(1).Take(lines.Length - 2)).TrimEnd('`').Trim();
        }

        public Task<SpecExtractionResult> ExtractSpecFieldsAdvancedAsync(string documentText, string licenseKey, IProgress<SpecExtractionProgress> progress = null, CancellationToken ct = default)
        {
            // Uses the model from UiStrings.aIa and skips section detection.
            return ExtractSpecFieldsWithModelAsync(documentText, licenseKey, Resources2.UiStrings.aIa(), progress, ct);
        }

        /// <summary>
        /// Follows the single-request and chunked routes of ExtractSpecFieldsAsync, but with the
        /// given model and without section detection. Its chunk merge keeps parent field rows next
        /// to their component rows. It also sends no final progress report on the chunked route.
        /// </summary>
        private async Task<SpecExtractionResult> ExtractSpecFieldsWithModelAsync(string documentText, string licenseKey, string model, IProgress<SpecExtractionProgress> progress, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(documentText))
                return new SpecExtractionResult(new List<SpecField>(), new List<SpecExampleMessage>(), new List<PlanEventType>(), null);

            progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEB(), 0.05, null));
            if (documentText.Length <= MaxSingleRequestChars)
            {
                progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEH(), 0.1, null));
                // Short text goes through DeduplicateResult, just as on the default route.
                var single = DeduplicateResult(await ExtractSectionAsync(documentText, licenseKey, ct, 1, 1, progress, model, null));
                progress?.Report(new SpecExtractionProgress(Resources2.UiStrings.BEF(), 1.0, null));
                return single;
            }

            var chunks = SplitIntoChunks(documentText, MaxSingleRequestChars, ChunkOverlap);
            var chunkFields = new List<SpecField>();
            var chunkExamples = new List<SpecExampleMessage>();
            var chunkEvents = new List<PlanEventType>();
            string lastRaw = null;
            for (int i = 0; i < chunks.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                double fraction = 0.1 + 0.8 * i / chunks.Count;
                progress?.Report(new SpecExtractionProgress(
                    $"{Resources2.UiStrings.BEh()}{i + 1}{Resources2.UiStrings.FO()}{chunks.Count}{Resources2.UiStrings.Wq()}", fraction, null));
                var chunkResult = await ExtractSectionAsync(chunks[i], licenseKey, ct, i + 1, chunks.Count, progress, model, null);
                chunkFields.AddRange(chunkResult.Fields);
                chunkExamples.AddRange(chunkResult.ExampleMessages);
                chunkEvents.AddRange(chunkResult.DiscoveredEventTypes);
                lastRaw = chunkResult.RawResponse;
            }

            // The first occurrence of each position wins, and no parent rows are removed.
            var fields = chunkFields
                .GroupBy(f => (f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex))
                .Select(g => g.First())
                .ToList();
            for (int i = 0; i < fields.Count; i++) fields[i].SortOrder = i;
            // Event types are deduplicated case-insensitively; the earliest chunk's entry wins.
            var events = chunkEvents.GroupBy(e => e.EventType, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            return new SpecExtractionResult(fields, chunkExamples, events, lastRaw);
        }

        /// <summary>
        /// Sends the comparisons as snake_case JSON appended to a fixed instruction and expects a
        /// JSON array of suggestions in return. An empty input list returns at once, without
        /// sending a request.
        /// </summary>
        public async Task<List<TranslationSuggestion>> AnalyzeTranslationsAsync(List<FieldValueComparison> comparisons, string licenseKey, CancellationToken ct = default)
        {
            if (comparisons.Count == 0)
                return new List<TranslationSuggestion>();

            string comparisonsJson = JsonSerializer.Serialize(comparisons, SnakeCaseJsonOptions);
            string prompt = Resources2.UiStrings.BDX() + comparisonsJson;
            // A maxTokens of 0 makes the short overload substitute ExtractionMaxTokens.
            string response = await SendAiRequestAsync(Resources2.UiStrings.BDx(), prompt, licenseKey, ct, 0, Resources2.UiStrings.aIa());
            try
            {
                // Any failure to read the reply, such as a code-fenced or non-array answer, yields
                // an empty list instead of an error. A JSON null reply also becomes an empty list.
                return JsonSerializer.Deserialize<List<TranslationSuggestion>>(response, SnakeCaseJsonOptions) ?? new List<TranslationSuggestion>();
            }
            catch
            {
                return new List<TranslationSuggestion>();
            }
        }

        /// <summary>
        /// Passes a null progress, and replaces a maxTokens of zero or less with
        /// ExtractionMaxTokens.
        /// </summary>
        private Task<string> SendAiRequestAsync(string instructions, string userContent, string licenseKey, CancellationToken ct, int maxTokens = 0, string model = null)
        {
            return SendAiRequestAsync(instructions, userContent, licenseKey, ct, maxTokens > 0 ? maxTokens : ExtractionMaxTokens, null, model);
        }

        /// <summary>
        /// Returns true only for an exact, case-sensitive match with one of five error type strings
        /// from UiStrings.
        /// </summary>
        private static bool IsRetryableErrorType(string error)
        {
            if (error == Resources2.UiStrings.aIB() || error == Resources2.UiStrings.aIb() || error == Resources2.UiStrings.aIC() || error == Resources2.UiStrings.aIc() || error == Resources2.UiStrings.aID())
            { return true; }
            return false;
        }

        // Turns the proxy's raw error body into the sentence the user sees.
        private static string ProxyErrorToMessage(string json, HttpStatusCode status)
        {
            // Two body shapes are understood: error as a string, and error as an object with a
            // message property.
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    using var document = JsonDocument.Parse(json);
                    var root = document.RootElement;
                    if (root.TryGetProperty("error", out var errorElement))
                    {
                        if (errorElement.ValueKind == JsonValueKind.String)
                        {
                            return errorElement.GetString() ?? Resources2.UiStrings.aId() + (int)status + Resources2.UiStrings.ay();
                        }
                        if (errorElement.ValueKind == JsonValueKind.Object && errorElement.TryGetProperty("message", out var messageElement))
                        {
                            // A message that is JSON null falls back to the status text.
                            return messageElement.GetString() ?? Resources2.UiStrings.aId() + (int)status + Resources2.UiStrings.ay();
                        }
                    }
                }
                catch (JsonException) { }
            }
            // Anything else, such as an HTML error page, becomes the status code plus at most the
            // first 300 characters of the body. A 1,200-character page is cut to its first 300.
            string excerpt = json.Length > 300 ? json.Substring(0, 300) : json;
            return Resources2.UiStrings.aId() + (int)status + Resources2.UiStrings.ac() + excerpt;
        }

        // Describes where a cut-off response stopped, using the last values the
        // model managed to write.
        private static string DescribeTruncationPoint(string raw)
        {
            // Each anchor is the last occurrence of its property, so the comparisons below ask
            // which property the model wrote most recently.
            string trimmed = raw.TrimEnd();
            var segmentAnchor = FindLastStringValue(trimmed, Resources2.UiStrings.gZ());
            var nameAnchor = FindLastStringValue(trimmed, Resources2.UiStrings.Hb());
            // A field name is looked up under a second key when the first is missing.
            var fieldNameAnchor = nameAnchor.HasValue ? nameAnchor : FindLastStringValue(trimmed, Resources2.UiStrings.aBd());
            var eventTypeAnchor = FindLastStringValue(trimmed, Resources2.UiStrings.aIE());
            var fieldAnchor = FindLastStringValue(trimmed, Resources2.UiStrings.aFR());

            // An event type written after the last segment means the cut came in the event list.
            if (eventTypeAnchor.HasValue && (!segmentAnchor.HasValue || eventTypeAnchor.Value.Item1 > segmentAnchor.Value.Item1))
            {
                return Resources2.UiStrings.aIe() + eventTypeAnchor.Value.Item2;
            }
            // A segment written after the last field name means the cut came inside that segment's
            // entry. A readable name is appended when Hl7FieldNames returns one that differs from
            // the code.
            if (segmentAnchor.HasValue && (!fieldNameAnchor.HasValue || segmentAnchor.Value.Item1 > fieldNameAnchor.Value.Item1))
            {
                string segmentName = Hl7FieldNames.GetSegmentName(segmentAnchor.Value.Item2);
                if (!string.IsNullOrEmpty(segmentName) && segmentName != segmentAnchor.Value.Item2)
                {
                    return Resources2.UiStrings.aIF() + segmentAnchor.Value.Item2 + Resources2.UiStrings.aJ() + segmentName + Resources2.UiStrings.ai();
                }
                return Resources2.UiStrings.aIF() + segmentAnchor.Value.Item2;
            }
            // A field path written after the last field name reports only the segment part before
            // the first dot, so PID.3.1 gives PID.
            if (fieldAnchor.HasValue && (!fieldNameAnchor.HasValue || fieldAnchor.Value.Item1 > fieldNameAnchor.Value.Item1))
            {
                string rawField = fieldAnchor.Value.Item2;
                string segmentPart = rawField.Contains('.') ? rawField.Split('.')[0] : rawField;
                string segmentName = Hl7FieldNames.GetSegmentName(segmentPart);
                if (!string.IsNullOrEmpty(segmentName) && segmentName != segmentPart)
                {
                    return Resources2.UiStrings.aIf() + segmentPart + Resources2.UiStrings.aJ() + segmentName + Resources2.UiStrings.ai();
                }
                return Resources2.UiStrings.aIf() + segmentPart;
            }
            // Fallback for a segment that was found but not after the last name.
            if (segmentAnchor.HasValue)
            {
                string segmentName = Hl7FieldNames.GetSegmentName(segmentAnchor.Value.Item2);
                if (!string.IsNullOrEmpty(segmentName) && segmentName != segmentAnchor.Value.Item2)
                {
                    return Resources2.UiStrings.aIf() + segmentAnchor.Value.Item2 + Resources2.UiStrings.aJ() + segmentName + Resources2.UiStrings.ai();
                }
                return Resources2.UiStrings.aIf() + segmentAnchor.Value.Item2;
            }
            // With no usable anchor, reports only the length of the reply.
            return Resources2.UiStrings.aIG() + Pluralizer.FormatWithCount(trimmed.Length, Resources2.UiStrings.aIg(), null) + Resources2.UiStrings.aIH();
        }

        // Locates the last occurrence of a quoted property name and returns its
        // position together with the string value that follows it.
        private static (int Position, string Value)? FindLastStringValue(string json, string propertyName)
        {
            // The search ignores case. From the anchor it moves to the first colon, then takes the
            // text between the next two double quotes.
            string anchor = Resources2.UiStrings.Fl() + propertyName + Resources2.UiStrings.Fl();
            int anchorStart = json.LastIndexOf(anchor, StringComparison.OrdinalIgnoreCase);
            // Returns null when the property never appears.
            if (anchorStart < 0) return null;
            int colonIndex = json.IndexOf(':', anchorStart + anchor.Length);
            if (colonIndex < 0) return null;
            int valueQuoteStart = json.IndexOf('"', colonIndex + 1);
            if (valueQuoteStart < 0) return null;
            int valueQuoteEnd = json.IndexOf('"', valueQuoteStart + 1);
            // If the last occurrence is cut off before its closing quote, the result is null, even
            // when earlier occurrences are complete.
            if (valueQuoteEnd < 0) return null;
            return (anchorStart, json.Substring(valueQuoteStart + 1, valueQuoteEnd - valueQuoteStart - 1));
        }

        /// <summary>
        /// Returns the longest prefix of the reply that parses as JSON once its open brackets are
        /// closed, or null when there is none.
        /// </summary>
        private static string ExtractJsonObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            // A code fence loses its opening line and its closing backticks first.
            if (text.StartsWith("```"))
            {
                int firstNewline = text.IndexOf('\n');
                if (firstNewline >= 0) text = text.Substring(firstNewline + 1);
                if (text.EndsWith("```")) text = text.Substring(0, text.Length - 3);
                text = text.Trim();
            }
            int jsonStart = text.IndexOf('{');
            if (jsonStart > 0) text = text.Substring(jsonStart);
            // Walks backwards over every closing brace or bracket, closes the prefix ending there
            // and keeps the first candidate that parses. For {"f":[{"a":1},{"b": the cut at the
            // last } gives {"f":[{"a":1}, which is closed to {"f":[{"a":1}]}. Each attempt parses
            // the whole prefix, so a long reply with no valid prefix costs one parse per closer.
            for (int idx = text.Length - 1; idx >= 0; idx--)
            {
                char c = text[idx];
                if (c != '}' && c != ']') continue;
                string candidate = CloseOpenBrackets(text.Substring(0, idx + 1));
                try
                {
                    using var _ = JsonDocument.Parse(candidate);
                    return candidate;
                }
                catch { }
            }
            // null when no prefix can be completed into valid JSON.
            return null;
        }

        /// <summary>
        /// Pushes the matching closer for each { or [ outside strings, pops one for each closer it
        /// meets, and appends whatever is left, innermost first. Escaped quotes inside strings do
        /// not toggle the string state. {"a":[1,{"b":2} ends with ] and } on the stack and becomes
        /// {"a":[1,{"b":2}]}. A closer with nothing open is ignored, and an unfinished string stays
        /// open, so the parse fails and the caller tries an earlier cut.
        /// </summary>
        private static string CloseOpenBrackets(string json)
        {
            var stack = new Stack<char>();
            bool inString = false;
            bool escaped = false;
            foreach (char ch in json)
            {
                if (escaped) { escaped = false; continue; }
                if (ch == '\\' && inString) { escaped = true; continue; }
                if (ch == '"') { inString = !inString; continue; }
                if (inString) continue;
                if (ch == '{') stack.Push('}');
                else if (ch == '[') stack.Push(']');
                else if (ch == '}' || ch == ']') { if (stack.Count > 0) stack.Pop(); }
            }
            var sb = new StringBuilder(json);
            while (stack.Count > 0) sb.Append(stack.Pop());
            return sb.ToString();
        }

        // Reads the extraction JSON into objects, tolerating unexpected shapes
        // by skipping malformed entries rather than failing the whole import.
        /// <summary>Parses the raw AI JSON response into spec fields, event types and example messages.</summary>
        private static SpecExtractionResult ParseExtractionResponse(string text)
        {
            var fields = new List<SpecField>();
            var examples = new List<SpecExampleMessage>();
            var events = new List<PlanEventType>();

            try
            {
                text = text.Trim();
                // A fenced reply loses its first line and a trailing fence before parsing.
                if (text.StartsWith("```"))
                {
                    int firstNewline = text.IndexOf('\n');
                    if (firstNewline >= 0) text = text.Substring(firstNewline + 1);
                    if (text.EndsWith("```"))
                        text = text.Substring(0, text.Length - 3);
                    text = text.Trim();
                }
                // A parse failure here jumps to the recovery below, using the fence-stripped text.
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;

                // Event types
                if (root.TryGetProperty(Resources2.UiStrings.aIh(), out var etsJson) && etsJson.ValueKind == JsonValueKind.Array)
                {
                    // Only kept event types take a number, so the order has no gaps.
                    int order = 0;
                    foreach (var et in etsJson.EnumerateArray())
                    {
                        try
                        {
                            string eventType = et.TryGetProperty(Resources2.UiStrings.aIE(), out var eventTypeValue) ? eventTypeValue.GetString() : null;
                            if (string.IsNullOrWhiteSpace(eventType)) continue;
                            // The message class is the part before the first ^, so ADT^A01 becomes
                            // ADT. Trigger codes come from their own array and are upper-cased.
                            string messageClass = eventType.Contains('^') ? eventType.Split('^')[0] : eventType;
                            var triggers = new List<string>();
                            if (et.TryGetProperty(Resources2.UiStrings.aII(), out var trigs) && trigs.ValueKind == JsonValueKind.Array)
                                foreach (var trigger in trigs.EnumerateArray())
                                { string value = trigger.GetString(); if (!string.IsNullOrWhiteSpace(value)) triggers.Add(value.ToUpperInvariant()); }
                            events.Add(new PlanEventType
                            {
                                EventType = messageClass.ToUpperInvariant(),
                                DisplayName = et.TryGetProperty(Resources2.UiStrings.aIi(), out var display) ? display.GetString() : null,
                                TriggerEvents = triggers,
                                IsSelected = false,
                                SortOrder = order++,
                            });
                        }
                        catch { }
                    }
                }

                // Fields
                if (root.TryGetProperty(Resources2.UiStrings.ahz(), out var fieldsJson) && fieldsJson.ValueKind == JsonValueKind.Array)
                {
                    // sort advances for every entry, including those dropped later for lacking a
                    // segment. SortOrder can therefore have gaps until a merge or
                    // DeduplicateResult renumbers the fields.
                    int sort = 0;
                    foreach (var f in fieldsJson.EnumerateArray())
                    {
                        try
                        {
                            var spec = new SpecField { SortOrder = sort++ };

                            // The path string is read first so that the explicit segment and index
                            // properties below can override it.
                            if (f.TryGetProperty(Resources2.UiStrings.aFR(), out var fp))
                                ApplyFieldPath(fp.GetString() ?? "", spec);

                            if (f.TryGetProperty(Resources2.UiStrings.gZ(), out var seg) && !string.IsNullOrEmpty(seg.GetString()))
                                spec.Segment = seg.GetString()!.ToUpperInvariant();
                            // Index properties count only when they are positive JSON numbers.
                            // Zero, negatives and strings leave the value taken from the path.
                            if (f.TryGetProperty(Resources2.UiStrings.gz(), out var fi) && fi.ValueKind == JsonValueKind.Number && fi.GetInt32() > 0)
                                spec.FieldIndex = fi.GetInt32();
                            if (f.TryGetProperty(Resources2.UiStrings.HA(), out var ci) && ci.ValueKind == JsonValueKind.Number && ci.GetInt32() > 0)
                                spec.ComponentIndex = ci.GetInt32();
                            if (f.TryGetProperty(Resources2.UiStrings.Ha(), out var si) && si.ValueKind == JsonValueKind.Number && si.GetInt32() > 0)
                                spec.SubComponentIndex = si.GetInt32();

                            // Several key spellings are tried in turn, and the first non-empty
                            // string wins.
                            spec.FieldName = GetFirstString(f, Resources2.UiStrings.Hb(), Resources2.UiStrings.aBd(), Resources2.UiStrings.aIJ());
                            spec.DataType = GetFirstString(f, Resources2.UiStrings.HC(), Resources2.UiStrings.aIj(), Resources2.UiStrings.aIK())?.ToUpperInvariant();
                            // MaxLength stays null unless a JSON number is given. A fractional
                            // number makes GetInt32 throw, and the catch below then skips the
                            // whole field.
                            spec.MaxLength = f.TryGetProperty(Resources2.UiStrings.Hc(), out var ml) && ml.ValueKind == JsonValueKind.Number
                                ? ml.GetInt32() : (int?)null;

                            // Either of two boolean keys set to true marks the field as repeating.
                            spec.IsRepeating =
                                (f.TryGetProperty(Resources2.UiStrings.Hd(), out var ir) && ir.ValueKind == JsonValueKind.True) ||
                                (f.TryGetProperty(Resources2.UiStrings.aIk(), out var rep) && rep.ValueKind == JsonValueKind.True);

                            spec.ValueTable = GetFirstString(f, Resources2.UiStrings.HE(), Resources2.UiStrings.aIL());
                            spec.Notes = GetFirstString(f, Resources2.UiStrings.He(), Resources2.UiStrings.aIl(), Resources2.UiStrings.aIM());

                            spec.MessageTypes = GetFirstStringList(f, Resources2.UiStrings.aIm(), Resources2.UiStrings.aIN(), Resources2.UiStrings.aIn());

                            // A missing requirement value falls back to UiStrings.Hg and is
                            // compared after upper-casing.
                            string rawReq = GetFirstString(f, Resources2.UiStrings.HD(), Resources2.UiStrings.aIO(), Resources2.UiStrings.aeR())?.ToUpperInvariant() ?? Resources2.UiStrings.Hg();
                            // Any code not matched below ends as Optional.
                            if (rawReq == "R" || rawReq == Resources2.UiStrings.aIo())
                                spec.Optionality = FieldOptionality.Required;
                            else if (rawReq == "C" || rawReq == Resources2.UiStrings.aIP())
                                spec.Optionality = FieldOptionality.Conditional;
                            else if (rawReq == Resources2.UiStrings.Hh())
                                spec.Optionality = FieldOptionality.RequiredButEmpty;
                            else if (rawReq == "P" || rawReq == Resources2.UiStrings.aIp())
                                spec.Optionality = FieldOptionality.Optional;
                            else
                                spec.Optionality = FieldOptionality.Optional;

                            // AcceptableValues is null unless at least one non-empty string was
                            // given.
                            var ac = GetFirstStringList(f, Resources2.UiStrings.aIA(), Resources2.UiStrings.aIQ(), Resources2.UiStrings.aIq(), Resources2.UiStrings.aIR());
                            if (ac != null) { spec.AcceptableValues = ac; if (spec.AcceptableValues.Count == 0) spec.AcceptableValues = null; }

                            // The path is rebuilt from the final indices so it reflects any
                            // override, using the same format as ApplyFieldPath.
                            if (!string.IsNullOrEmpty(spec.Segment) && spec.FieldIndex > 0)
                            {
                                spec.FieldPath = spec.ComponentIndex <= 0
                                    ? $"{spec.Segment}{Resources2.UiStrings.GQ()}{spec.FieldIndex}"
                                    : $"{spec.Segment}{Resources2.UiStrings.GQ()}{spec.FieldIndex}{Resources2.UiStrings.ay()}{spec.ComponentIndex}";
                                if (spec.SubComponentIndex > 0)
                                    spec.FieldPath += $"{Resources2.UiStrings.ay()}{spec.SubComponentIndex}";
                            }

                            if (!string.IsNullOrEmpty(spec.Segment))
                            {
                                // A row with a segment but no field index stands for the segment
                                // itself. Its data type is forced, and it gets a default note
                                // whose wording depends on whether it is Required.
                                if (spec.FieldIndex == 0)
                                {
                                    spec.DataType = Resources2.UiStrings.Wm();
                                    if (string.IsNullOrEmpty(spec.FieldPath)) spec.FieldPath = spec.Segment;
                                    if (string.IsNullOrEmpty(spec.Notes))
                                        spec.Notes = Resources2.UiStrings.aIr() + (spec.Optionality == FieldOptionality.Required ? Resources2.UiStrings.aeR() : Resources2.UiStrings.aeq());
                                }
                                // Rows without a segment are never added.
                                fields.Add(spec);
                            }
                        }
                        catch { }
                    }
                }

                // Example messages
                if (root.TryGetProperty(Resources2.UiStrings.aIS(), out var exJson) && exJson.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ex in exJson.EnumerateArray())
                    {
                        try
                        {
                            string raw = ex.TryGetProperty(Resources2.UiStrings.aIs(), out var rm) ? rm.GetString() : null;
                            // Examples without raw message text are skipped.
                            if (string.IsNullOrWhiteSpace(raw)) continue;
                            examples.Add(new SpecExampleMessage
                            {
                                RawMessage = raw,
                                Description = ex.TryGetProperty(Resources2.UiStrings.aIJ(), out var desc) ? desc.GetString() : null,
                            });
                        }
                        catch { }
                    }
                }

                // If no event types were listed, derive them from the message
                // type hints carried by the fields.
                if (events.Count == 0 && fields.Count > 0)
                {
                    var messageTypeHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // fieldsJson is assigned at this point, because fields.Count > 0 means the
                    // fields property existed.
                    foreach (var rawField in fieldsJson.EnumerateArray())
                    {
                        foreach (var key in new[] { Resources2.UiStrings.aIN(), Resources2.UiStrings.aIn(), Resources2.UiStrings.aIm() })
                        {
                            if (rawField.TryGetProperty(key, out var mt) && mt.ValueKind == JsonValueKind.Array)
                                foreach (var v in mt.EnumerateArray())
                                {
                                    string s = v.GetString();
                                    if (!string.IsNullOrEmpty(s)) messageTypeHints.Add(s);
                                }
                        }
                    }
                    int o = 0;
                    // Hints ADT^A01, adt^a04 and ORU are upper-cased into class ADT with triggers
                    // A01 and A04, and class ORU with no triggers. Classes come out sorted by
                    // name.
                    foreach (var group in messageTypeHints.Select(s => s.ToUpperInvariant())
                                              .GroupBy(s => s.Contains('^') ? s.Split('^')[0] : s)
                                              .OrderBy(g => g.Key))
                    {
                        var triggers = group.Where(s => s.Contains('^')).Select(s => s.Split('^')[1]).Distinct().OrderBy(s => s).ToList();
                        events.Add(new PlanEventType { EventType = group.Key, DisplayName = null, TriggerEvents = triggers, IsSelected = false, SortOrder = o++ });
                    }
                }
            }
            catch (JsonException)
            {
                // Model chatter around the JSON makes the whole-body parse fail.
                // Recover the outermost bracket-balanced object and parse again.
                try
                {
                    // The recovered text is run through this method again, so the RawResponse
                    // returned is the repaired JSON rather than the original reply.
                    string extracted = ExtractJsonObject(text);
                    if (extracted != null)
                    {
                        // The candidate is checked first, so the nested call never fails at its
                        // own parse step and cannot land back in this recovery.
                        using var _ = JsonDocument.Parse(extracted);
                        return ParseExtractionResponse(extracted);
                    }
                }
                catch { /* recovery failed too; fall through to the empty result */ }
            }

            // When both attempts fail, the lists are empty and RawResponse holds the trimmed reply
            // text.
            return new SpecExtractionResult(fields, examples, events, text);
        }

        /// <summary>Removes duplicate field entries and fills component rows from their parent field.</summary>
        private static SpecExtractionResult DeduplicateResult(SpecExtractionResult result)
        {
            // The first entry wins for each position, the same rule as in the chunk merge.
            var fields = result.Fields
                .GroupBy(f => (f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex))
                .Select(g => g.First())
                .ToList();

            // Special case for field 9 of the segment from UiStrings.GS: a bare field with no
            // component rows is replaced by components 1 and 2, both copied from it.
            string splitSegment = Resources2.UiStrings.GS();
            var bareField = fields.FirstOrDefault(f => f.Segment == splitSegment && f.FieldIndex == 9 && f.ComponentIndex == 0);
            bool hasComponents = fields.Any(f => f.Segment == splitSegment && f.FieldIndex == 9 && f.ComponentIndex > 0);
            if (bareField != null && !hasComponents)
            {
                var firstComponent = new SpecField
                {
                    Id = Guid.NewGuid().ToString(), PlanId = bareField.PlanId, EventTypeId = bareField.EventTypeId,
                    Segment = Resources2.UiStrings.GS(), FieldIndex = 9, ComponentIndex = 1, FieldPath = Resources2.UiStrings.aIT(), FieldName = Resources2.UiStrings.vB(),
                    DataType = Resources2.UiStrings.Ki(), Optionality = bareField.Optionality, IsRepeating = bareField.IsRepeating,
                    MessageTypes = bareField.MessageTypes, Notes = bareField.Notes,
                };
                // Component 1 takes the part of each value before the first ^, deduplicated
                // case-insensitively. A^Alpha and a^Other therefore give just A.
                firstComponent.AcceptableValues = bareField.AcceptableValues?
                    .Select(v => v.Contains('^') ? v.Split('^')[0] : v)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Component 2 receives the parent's full value list unchanged.
                var secondComponent = new SpecField
                {
                    Id = Guid.NewGuid().ToString(), PlanId = bareField.PlanId, EventTypeId = bareField.EventTypeId,
                    Segment = Resources2.UiStrings.GS(), FieldIndex = 9, ComponentIndex = 2, FieldPath = Resources2.UiStrings.aIt(), FieldName = Resources2.UiStrings.vb(),
                    DataType = Resources2.UiStrings.Ki(), Optionality = bareField.Optionality, IsRepeating = bareField.IsRepeating,
                    MessageTypes = bareField.MessageTypes, Notes = bareField.Notes, AcceptableValues = bareField.AcceptableValues,
                };
                // Because the parent row is removed, the inheritance loop below finds no parent
                // for this field and leaves the two new rows as built.
                fields.Remove(bareField);
                fields.Add(firstComponent);
                fields.Add(secondComponent);
            }

            // Component rows without values of their own inherit from the parent: each parent
            // value is split on ^ and component n takes part n. For parent values A^Alpha and
            // B^Beta, component 1 gets A and B, component 2 gets Alpha and Beta, and component 3
            // gets nothing, so it stays empty.
            var componentParents = fields.Where(f => f.ComponentIndex > 0).Select(f => (f.Segment, f.FieldIndex)).ToHashSet();
            foreach (var parent in componentParents)
            {
                var parentField = fields.FirstOrDefault(f => f.Segment == parent.Segment && f.FieldIndex == parent.FieldIndex && f.ComponentIndex == 0);
                var parentValues = parentField?.AcceptableValues;
                if (parentValues != null && parentValues.Count > 0)
                {
                    foreach (var component in fields.Where(f => f.Segment == parent.Segment && f.FieldIndex == parent.FieldIndex && f.ComponentIndex > 0).ToList())
                    {
                        // Components that already have values keep them.
                        if (component.AcceptableValues is { Count: > 0 }) continue;
                        var resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string parentValue in parentField!.AcceptableValues!)
                        {
                            string[] parts = parentValue.Split('^');
                            if (component.ComponentIndex - 1 < parts.Length)
                            {
                                string value = parts[component.ComponentIndex - 1].Trim();
                                if (!string.IsNullOrEmpty(value)) resolved.Add(value);
                            }
                        }
                        if (resolved.Count > 0) component.AcceptableValues = resolved.ToList();
                    }
                }
            }
            // Parent rows are dropped only after inheritance has read their values, so these two
            // steps must stay in this order.
            fields = fields.Where(f => f.ComponentIndex > 0 || f.FieldIndex == 0 || !componentParents.Contains((f.Segment, f.FieldIndex))).ToList();

            // Renumbered so SortOrder follows list order without gaps.
            for (int i = 0; i < fields.Count; i++) fields[i].SortOrder = i;
            // Event types are deduplicated case-insensitively with the first entry winning.
            // Example messages pass through untouched.
            var uniqueEvents = result.DiscoveredEventTypes.GroupBy(e => e.EventType, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            return new SpecExtractionResult(fields, result.ExampleMessages, uniqueEvents, result.RawResponse);
        }

        /// <summary>
        /// Replaces three separator strings with UiStrings.ay, upper-cases the path and splits it
        /// on dots, ignoring empty parts, then reads the segment and indices from it. A path with
        /// no parts, or one that does not start with a letter, leaves the target untouched.
        /// </summary>
        private static void ApplyFieldPath(string fieldPath, SpecField target)
        {
            if (string.IsNullOrWhiteSpace(fieldPath)) return;
            fieldPath = fieldPath.Replace(Resources2.UiStrings.GQ(), Resources2.UiStrings.ay()).Replace(Resources2.UiStrings.Ht(), Resources2.UiStrings.ay()).Replace(Resources2.UiStrings.FK(), Resources2.UiStrings.ay()).Trim().ToUpperInvariant();

            string[] parts = fieldPath.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;

            string prefix = parts[0];

            // Try to match exactly against known HL7 segment names
            if (KnownSegments.Contains(prefix))
            {
                target.Segment = prefix;
                if (parts.Length > 1 && int.TryParse(parts[1], out int idxVal))
                {
                    target.FieldIndex = idxVal;
                    if (parts.Length > 2 && int.TryParse(parts[2], out int compVal))
                        target.ComponentIndex = compVal;
                    if (parts.Length > 3 && int.TryParse(parts[3], out int subVal))
                        target.SubComponentIndex = subVal;
                }
            }
            else
            {
                // Find where letters end and digits begin (e.g. "PID3" -> "PID", "3")
                int splitPos = 0;
                while (splitPos < prefix.Length && char.IsLetter(prefix[splitPos])) splitPos++;

                // Returning here leaves Segment, the indices and FieldPath as they were.
                if (splitPos == 0) return; // No alphabetic segment name found

                target.Segment = prefix.Substring(0, splitPos);

                // A prefix such as AB12 that is not in KnownSegments gives segment AB and field
                // 12, and the next parts become component and subcomponent. With trailing letters,
                // as in AB12X, the number fails to parse and the next part is read as the field
                // instead.
                if (splitPos < prefix.Length && int.TryParse(prefix.Substring(splitPos), out int fIdx))
                {
                    target.FieldIndex = fIdx;
                    if (parts.Length > 1 && int.TryParse(parts[1], out int compVal))
                        target.ComponentIndex = compVal;
                    if (parts.Length > 2 && int.TryParse(parts[2], out int subVal))
                        target.SubComponentIndex = subVal;
                }
                else
                {
                    // Segment name followed by a separate field index
                    if (parts.Length > 1 && int.TryParse(parts[1], out int fieldIdx))
                    {
                        target.FieldIndex = fieldIdx;
                        if (parts.Length > 2 && int.TryParse(parts[2], out int compVal))
                            target.ComponentIndex = compVal;
                        if (parts.Length > 3 && int.TryParse(parts[3], out int subVal))
                            target.SubComponentIndex = subVal;
                    }
                }
            }

            // The path is rebuilt in the normalized form. A segment with no positive field index
            // gets just the segment name as its path.
            if (!string.IsNullOrEmpty(target.Segment) && target.FieldIndex > 0)
            {
                target.FieldPath = target.ComponentIndex <= 0
                    ? $"{target.Segment}{Resources2.UiStrings.GQ()}{target.FieldIndex}"
                    : $"{target.Segment}{Resources2.UiStrings.GQ()}{target.FieldIndex}{Resources2.UiStrings.ay()}{target.ComponentIndex}";
                if (target.SubComponentIndex > 0)
                    target.FieldPath += $"{Resources2.UiStrings.ay()}{target.SubComponentIndex}";
            }
            else if (!string.IsNullOrEmpty(target.Segment))
            {
                target.FieldPath = target.Segment;
            }
        }

        /// <summary>Returns the first non-empty string among the candidate property names on the JSON element.</summary>
        private static string GetFirstString(JsonElement obj, params string[] names)
        {
            foreach (string n in names)
            {
                if (obj.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    string s = v.GetString();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// The first array holding at least one non-empty string wins. The result is null when no
        /// such array exists, never an empty list.
        /// </summary>
        private static List<string> GetFirstStringList(JsonElement obj, params string[] names)
        {
            foreach (string n in names)
            {
                if (obj.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array)
                {
                    var vals = v.EnumerateArray().Select(x => x.GetString()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    if (vals.Count > 0) return vals;
                }
            }
            return null;
        }

        // Character-based overlapping chunks, preferring to end each chunk on a line break.
        private static List<string> SplitIntoChunks(string text, int chunkSize, int overlap)
        {
            var chunks = new List<string>();
            int start = 0;
            while (start < text.Length)
            {
                int end = Math.Min(start + chunkSize, text.Length);
                if (end < text.Length)
                {
                    // Searches backwards from end across at most 1,000 characters. A newline found
                    // there moves end to just after it.
                    int newline = text.LastIndexOf('\n', end, Math.Min(1000, end - start));
                    // The newline must also lie past the chunk's midpoint, so a chunk is never cut
                    // to less than half its size.
                    if (newline > start + chunkSize / 2)
                        end = newline + 1;
                }
                chunks.Add(text.Substring(start, end - start));
                // The next chunk starts overlap characters before this one ended.
                start = end - overlap;
                if (start < 0) start = 0;
                // Stops after the chunk that reaches the end of the text, so the overlap step
                // cannot add a trailing fragment.
                if (end >= text.Length) break;
            }
            return chunks;
        }

        /// <summary>
        /// One enrichment suggestion. AcceptableValues is null when the reply gave no list.
        /// </summary>
        public readonly record struct EnrichedField(string FieldPath, List<string> AcceptableValues, string ValueTable, string Notes);

        /// <summary>
        /// Exception that carries a message and a flag saying whether the failed call may be
        /// retried.
        /// </summary>
        private sealed class RetryableServiceException : Exception
        {
            private readonly bool _retryable;
            public bool Retryable => _retryable;
            public RetryableServiceException(string message, bool retryable) : base(message) { _retryable = retryable; }
        }
    }
}
