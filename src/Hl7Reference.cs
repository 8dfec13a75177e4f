/*
 * Gives the program one static entry point to the bundled HL7 reference data. Four shared catalogs
 * are each parsed from an embedded resource on first use. Per-version views are built from those
 * catalogs by ReferenceLoader.BuildVersion and cached in Loaded. A version is identified by its
 * position in Versions, and cross-version answers arrive as bit masks that VersionsFromMask turns
 * into version strings. Every failure goes through OnFatal, so callers get false, null or an empty
 * list and never an exception.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// HL7 reference engine. Each version's reference view is built from the bundled resources
/// on first use and cached for the rest of the process.
/// </summary>
public static class Hl7Reference
{
    /// <summary>Default version when none is declared.</summary>
    public const string DefaultVersion = "2.5.1";

    private const string ResourcePrefix = "WelviRo.Hl7.Reference.";

    /// <summary>
    /// Set to 1 by the first OnFatal call and never reset, so the warning is written at most once
    /// per process.
    /// </summary>
    private static int _loadFailureLogged;

    /// <summary>Available versions.</summary>
    public static IReadOnlyList<string> Versions => KnownVersions;

    public static string ResolveVersion(string declared) => Hl7FieldDataTypes.ResolveVersion(declared);

    /// <summary>
    /// Keeps only the first failure's base-exception message, because OnFatal assigns with ??=.
    /// </summary>
    public static string? LoadError { get; private set; }

    /// <summary>
    /// Builds the view for the Ie() entry on a pool thread, so a UI caller can await the first
    /// expensive resource parse.
    /// </summary>
    public static Task<bool> EnsureLoadedAsync() =>
        Task.Run(() => TryGet(Resources2.UiStrings.Ie(), out _));

    /// <summary>
    /// An unrecognised version falls back to loading the Ie() entry, so the returned bool reports
    /// that fallback load.
    /// </summary>
    public static Task<bool> EnsureLoadedAsync(string version) =>
        Task.Run(() => FindVersionIndex(version) < 0
            ? TryGet(Resources2.UiStrings.Ie(), out _)
            : TryGet(version, out _));

    /// <summary>
    /// Versions load one after another on one pool thread; TryGet absorbs failures, so this task
    /// completes normally even if some views fail.
    /// </summary>
    public static Task WarmAllAsync() =>
        Task.Run(() =>
        {
            foreach (string version in Versions)
                TryGet(version, out _);
        });

    public static bool TryGet(string version, [NotNullWhen(true)] out Hl7RefVersion? view)
    {
        view = null;
        int index = FindVersionIndex(version);
        if (index < 0)
            return false;
        try
        {
            // GetOrAdd may race, but only one Lazy is stored and ExecutionAndPublication lets one
            // thread run BuildVersion; the shared catalogs are forced in its argument list.
            view = Loaded.GetOrAdd(version, key => new Lazy<Hl7RefVersion>(
                () => ReferenceLoader.BuildVersion(key, index, Spec.Value, TableData.Value, Links.Value, TypeData.Value),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value;
            return true;
        }
        catch (Exception ex)
        {
            // An ExecutionAndPublication Lazy caches a thrown exception, so the entry must be
            // dropped or every later call for this version would rethrow it.
            Loaded.TryRemove(version, out _);
            OnFatal(ex);
            return false;
        }
    }

    internal static IReadOnlyList<RefComponent>? LookupComponents(string typeCode, string version)
    {
        int index = FindVersionIndex(version);
        if (index < 0 || string.IsNullOrEmpty(typeCode))
            return null;
        try
        {
            return Spec.Value.GetComponents(typeCode, index);
        }
        catch (Exception ex)
        {
            OnFatal(ex);
            return null;
        }
    }

    internal static string? LookupComponentName(string code, int position, string version)
    {
        int index = FindVersionIndex(version);
        if (index < 0 || string.IsNullOrEmpty(code) || position < 1)
            return null;
        try
        {
            // Only this lookup upper-cases the code; the neighbouring lookups pass typeCode
            // unchanged.
            return Spec.Value.GetFieldTypeKey(code.ToUpperInvariant(), position, index);
        }
        catch (Exception ex)
        {
            OnFatal(ex);
            return null;
        }
    }

    internal static char? LookupTableSource(string typeCode, string version)
    {
        int index = FindVersionIndex(version);
        if (index < 0 || string.IsNullOrEmpty(typeCode))
            return null;
        try
        {
            return Spec.Value.GetTypeKind(typeCode, index);
        }
        catch (Exception ex)
        {
            OnFatal(ex);
            return null;
        }
    }

    public static IReadOnlyList<string> VersionsWithSegment(string code) =>
        SafeVersionsFromMask(() => Spec.Value.GetSegmentVersionMask(code));

    public static IReadOnlyList<string> VersionsWithField(string segment, int index) =>
        SafeVersionsFromMask(() => Spec.Value.GetFieldVersionMask(segment, index));

    public static IReadOnlyList<string> VersionsWithDataType(string codeOrKey) =>
        SafeVersionsFromMask(() => Spec.Value.GetTypeVersionMask(codeOrKey));

    public static IReadOnlyList<string> VersionsWithComponent(string codeOrKey, int index) =>
        SafeVersionsFromMask(() => Spec.Value.GetComponentVersionMask(codeOrKey, index));

    public static IReadOnlyList<string> VersionsWithStructure(string id) =>
        SafeVersionsFromMask(() => Spec.Value.GetStructureVersionMask(id));

    public static IReadOnlyList<string> VersionsWithEvent(string messageType, string eventCode) =>
        SafeVersionsFromMask(() => Spec.Value.GetEventVersionMask(messageType, eventCode)
                                   | Links.Value.GetEventVersionMask(messageType, eventCode));

    public static IReadOnlyList<string> VersionsWithTable(string number) =>
        SafeVersionsFromMask(() => TableData.Value.GetVersionMask(number));

    internal static int FindVersionIndex(string? version)
    {
        if (version == null)
            return -1;
        for (int i = 0; i < Versions.Count; i++)
        {
            if (string.Equals(Versions[i], version, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Bit i stands for Versions[i]: a mask of 5 (binary 101) yields Versions[0] and Versions[2].
    /// Bits at or above Versions.Count are ignored, and 0 gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> VersionsFromMask(int mask)
    {
        var result = new List<string>();
        for (int i = 0; i < Versions.Count; i++)
        {
            if ((mask & (1 << i)) != 0)
                result.Add(Versions[i]);
        }
        return result;
    }

    /// <summary>
    /// The mask comes as a delegate so that forcing the catalog Lazy and running the query both
    /// happen inside the try.
    /// </summary>
    private static IReadOnlyList<string> SafeVersionsFromMask(Func<int> mask)
    {
        try
        {
            return VersionsFromMask(mask());
        }
        catch (Exception ex)
        {
            OnFatal(ex);
            return Array.Empty<string>();
        }
    }

    private static void OnFatal(Exception ex)
    {
        // A failed reference never throws into the caller: record it and log once.
        LoadError ??= ex.GetBaseException().Message;
        // Exchange returns the previous value, so only the thread that swaps 0 to 1 logs, even
        // when several fail at once.
        if (Interlocked.Exchange(ref _loadFailureLogged, 1) == 0)
            AppLogger.Warn(Resources2.UiStrings.acm() + AppLogger.Describe(ex.GetBaseException()));
    }

    private static string ReadResource(string name)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources2.UiStrings.acN() + name)
            ?? throw new InvalidOperationException(Resources2.UiStrings.acn() + name + Resources2.UiStrings.acO());
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Order matters: a version's position here is the bit VersionsFromMask reads and the index
    /// handed to the catalogs and BuildVersion.
    /// </summary>
    private static readonly IReadOnlyList<string> KnownVersions = [
        Resources2.UiStrings.IG(), Resources2.UiStrings.Ig(), Resources2.UiStrings.IH(), Resources2.UiStrings.Ih(),
        Resources2.UiStrings.II(), Resources2.UiStrings.Ii(), Resources2.UiStrings.Ie(), Resources2.UiStrings.IJ(),
        Resources2.UiStrings.Ij(), Resources2.UiStrings.IK(), Resources2.UiStrings.Ik(), Resources2.UiStrings.IL(),
    ];

    /// <summary>
    /// Each catalog is parsed once and shared by all versions. Because ExecutionAndPublication
    /// caches a factory's exception, a catalog that fails keeps failing for the rest of the
    /// process, unlike the per-version views.
    /// </summary>
    private static readonly Lazy<ReferenceLoader.SpecCatalog> Spec = new(() => ReferenceLoader.SpecCatalog.Load(ReadResource(Resources2.UiStrings.Bck())), LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<ReferenceLoader.TableCatalog> TableData = new(() => ReferenceLoader.TableCatalog.Load(ReadResource(Resources2.UiStrings.BcL())), LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<ReferenceLoader.TableLinks> Links = new(() => ReferenceLoader.TableLinks.Load(ReadResource(Resources2.UiStrings.Bcl())), LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<ReferenceLoader.TypeIndex> TypeData = new(() => ReferenceLoader.TypeIndex.Load(ReadResource(Resources2.UiStrings.BcM())), LazyThreadSafetyMode.ExecutionAndPublication);

    // One lazily built view per version; a failed build is removed so a later call retries.
    private static readonly ConcurrentDictionary<string, Lazy<Hl7RefVersion>> Loaded = new(StringComparer.Ordinal);
}
