/*
 * Serves HL7 field data types from an embedded text resource that holds one line per version and
 * segment. On first use the resource is read once into a version to segment to type-array map, and
 * that same read fills Versions, which ResolveVersion needs before it can match anything. A lookup
 * first turns the requested version into one of the loaded keys, with answers cached per input
 * string, then indexes the type array by 1-based field number. If loading fails, callers get null
 * or the default version rather than an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelviRo
{
    /// <summary>
    /// Per-version HL7 field data-type lookup: the data type (e.g. "MO:Money/Charge Type" or
    /// "CE:Coded Element") of each field of each segment, for every HL7 version generated into
    /// Hl7.field-datatypes.txt. Powers the property editor combo, the Structure column data-type
    /// display (version from the Message Type view toolbar), and the segment context menu's Format.
    /// </summary>
    public static class Hl7FieldDataTypes
    {
        /// <summary>Fallback HL7 version used when the requested one can't be matched.</summary>
        public const string DefaultVersion = "2.5.1";
        private const string ResourceName = "WelviRo.Hl7.field-datatypes.txt";

        /// <summary>
        /// A Lazy built from a factory runs Load at most once and caches any exception it throws. A
        /// missing resource therefore fails the same way on every later access instead of retrying.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Dictionary<string, string[]>>> Data = new(Load);
        /// <summary>
        /// Keyed by the caller's raw version text, ignoring case; " 2.5 " and "2.5" are separate
        /// entries that resolve to the same key, and entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> VersionCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every HL7 version present in the data file, sorted ascending.</summary>
        public static IReadOnlyList<string> Versions { get; private set; } = [];

        /// <summary>Data type for the given segment/field, or null when not known.</summary>
        public static string? Get(string segment, int fieldIndex, string? version = null)
        {
            // Field numbers are 1-based; zero, a negative number or a blank segment returns null
            // without touching the data.
            if (string.IsNullOrEmpty(segment) || fieldIndex < 1)
                return null;
            Dictionary<string, Dictionary<string, string[]>> data;
            // Reading Data.Value here is what first triggers Load; because the exception is
            // cached, a failed load is logged again on every call.
            try
            { data = Data.Value; }
            catch (Exception ex)
            {
                AppLogger.Warn("HL7 field data types: lookup failed, no data types returned: " + AppLogger.Describe(ex));
                return null;
            }
            // Null comes back for an unknown version key, an unknown segment, or a field number
            // past the end of that segment's list; with 30 types listed for a segment, field 31
            // gives null.
            if (!data.TryGetValue(ResolveVersion(version), out var segments)
                || !segments.TryGetValue(segment.ToUpperInvariant(), out var types)
                || fieldIndex > types.Length)
                return null;
            var type = types[fieldIndex - 1];
            // An empty entry in the list marks a field with no known type and is reported as null,
            // not as an empty string.
            return type.Length == 0 ? null : type;
        }

        /// <summary>
        /// Data type for a tree-node key — the node a Structure-view property editor opens for
        /// (DT row or child field) — or null. Keys are "SEG-fieldIndex[.componentIndex]".
        /// </summary>
        public static string? Get(string? fieldKey, string? version = null)
        {
            if (string.IsNullOrEmpty(fieldKey))
                return null;
            // Example: "PID-3.1" splits at the dash into "PID" and "3.1", the part from the dot on
            // is dropped, and field 3 of PID is looked up, so a component reports its parent
            // field's type. A key with no dash, or with the dash first or last, gives null.
            var dash = fieldKey.IndexOf('-');
            if (dash <= 0 || dash == fieldKey.Length - 1)
                return null;
            var segment = fieldKey[..dash];
            var rest = fieldKey[(dash + 1)..];
            var dot = rest.IndexOf('.');
            if (dot >= 0)
                rest = rest[..dot];
            // A non-numeric field part such as "PID-x" fails to parse and gives null.
            return int.TryParse(rest, out var fieldIndex) ? Get(segment, fieldIndex, version) : null;
        }

        /// <summary>
        /// Normalize an NHapi type name to the generated file's keys: variable types collapse to
        /// "VARIABLE", and names starting with one of the known prefixes collapse to that prefix's
        /// first two characters.
        /// </summary>
        public static string Normalize(string nhapiTypeName)
        {
            if (string.IsNullOrEmpty(nhapiTypeName))
                return "";
            if (nhapiTypeName == "Varies" || nhapiTypeName == "VARIABLE")
                return "VARIABLE";
            if (nhapiTypeName == "DataTypeOrSegment")
                return "DataTypeOrSegment";
            // The loop variable holds a prefix: "SegmentRepeatingX" returns "Se" and both
            // Component forms return "Co", so the two variants of each kind map to the same key.
            foreach (var suffix in new[] { "ComponentOne", "ComponentRepeating", "SegmentOne", "SegmentRepeating" })
                if (nhapiTypeName.StartsWith(suffix, StringComparison.Ordinal))
                    return suffix[..2];
            // Any other name passes through unchanged, case included.
            return nhapiTypeName;
        }

        /// <summary>
        /// Resolve an HL7 version string to a generated version key: blank → <see cref="DefaultVersion"/>,
        /// an exact match (e.g. "2.6") wins, otherwise the longest key that the version starts with
        /// (e.g. "2.3.0" → "2.3", "2.5.1.0" → "2.5.1"), otherwise the newest version not after it,
        /// otherwise the oldest version in the file.
        /// </summary>
        public static string ResolveVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return DefaultVersion;
            // The data must be loaded before the cache is consulted, because Load is what fills
            // Versions. Without this, a first call would see an empty list and cache the default
            // for good; on a load failure nothing is cached.
            try
            { _ = Data.Value; }
            catch
            { return DefaultVersion; }
            return VersionCache.GetOrAdd(version, v =>
            {
                var full = v.Trim();
                // Anything from the first '^' on is dropped, so "2.5^extra" is matched as "2.5".
                var caret = full.IndexOf('^');
                if (caret >= 0)
                    full = full[..caret];
                full = full.Trim();
                // Text that does not start with a digit resolves to the default version rather
                // than to a loaded key.
                if (full.Length == 0 || !char.IsDigit(full[0]))
                    return DefaultVersion;
                var versions = Versions;
                if (versions.Count == 0)
                    return DefaultVersion;
                foreach (var candidate in versions)
                    if (string.Equals(candidate, full, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                string? best = null;
                foreach (var candidate in versions)
                    if (full.StartsWith(candidate, StringComparison.OrdinalIgnoreCase) && (best == null || candidate.Length > best.Length))
                        best = candidate;
                if (best != null)
                    return best;
                // Versions is sorted ascending, so the last candidate not after the input is kept.
                // With keys 2.3, 2.5 and 2.6, input "2.4" resolves to "2.3"; an input older than
                // every key, such as "1.0", falls through to versions[0].
                string? oldest = null;
                foreach (var candidate in versions)
                    if (CompareVersions(candidate, full) <= 0)
                        oldest = candidate;
                return oldest ?? versions[0];
            });
        }

        /// <summary>Numeric component-wise comparison of dot-separated versions ("2.10" is after "2.9").</summary>
        private static int CompareVersions(string a, string b)
        {
            var partsA = a.Split('.');
            var partsB = b.Split('.');
            for (var i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                // A missing or non-numeric part counts as 0, so "2.5" and "2.5.0" compare equal.
                var na = i < partsA.Length && int.TryParse(partsA[i], out var va) ? va : 0;
                var nb = i < partsB.Length && int.TryParse(partsB[i], out var vb) ? vb : 0;
                if (na != nb)
                    return na.CompareTo(nb);
            }
            return 0;
        }

        // Lines: "#..." comments, "VER|SEG|t1,t2,...".
        private static Dictionary<string, Dictionary<string, string[]>> Load()
        {
            // A missing resource throws here, and through the Lazy wrapper that exception reaches
            // Get and ResolveVersion, which turn it into null or the default version.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("HL7 field data types: resource not found: " + ResourceName);
            using var reader = new StreamReader(stream);
            var result = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);
            var versions = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank and '#' lines are skipped, as are lines with no version text before the
                // first bar or with no second bar.
                if (line.Length == 0 || line[0] == '#')
                    continue;
                var firstBar = line.IndexOf('|');
                if (firstBar <= 0)
                    continue;
                var secondBar = line.IndexOf('|', firstBar + 1);
                if (secondBar <= firstBar)
                    continue;
                // Example: "2.5|PID|SI,CX" gives version "2.5", segment "PID" and types ["SI",
                // "CX"], the first of which is PID-1. Types are not trimmed, and two commas in a
                // row leave an empty entry that Get reports as null.
                var version = line[..firstBar];
                var segment = line[(firstBar + 1)..secondBar];
                var types = line[(secondBar + 1)..].Split(',');
                if (!result.TryGetValue(version, out var version_))
                {
                    version_ = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                    result[version] = version_;
                    versions.Add(version);
                }
                // A repeated version and segment pair replaces the earlier line's types.
                version_[segment] = types;
            }
            // Versions is assigned only after sorting, so ResolveVersion sees the list in
            // ascending order.
            versions.Sort(static (a, b) => CompareVersions(a, b));
            Versions = versions;
            return result;
        }
    }
}
