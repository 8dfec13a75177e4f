/*
 * Keeps two process-wide caches: per-version ReferenceVersion views, and structure sets keyed by a
 * normalised list of message types. A version view is created lazily, once per version string, and
 * a version the reference lacks caches null. A structure set is built by resolving each message
 * type to structures in every shipped version, falling back to its structure code. The combined
 * list then goes to ReachabilityIndex.Build. Nothing in this class removes entries from either
 * cache.
 */
using System.Collections.Concurrent;

using App.Diagnostics;
using WelviRo;

using static Resources2.UiStrings;

namespace ApiPayloads;

/// <summary>
/// Per-version <see cref="ReferenceVersion"/> views over the shared
/// <see cref="Hl7Reference"/>, cached so a version that has already been seen is not
/// re-indexed, together with cached "Structures using" sets per list of message types.
/// </summary>
internal static class MessageStructureCache
{
    /// <summary>
    /// GetOrAdd may run its factory twice when threads contend, but only the stored Lazy's Value is
    /// read. With ExecutionAndPublication, that means one ReferenceVersion is built per version.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<ReferenceVersion>> versions = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, ReachabilityIndex> structureSets = new(StringComparer.Ordinal);

    /// <summary>
    /// The view over HL7 version <paramref name="version"/>;
    /// <see langword="null"/> when no reference ships it.
    /// </summary>
    internal static ReferenceVersion GetVersion(string version)
    {
        // The factory only creates the Lazy; the reference lookup runs on the first Value access.
        // A missing or null reference version makes Value null, and that null stays cached.
        return versions.GetOrAdd(version, new Func<string, Lazy<ReferenceVersion>>(delegate(string versionName)
        {
            return new Lazy<ReferenceVersion>(delegate
            {
                Hl7RefVersion refVersion;
                if (!Hl7Reference.TryGet(versionName, out refVersion) || refVersion == null)
                {
                    return null;
                }
                return new ReferenceVersion(versionName, refVersion);
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        })).Value;
    }

    /// <summary>
    /// The "Structures using" set for one message type
    /// (see <see cref="GetStructures(IReadOnlyList{ValueTuple{MessageTypeKey,StructureCode}})"/>).
    /// </summary>
    internal static ReachabilityIndex GetStructure(MessageTypeKey messageType, StructureCode structureCode = default(StructureCode))
    {
        // Wraps the single pair in a one-element list so it shares the cache used for several
        // types.
        return GetStructures((IReadOnlyList<(MessageTypeKey, StructureCode)>)new (MessageTypeKey, StructureCode)[] { (messageType, structureCode) });
    }

    /// <summary>
    /// The "Structures using" set for several message types, as found in one message:
    /// the structures every type resolves to across every shipped reference version,
    /// cached under the distinct, ordered type list. Returns
    /// <see cref="ReachabilityIndex.Unmodelled"/> when nothing resolves.
    /// </summary>
    internal static ReachabilityIndex GetStructures(IReadOnlyList<(MessageTypeKey, StructureCode)> types)
    {
        // The key joins one string per distinct type, sorted ordinally, so the same types in any
        // order, or repeated, share one entry. Each string combines the recognised flag, type,
        // trigger and structure code, set apart by separator strings.
        return structureSets.GetOrAdd(
            String.Join(aGc(), types.Select(static t => $"{t.Item1.Recognised}{fo()}{t.Item1.Type.Value}{aco()}{t.Item1.Trigger.Value}{aco()}{t.Item2.Value}")
                .Distinct()
                .OrderBy(static s => s, StringComparer.Ordinal)),
            delegate (string key)
            {
                // The factory reads the captured types list rather than the key, so structures are
                // gathered in the caller's order.
                List<RefStructure> structures = [];

                foreach (var entry in types)
                {
                    MessageTypeKey messageType = entry.Item1;
                    StructureCode structureCode = entry.Item2;
                    structures.AddRange(FindStructures(messageType, structureCode));
                }

                // When no type resolves, the Unmodelled value is cached instead of an empty index.
                if (structures.Count == 0)
                {
                    return ReachabilityIndex.Unmodelled;
                }

                return ReachabilityIndex.Build(structures);
            });
    }

    /// <summary>
    /// The structures satisfying <paramref name="messageType"/>, gathered across every
    /// shipped version: per version, the structure named by its event (falling back to
    /// the trigger-less event when a trigger was given). When none resolves in any
    /// version, the structures that <paramref name="structureCode"/> names are used.
    /// An unrecognised type yields none.
    /// </summary>
    private static List<RefStructure> FindStructures(MessageTypeKey messageType, StructureCode structureCode)
    {
        List<RefStructure> structures = [];

        // An unrecognised type returns before any version is scanned, so its structure code is not
        // used either.
        if (!messageType.Recognised)
        {
            return structures;
        }

        // Versions missing from the reference, or mapping to null, are skipped. Each remaining
        // version adds at most one structure, so the same structure may appear once per version.
        foreach (string versionName in Hl7Reference.Versions)
        {
            Hl7RefVersion refVersion;
            if (!Hl7Reference.TryGet(versionName, out refVersion) || refVersion == null)
            {
                continue;
            }

            RefEvent refEvent = refVersion.GetEvent(messageType.Type.Value, messageType.Trigger.Value);

            // Example: when a version has no event for the given type and trigger, the lookup
            // retries with the al() trigger value. An empty trigger skips the retry.
            if (refEvent == null && !messageType.Trigger.IsEmpty)
            {
                refEvent = refVersion.GetEvent(messageType.Type.Value, al());
            }

            RefStructure structure;
            // An event whose structure id the version cannot find adds nothing.
            if (refEvent != null && (structure = refVersion.FindStructure(refEvent.StructureId)) != null)
            {
                structures.Add(structure);
            }
        }

        // The fallback runs only when no version resolved an event, so a single event match in any
        // version means the structure code is ignored.
        if (structures.Count == 0 && !structureCode.IsEmpty)
        {
            foreach (string versionName in Hl7Reference.Versions)
            {
                Hl7RefVersion refVersion;
                if (!Hl7Reference.TryGet(versionName, out refVersion))
                {
                    continue;
                }

                // The null-conditional skips a version whose reference is null.
                RefStructure structure = refVersion?.FindStructure(structureCode.Value);

                if (structure != null)
                {
                    structures.Add(structure);
                }
            }
        }

        return structures;
    }
}
