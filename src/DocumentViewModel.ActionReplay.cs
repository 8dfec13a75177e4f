/*
 * Replays one recorded action, given as JSON, against the loaded messages and reports success as a
 * bool. The JSON is parsed once, and its kind string is read from the root. For every kind except
 * the two file kinds, the saved list state is restored before anything else. Control then falls
 * through a chain of kind comparisons to the first matching handler. Each handler reads its own
 * properties and awaits one view-model operation. A missing property, a wrongly typed value, a
 * failed message lookup or an unknown kind all end as false instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WelviRo
{
    public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Replays one recorded action. The saved list state is restored first (except for file imports),
        /// then the action named in the payload is applied. Returns false for unknown or failed actions.
        /// </summary>
        public async Task<bool> DispatchActionAsync(string actionJson)
        {
            // Null or empty input fails at once, before any parsing or logging.
            if (string.IsNullOrEmpty(actionJson))
            {
                return false;
            }

            // Returns the fallback only when the property is absent. A property that is present
            // but not an integer makes GetInt32 throw, and the outer catch turns that into false.
            static int ReadOptionalInt(JsonElement element, string name, int fallback) =>
                element.TryGetProperty(name, out JsonElement value) ? value.GetInt32() : fallback;

            // Keeps every array item, including nulls from JSON null entries, so handlers receive
            // the list length exactly as recorded. A non-array element makes EnumerateArray throw.
            static List<string> ReadStringList(JsonElement array) =>
                array.EnumerateArray().Select(item => item.GetString()).ToList();

            // Drops null and empty entries, so ["a.hl7", "", null] yields one path. An array of
            // only blanks yields an empty array, not a failure.
            static string[] ReadNonEmptyStrings(JsonElement array) =>
                array.EnumerateArray().Select(item => item.GetString()).Where(text => !string.IsNullOrEmpty(text)).ToArray();

            // A single try covers parsing and every awaited handler, so a fault inside any
            // operation is logged and reported as false.
            try
            {
                using JsonDocument document = JsonDocument.Parse(actionJson);
                // The document is disposed only when the try block exits, which is after all
                // awaits. Every JsonElement read from root stays valid only while the document is
                // alive.
                JsonElement root = document.RootElement;
                // GetProperty throws when the kind property is missing, which ends in the catch. A
                // JSON null kind gives a null string, which matches no branch and reaches the
                // unknown-kind warning.
                string kind = root.GetProperty(Resources2.UiStrings.aNJ()).GetString();

                // The two file kinds skip list-state restoration, because they add to or rebuild
                // the collection rather than act on a saved view of it.
                bool isFileAction = kind == Resources2.UiStrings.aNj() || kind == Resources2.UiStrings.aNK();
                if (!isFileAction)
                {
                    // A null result means the payload carries no saved state, and the action then
                    // runs against the current list as it is.
                    ListState listState = ReadListState(root);
                    if (listState != null)
                    {
                        await RestoreListStateAsync(listState);
                        // After a restore, the search kind and any kind that begins with the aNl
                        // prefix are already complete, so they return true here. As a result, the
                        // search branch below runs only when no list state was saved.
                        if (kind == Resources2.UiStrings.aiH() || (kind?.StartsWith(Resources2.UiStrings.aNl(), StringComparison.Ordinal) ?? false))
                        {
                            return true;
                        }
                    }
                }

                // Adds the paths to the pending file set, then runs a full import. The import's
                // own result becomes the action's result.
                if (kind == Resources2.UiStrings.aNj())
                {
                    string[] paths = ReadNonEmptyStrings(root.GetProperty(Resources2.UiStrings.aNh()));
                    // The force flag counts only when it is present and true. A missing flag means
                    // false, and a non-boolean value throws into the catch.
                    bool forceReimport = root.TryGetProperty(Resources2.UiStrings.BiC(), out JsonElement force) && force.GetBoolean();
                    AddFiles(paths);
                    return await ImportAsync(forceReimport);
                }

                // Appends files through one call that takes the paths and the force flag together.
                // Unlike the branch above, AddFiles is not called first.
                if (kind == Resources2.UiStrings.aNM())
                {
                    string[] paths = ReadNonEmptyStrings(root.GetProperty(Resources2.UiStrings.aNh()));
                    bool forceReimport = root.TryGetProperty(Resources2.UiStrings.BiC(), out JsonElement force) && force.GetBoolean();
                    return await AppendFilesAsync(paths, forceReimport);
                }

                // Sets LastReplayNote for the caller and reports failure without touching any
                // data.
                if (kind == Resources2.UiStrings.aNK())
                {
                    LastReplayNote = Resources2.UiStrings.Bic();
                    return false;
                }

                // Rebuilds the query set from scratch: existing queries are cleared, and the
                // recorded non-empty ones are added in their recorded order.
                if (kind == Resources2.UiStrings.aiH())
                {
                    string[] queries = ReadNonEmptyStrings(root.GetProperty(Resources2.UiStrings.BiD()));
                    ClearSearch();
                    foreach (string query in queries)
                    {
                        AddSearchQuery(query);
                    }
                    // CancellationToken.None means a search started during replay cannot be
                    // cancelled through this call.
                    await NewSearchAsync(CancellationToken.None);
                    return true;
                }

                if (kind == Resources2.UiStrings.BHv())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int component = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    string value = root.GetProperty(Resources2.UiStrings.asi()).GetString();
                    // A missing subcomponent index defaults to 0. Segment, field, component and
                    // value are required, and a missing one throws.
                    int subComponent = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    await ApplyFieldFilterAsync(segment, field, component, value, subComponent);
                    return true;
                }

                // Applies the filter that tests only whether the field path exists, so no value is
                // read.
                if (kind == Resources2.UiStrings.BHU())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int component = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    int subComponent = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    await ApplyExistsFieldFilterAsync(segment, field, component, subComponent);
                    return true;
                }

                if (kind == Resources2.UiStrings.BHR())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int component = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    // The values list is required here even when the include list takes over,
                    // because it is read before the include check.
                    List<string> values = ReadStringList(root.GetProperty(Resources2.UiStrings.aIQ()));
                    int subComponent = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    List<string> includeValues = null;
                    // The include list is kept only when it is a JSON array. Any other type is
                    // ignored, and includeValues stays null.
                    if (root.TryGetProperty(Resources2.UiStrings.BiF(), out JsonElement include) && include.ValueKind == JsonValueKind.Array)
                    {
                        includeValues = ReadStringList(include);
                    }

                    // A non-empty include list switches to include-any filtering and ignores the
                    // values list. A null or empty include list uses exclusion with the values
                    // list, and the null-or-empty include list is passed through unchanged.
                    if (includeValues != null && includeValues.Count > 0)
                    {
                        await ApplyIncludeAnyFieldFiltersAsync(segment, field, component, includeValues, subComponent, ParseFieldCondition(root));
                    }
                    else
                    {
                        await ApplyExcludeFieldFiltersAsync(segment, field, component, values, subComponent, includeValues, ParseFieldCondition(root));
                    }
                    return true;
                }

                // Include-any filtering here takes its values straight from the required values
                // array, with the same field path and condition as above.
                if (kind == Resources2.UiStrings.BHw())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int component = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    List<string> values = ReadStringList(root.GetProperty(Resources2.UiStrings.aIQ()));
                    int subComponent = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    await ApplyIncludeAnyFieldFiltersAsync(segment, field, component, values, subComponent, ParseFieldCondition(root));
                    return true;
                }

                if (kind == Resources2.UiStrings.BHY())
                {
                    // Either list may be missing or of the wrong type. It then becomes empty
                    // rather than failing, so a payload with neither list still applies an empty
                    // selection.
                    List<string> facilities = root.TryGetProperty(Resources2.UiStrings.Bif(), out JsonElement facilityArray) && facilityArray.ValueKind == JsonValueKind.Array
                        ? ReadStringList(facilityArray)
                        : new List<string>();
                    List<string> messageTypes = root.TryGetProperty(Resources2.UiStrings.BiG(), out JsonElement typeArray) && typeArray.ValueKind == JsonValueKind.Array
                        ? ReadStringList(typeArray)
                        : new List<string>();
                    await ApplyStatisticsSelectionAsync(facilities, messageTypes);
                    return true;
                }

                // Builds a matcher from the recorded path and condition, then searches the current
                // fieldFilters for a match.
                if (kind == Resources2.UiStrings.BIr())
                {
                    var matcher = new FieldFilterMatcher();
                    matcher.Segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    matcher.FieldIndex = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    matcher.ComponentIndex = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    matcher.SubComponentIndex = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    matcher.Condition = ParseFieldCondition(root);
                    // FindIndex stops at the first match, so only one filter is removed even when
                    // several would match.
                    int index = fieldFilters.FindIndex(matcher.MatchesIncludeAny);
                    // No matching filter is not an error, and the action still reports true.
                    if (index >= 0)
                    {
                        await RemoveExcludeFieldFiltersAsync(index);
                    }
                    return true;
                }

                if (kind == Resources2.UiStrings.BIR())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int component = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    int subComponent = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    await RemoveExcludeFieldFilterAsync(segment, field, component, subComponent, ParseFieldCondition(root));
                    return true;
                }

                if (kind == Resources2.UiStrings.Bib())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int component = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    // The value is read before ApplyPayloadAsync runs, so a malformed value fails
                    // the action before any payload step takes effect.
                    string value = root.GetProperty(Resources2.UiStrings.Big()).GetString();
                    // When the payload cannot be applied, the edit is abandoned and the action
                    // reports false.
                    if (!await ApplyMessagePayloadAsync(root))
                    {
                        return false;
                    }
                    int subComponent = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    // Repetition and segment index default to 0 here. The segment-level branches
                    // below default the segment index to 1 instead.
                    int repetition = ReadOptionalInt(root, Resources2.UiStrings.BiH(), 0);
                    int segmentIndex = ReadOptionalInt(root, Resources2.UiStrings.Bih(), 0);
                    await UpdateFieldInSelectedMessageAsync(segment, field, component, value, repetition, segmentIndex, subComponent);
                    return true;
                }

                if (kind == Resources2.UiStrings.Bhs())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    // A missing segment index means 1, so a payload without one acts on the
                    // segment instance numbered 1.
                    int segmentIndex = ReadOptionalInt(root, Resources2.UiStrings.Bih(), 1);
                    if (!await ApplyMessagePayloadAsync(root))
                    {
                        return false;
                    }
                    await DeleteSegmentInSelectedMessageAsync(segment, segmentIndex);
                    return true;
                }

                if (kind == Resources2.UiStrings.BhZ())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int segmentIndex = ReadOptionalInt(root, Resources2.UiStrings.Bih(), 1);
                    if (!await ApplyMessagePayloadAsync(root))
                    {
                        return false;
                    }
                    await DuplicateSegmentInSelectedMessageAsync(segment, segmentIndex);
                    return true;
                }

                // Three field-level kinds share parsing and the payload step, then split by kind.
                // Field is required, while segment index defaults to 1 and repetition to 0.
                if (kind == Resources2.UiStrings.BhN() || kind == Resources2.UiStrings.BhW() || kind == Resources2.UiStrings.BHj())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int segmentIndex = ReadOptionalInt(root, Resources2.UiStrings.Bih(), 1);
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int repetition = ReadOptionalInt(root, Resources2.UiStrings.BiH(), 0);
                    if (!await ApplyMessagePayloadAsync(root))
                    {
                        return false;
                    }

                    if (kind == Resources2.UiStrings.BhN())
                    {
                        await DeleteFieldInSelectedMessageAsync(segment, segmentIndex, field, repetition);
                    }
                    else if (kind == Resources2.UiStrings.BhW())
                    {
                        await DuplicateFieldInSelectedMessageAsync(segment, segmentIndex, field, repetition);
                    }
                    else
                    {
                        // A missing or JSON-null value falls back to Resources2.UiStrings.al(), so
                        // a repetition is added even without a recorded value.
                        string value = root.TryGetProperty(Resources2.UiStrings.Big(), out JsonElement valueElement)
                            ? valueElement.GetString() ?? Resources2.UiStrings.al()
                            : Resources2.UiStrings.al();
                        await AddFieldRepetitionInSelectedMessageAsync(segment, segmentIndex, field, repetition, value);
                    }
                    return true;
                }

                // Applies the same field path and value to every message, without any payload
                // step, unlike the single-message edit above.
                if (kind == Resources2.UiStrings.BiB())
                {
                    string segment = root.GetProperty(Resources2.UiStrings.gZ()).GetString();
                    int field = root.GetProperty(Resources2.UiStrings.Bid()).GetInt32();
                    int component = root.GetProperty(Resources2.UiStrings.BiE()).GetInt32();
                    string value = root.GetProperty(Resources2.UiStrings.Big()).GetString();
                    int subComponent = ReadOptionalInt(root, Resources2.UiStrings.Bie(), 0);
                    await UpdateFieldInAllMessagesAsync(segment, field, component, value, subComponent);
                    return true;
                }

                if (kind == Resources2.UiStrings.Bho())
                {
                    // A message id that cannot be resolved fails the action before any deletion.
                    long? messageId = await ParseMessageIdAsync(root);
                    if (!messageId.HasValue)
                    {
                        return false;
                    }
                    await DeleteMessageAsync(messageId.Value);
                    return true;
                }

                if (kind == Resources2.UiStrings.Bhl())
                {
                    long? messageId = await ParseMessageIdAsync(root);
                    if (!messageId.HasValue)
                    {
                        return false;
                    }
                    // Keeps only the message with the resolved id and deletes the rest.
                    await DeleteAllMessagesExceptAsync(messageId.Value);
                    return true;
                }

                if (kind == Resources2.UiStrings.BhI())
                {
                    long? messageId = await ParseMessageIdAsync(root);
                    if (!messageId.HasValue)
                    {
                        return false;
                    }
                    // Deletes relative to the resolved message's position. The message itself is
                    // passed in as the anchor.
                    await DeleteAllMessagesAboveAsync(messageId.Value);
                    return true;
                }

                if (kind == Resources2.UiStrings.Bhh())
                {
                    long? messageId = await ParseMessageIdAsync(root);
                    if (!messageId.HasValue)
                    {
                        return false;
                    }
                    await DeleteAllMessagesBelowAsync(messageId.Value);
                    return true;
                }

                // Clears everything without reading further properties and always reports true
                // unless the call throws.
                if (kind == Resources2.UiStrings.BhE())
                {
                    await ClearAllDataAsync();
                    return true;
                }

                if (kind == Resources2.UiStrings.BIP())
                {
                    // Removes patient data from the selected message only after the payload step
                    // succeeds.
                    if (!await ApplyMessagePayloadAsync(root))
                    {
                        return false;
                    }
                    await RemovePhiFromSelectedMessageAsync();
                    return true;
                }

                if (kind == Resources2.UiStrings.BIp())
                {
                    // The id list must be present and must be an array, otherwise the action
                    // fails.
                    if (!root.TryGetProperty(Resources2.UiStrings.aIn(), out JsonElement idArray) || idArray.ValueKind != JsonValueKind.Array)
                    {
                        return false;
                    }

                    var messageIds = new List<long>();
                    foreach (JsonElement idElement in idArray.EnumerateArray())
                    {
                        // Each element is resolved on its own. One unresolvable id aborts the
                        // whole action, and nothing is removed, because the removal runs only
                        // after the loop.
                        long? messageId = await ParseMessageIdAsync(idElement);
                        if (!messageId.HasValue)
                        {
                            return false;
                        }
                        messageIds.Add(messageId.Value);
                    }

                    // An empty array resolves to no ids and is treated as a failure rather than a
                    // no-op.
                    if (messageIds.Count == 0)
                    {
                        return false;
                    }
                    await RemovePhiFromMessagesAsync(messageIds);
                    return true;
                }

                // Strips patient data from all messages with no payload or id checks.
                if (kind == Resources2.UiStrings.BIU())
                {
                    await RemovePhiFromAllMessagesAsync();
                    return true;
                }

                // Every kind that matched no branch ends here. The kind is appended to the
                // warning, and a null kind appends nothing.
                AppLogger.Warn(Resources2.UiStrings.BiI() + kind);
                return false;
            }
            catch (Exception ex)
            {
                // Catches JSON parse errors, missing required properties, type mismatches and
                // faults from awaited operations alike, and logs the description of the exception.
                AppLogger.Warn(Resources2.UiStrings.Bii() + AppLogger.Describe(ex));
                return false;
            }
        }
    }
}
