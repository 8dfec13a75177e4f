/*
 * Holds grouped search hits that cannot change after creation; the results object derives its best
 * hit and total count from the groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviRo;
public sealed record Hl7LookupHit(
    Hl7LookupGroup Group,
    Hl7LookupTarget Target,
    string Id,
    string Name,
    IReadOnlyList<string> Versions,
    string OpensIn,
    bool InSelectedVersion,
    string? OtherName = null,
    IReadOnlyList<string>? OtherNameVersions = null);

public sealed record Hl7LookupResultGroup(
    Hl7LookupGroup Group,
    IReadOnlyList<Hl7LookupHit> Hits);

public sealed class Hl7LookupResults
{
    /// <summary>
    /// Empty results with no groups and no exact hit, so Best is null and Count is 0.
    /// </summary>
    public static readonly Hl7LookupResults None = new(string.Empty, string.Empty, Array.Empty<Hl7LookupResultGroup>(), null);

    internal Hl7LookupResults(
        string query,
        string version,
        IReadOnlyList<Hl7LookupResultGroup> groups,
        Hl7LookupHit? exact)
    {
        Query = query;
        Version = version;
        Groups = groups;
        Exact = exact;
    }

    public string Query { get; }

    public string Version { get; }

    public IReadOnlyList<Hl7LookupResultGroup> Groups { get; }

    public Hl7LookupHit? Exact { get; }

    /// <summary>
    /// Without an exact match, the first hit of the first group is taken, so every group must hold
    /// at least one hit.
    /// </summary>
    public Hl7LookupHit? Best => Exact ?? (Groups.Count > 0 ? Groups[0].Hits[0] : null);

    /// <summary>
    /// Sums the hits across all groups; for example, groups of 3 and 2 hits give 5.
    /// </summary>
    public int Count => Groups.Sum(group => group.Hits.Count);
}
