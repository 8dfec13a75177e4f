/*
 * Records each distinct key set under a 128-bit hash, counts repeats, and derives key pairs from
 * it. AddSet feeds Pairs with every pair, _frequency with counts and vectors for at most
 * MaxStoredSets sets, and _overflowPairs with pairs from sets arriving after the cap. CountPairs
 * and MostFrequentSet then read _frequency and _overflowPairs. Pair keys depend on key order, so
 * reversed keys form a different pair.
 */
namespace ApiPayloads;

/// <summary>
/// Compact index of key pairs that occur together within recorded key sets.
///
/// Each 64-bit entry encodes a pair of keys as (FirstKey &lt;&lt; 32) | SecondKey.
/// </summary>
internal sealed class CoOccurrenceIndex
{
    /// <summary>
    /// Cap on the number of distinct key sets stored.
    /// Once reached, signatures already in <see cref="_frequency"/> still
    /// accumulate frequency, but no new signature is admitted.
    /// </summary>
    internal const int MaxStoredSets = 1000;

    /// <summary>
    /// Every hash ever passed to AddSet, admitted or not, so a set refused at the cap does not add
    /// its pairs twice.
    /// </summary>
    private readonly HashSet<(ulong H1, ulong H2)> _signatures = [];

    /// <summary>
    /// Per-signature state: occurrence count + the original key vector.
    /// Keyed by a 128-bit hash of the key set.
    /// </summary>
    private readonly Dictionary<(ulong H1, ulong H2), (int Freq, int[] Vector)>
        _frequency = [];

    /// <summary>
    /// Pairs from a key set whose signature could not be admitted because
    /// <see cref="_frequency"/> was already at <see cref="MaxStoredSets"/>. These pairs are
    /// pinned at <c>int.MaxValue</c> by <see cref="CountPairs"/>.
    /// </summary>
    private readonly HashSet<long> _overflowPairs = [];

    /// <summary>
    /// Union of pairs from every distinct set, whether or not it was admitted.
    /// </summary>
    internal HashSet<long> Pairs { get; } = [];

    /// <summary>
    /// Records one key set. A set already seen only increases its frequency.
    /// </summary>
    internal void AddSet(IReadOnlyList<int> criticalKeys)
    {
        var hash = Hash(criticalKeys);

        // A stored set only gains frequency because its pairs were added when it was first seen.
        if (_frequency.TryGetValue(hash, out var existing))
        {
            _frequency[hash] = (existing.Freq + 1, existing.Vector);
            return;
        }

        // Only a set refused admission earlier gets here, and it is then ignored entirely.
        if (!_signatures.Add(hash))
            return;

        // Decided once before the loop so all pairs of one set are treated alike. A set of n keys
        // yields n(n-1)/2 pairs, so 3 keys give 3.
        var allowAdmission = _frequency.Count < MaxStoredSets;
        for (int i = 0; i < criticalKeys.Count; i++)
            for (int j = i + 1; j < criticalKeys.Count; j++)
            {
                var pairKey = PairKey(criticalKeys[i], criticalKeys[j]);
                Pairs.Add(pairKey);
                if (!allowAdmission)
                    _overflowPairs.Add(pairKey);
            }

        if (allowAdmission)
            _frequency[hash] = (1, [..criticalKeys]);
    }

    /// <summary>Pair membership probe (O(1)).</summary>
    internal bool ContainsPair(int a, int b) => Pairs.Contains(PairKey(a, b));

    internal Dictionary<long, int> CountPairs()
    {
        var edges = new Dictionary<long, int>();

        foreach (var (freq, vector) in _frequency.Values)
            for (var i = 0; i < vector.Length; i++)
                for (var j = i + 1; j < vector.Length; j++)
                {
                    var key = PairKey(vector[i], vector[j]);
                    // Counts add up across sets: [1,2] seen 3 times and [1,2,3] seen twice give
                    // pair (1,2) a count of 5.
                    edges[key] = edges.TryGetValue(key, out var e) ? e + freq : freq;
                }

        // Replaces any summed count, so an overflow pair that is also in a stored set still ends
        // at int.MaxValue.
        foreach (var pair in _overflowPairs)
            edges[pair] = int.MaxValue;

        return edges;
    }

    /// <summary>
    /// The uint cast stops sign extension, so b fills only the low 32 bits; PairKey(3,5) is
    /// 3·2^32+5 = 12884901893.
    /// </summary>
    internal static long PairKey(int a, int b) =>
        ((long)a << 32) | (uint)b;

    /// <summary>
    /// 128-bit FNV-1a style hash of a signature, built from two 64-bit variants.
    /// </summary>
    private static (ulong H1, ulong H2) Hash(IReadOnlyList<int> keys)
    {
        const ulong offset1 = 14695981039346656037UL;
        const ulong offset2 = 11400713719811571110UL;
        const ulong prime = 1099511628211UL;

        ulong h1 = offset1;
        ulong h2 = offset2;

        foreach (var k in keys)
        {
            h1 = (h1 ^ (uint)k) * prime;
            h2 = (h2 ^ unchecked((uint)(k * 2654435761L)))
                * prime;
        }

        // Mixes the key count into the second half of the hash.
        return (h1, (h2 << 1) ^ (ulong)keys.Count);
    }

    /// <summary>
    /// The most frequent stored key set; ties go to the longer set.
    /// </summary>
    internal int[] MostFrequentSet()
    {
        // An empty index returns an empty array, because First would throw on no elements.
        if (_frequency.Count == 0) return [];

        return _frequency.Values
            .OrderByDescending(v => v.Freq)
            .ThenByDescending(v => v.Vector.Length)
            .First()
            .Vector;
    }
}
