/*
 * Builds a comparison report for two structure profiles. It pairs their message types and, within
 * each shared type, walks segments, fields, variants, components and subcomponents, emitting one
 * row per position in display order. Every judgement goes through CompareCounts, which weighs each
 * side's entries missing from the other and returns Same, NotCounted or Differs; Tally then turns
 * that verdict into a difference flag or a declined entry with its counts. Segments are first
 * paired, then ordered by a longest-common-subsequence merge of both sides' usual orders, and
 * order conflicts are found before rows are built. CountDescendants and CountDifferences read the
 * finished depth-first row list, so they run last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// Compares two structure profiles, one message type against another.
///
/// It weighs how rare a difference is, not only whether there is one. An entry missing
/// from the other side is not counted where it is carried by fewer than one in a hundred
/// of the messages on its own side. With whole-list judgement, an absence backed by too
/// few samples is not counted either. Every difference declined is kept with its
/// reason, so a presentation can explain it rather than recompute its threshold.
/// </summary>
public static partial class StructureComparer
{
	/// <summary>Fewer messages or carriers than this are too few to call an absence a difference.</summary>
	internal const int SmallCountLimit = 5;

	/// <summary>
	/// Compares two structure profiles, message type by message type.
	/// </summary>
	/// <param name="source">The source side.</param>
	/// <param name="compareTo">The side it is compared to.</param>
	/// <param name="wholeLists">
	/// Whether an absence backed by too few samples is declined rather than counted.
	/// </param>
	public static StructureCompareReport Compare(StructureProfile source, StructureProfile compareTo, bool wholeLists = false)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(compareTo);

		// Whole-list judgement needs more than one message on each side.
		wholeLists = wholeLists && source.MessageCount > 1 && compareTo.MessageCount > 1;

		// Types are visited in each profile's TypesByCount order, so the report lists shared types
		// first in the source's order, then source-only types, then compareTo-only types.
		var sourceTypes = source.TypesByCount.ToList();
		var compareToTypes = compareTo.TypesByCount.ToList();

		var types = new List<TypeComparison>();

		foreach (var sideType in sourceTypes)
		{
			// A type absent from the other side is left for the one-sided passes below.
			if (!compareTo.Types.TryGetValue(sideType.Key, out var other))
			{
				continue;
			}

			types.Add(CompareType(sideType, other, wholeLists));
		}

		foreach (var sideType in sourceTypes)
		{
			if (!compareTo.Types.ContainsKey(sideType.Key))
			{
				types.Add(OneSidedType(sideType, TypeSides.SourceOnly));
			}
		}

		foreach (var sideType in compareToTypes)
		{
			if (!source.Types.ContainsKey(sideType.Key))
			{
				types.Add(OneSidedType(sideType, TypeSides.CompareToOnly));
			}
		}

		return new StructureCompareReport
		{
			Source = DescribeSide(source),
			CompareTo = DescribeSide(compareTo),
			Types = types,
		};
	}

	/// <summary>
	/// Which side's absences are judged: both, or only one where a single message is
	/// compared with many.
	/// </summary>
	internal enum Judgement
	{
		/// <summary>
		/// Both sides' absences are judged; chosen when both sides have one message or both have
		/// more than one.
		/// </summary>
		SetsDiffer,
		/// <summary>
		/// Only the source's entries missing from compareTo are judged; chosen when the source
		/// alone has one message.
		/// </summary>
		SourceWithinCompareTo,
		/// <summary>
		/// Only compareTo's entries missing from the source are judged; chosen when compareTo alone
		/// has one message.
		/// </summary>
		CompareToWithinSource,
	}

	/// <summary>
	/// Whether the counts compared show a difference. <see cref="NotCounted"/> is a
	/// difference that was declined as rare or too thinly sampled; the presentation shows
	/// why it is not listed.
	/// </summary>
	internal enum Verdict : byte
	{
		/// <summary>
		/// The members rise in weight, and CompareCounts keeps the larger of the two sides'
		/// verdicts, so Differs on either side outweighs NotCounted, which outweighs Same.
		/// </summary>
		Same,
		NotCounted,
		Differs,
	}

	/// <summary>The verdict, and the counts that explain a declined difference.</summary>
	internal readonly record struct ComparisonResult(
		Verdict Verdict,
		int SourceRare = 0,
		int CompareToRare = 0,
		int SourceTooFew = 0,
		int CompareToTooFew = 0,
		int SourceOf = 0,
		int CompareToOf = 0)
	{
		/// <summary>
		/// Carries the declined counts into a NotCountedDifference of the given kind; the order
		/// argument is set only for declined order conflicts.
		/// </summary>
		internal NotCountedDifference ToNotCounted(DifferenceKinds kind, OrderConflict order = default) =>
			new(kind, SourceRare, CompareToRare, order, SourceTooFew, CompareToTooFew, SourceOf, CompareToOf);
	}

	/// <summary>One segment held for comparison on each side, and whether it was paired by its code alone.</summary>
	private sealed record SegmentPair(SegmentStats? Source, SegmentStats? CompareTo, bool Placement);

	/// <summary>
	/// Example: 1 source message against 40 gives SourceWithinCompareTo, so only what the single
	/// message holds and the 40 lack is judged; 1 against 1, or 3 against 40, gives SetsDiffer.
	/// </summary>
	internal static Judgement JudgeSetRelation(int sourceMessages, int compareToMessages)
	{
		if ((sourceMessages == 1) != (compareToMessages == 1))
		{
			return sourceMessages != 1 ? Judgement.CompareToWithinSource : Judgement.SourceWithinCompareTo;
		}

		return Judgement.SetsDiffer;
	}

	/// <summary>
	/// An entry is rare when it reaches fewer than one in a hundred of its side: 4 of 500 gives 400
	/// &lt; 500, rare; 5 of 500 gives 500, not rare. The long product keeps count times 100 from
	/// overflowing an int.
	/// </summary>
	internal static bool IsRare(int count, int size) => count * 100L < size;

	/// <summary>
	/// Decides whether a non-rare absence rests on too few samples to count. It returns true when
	/// the other side has fewer than SmallCountLimit holders, when the missing entries have fewer
	/// than SmallCountLimit carriers, or when the missing count scaled to the other side's total
	/// falls below SmallCountLimit.
	/// </summary>
	internal static bool HasTooFewSamples(long missing, long sideTotal, long otherTotal, int carriers, int otherHolders)
	{
		// Nothing missing, or an empty side, never counts as too few.
		if (missing <= 0 || sideTotal <= 0)
		{
			return false;
		}

		// With fewer than five holders on the other side, the absence is declined whatever this
		// side holds.
		if (otherHolders < SmallCountLimit)
		{
			return true;
		}

		// From here on, values at or above int.MaxValue give false, which also keeps the final
		// product of two values below int.MaxValue within a long.
		if (missing >= int.MaxValue)
		{
			return false;
		}

		if (carriers < SmallCountLimit)
		{
			return true;
		}

		if (sideTotal >= int.MaxValue || otherTotal >= int.MaxValue)
		{
			return false;
		}

		// Example: 2 missing of a side total of 100, against another total of 200, gives 400 <
		// 500, so the absence is too few (about 4 expected on the other side); 3 missing gives 600
		// and is not too few.
		return missing * otherTotal < SmallCountLimit * sideTotal;
	}

	/// <summary>
	/// Order conflicts recorded against one step: those that count, and those declined with their
	/// counts.
	/// </summary>
	private sealed class OrderFindings
	{
		internal System.Collections.Generic.List<OrderConflict> Counted { get; } = new();

		internal System.Collections.Generic.List<NotCountedDifference> NotCounted { get; } = new();
	}

	/// <summary>
	/// Everything a row judgement below a message type needs: both types, the current set relation,
	/// whole-list judgement and each side's reference schema. NarrowJudgement replaces Judgement
	/// for one segment's subtree by a with-expression.
	/// </summary>
	private sealed record ComparisonContext(
		MessageTypeStats Source,
		MessageTypeStats CompareTo,
		Judgement Judgement,
		bool WholeLists,
		ReferenceVersion? SourceSchema,
		ReferenceVersion? CompareSchema);

	/// <summary>
	/// The one judgement of two sets of counts, used by segments, repetitions, components and variants.
	/// </summary>
	/// <remarks>
	/// <paramref name="sourceHeld"/> and <paramref name="compareToHeld"/> give, per entry,
	/// how many holders it has; where given, an absent entry is weighed by those rather
	/// than by its full count. <paramref name="coveredBy"/> maps an entry to one that
	/// counts as present on the other side.
	/// </remarks>
	internal static ComparisonResult CompareCounts<TKey>(
		System.Collections.Generic.IReadOnlyDictionary<TKey, int> source,
		int sourceSize,
		System.Collections.Generic.IReadOnlyDictionary<TKey, int> compareTo,
		int compareToSize,
		Judgement judgement,
		bool wholeLists = false,
		System.Func<TKey, TKey>? coveredBy = null,
		long sourceTotal = 0, long compareToTotal = 0,
		System.Collections.Generic.IReadOnlyDictionary<TKey, int>? sourceHeld = null,
		System.Collections.Generic.IReadOnlyDictionary<TKey, int>? compareToHeld = null,
		int sourceHolders = 0, int compareToHolders = 0)
	{
		// A total left at zero or below is taken as the sum of the side's positive counts.
		if (sourceTotal <= 0)
		{
			sourceTotal = SumCounts(source);
		}

		if (compareToTotal <= 0)
		{
			compareToTotal = SumCounts(compareTo);
		}

		// Unspecified, an entry's reach is all there are.
		if (sourceHolders <= 0)
		{
			sourceHolders = sourceSize;
		}

		if (compareToHolders <= 0)
		{
			compareToHolders = compareToSize;
		}

		// Each side's entries missing from the other, judged unless the judgement excludes that side.
		var sourceJudgement = judgement == Judgement.CompareToWithinSource
			? default
			: JudgeOneSide(
				source, sourceSize, sourceTotal, sourceHeld, sourceHolders,
				compareTo, compareToTotal, compareToHolders, wholeLists, coveredBy);
		// A side excluded by the judgement keeps the default tuple, whose verdict is Same and
		// counts zero, so it never raises the combined verdict.
		var compareToJudgement = judgement == Judgement.SourceWithinCompareTo
			? default
			: JudgeOneSide(
				compareTo, compareToSize, compareToTotal, compareToHeld, compareToHolders,
				source, sourceTotal, sourceHolders, wholeLists, coveredBy);

		// Example: source Same and compareTo NotCounted give NotCounted; Differs on either side
		// gives Differs.
		var verdict = (Verdict)Math.Max((byte)sourceJudgement.Verdict, (byte)compareToJudgement.Verdict);

		// Counts are carried only for NotCounted, where they explain the decline; SourceOf and
		// CompareToOf receive the holder counts after their defaulting above.
		return verdict != Verdict.NotCounted
			? new ComparisonResult(verdict)
			: new ComparisonResult(
				verdict,
				sourceJudgement.Rare, compareToJudgement.Rare,
				sourceJudgement.TooFew, compareToJudgement.TooFew,
				sourceHolders, compareToHolders);
	}

	/// <summary>
	/// Negative counts are skipped, matching ContainsPositive, which treats them as absent.
	/// </summary>
	private static long SumCounts<TKey>(System.Collections.Generic.IReadOnlyDictionary<TKey, int> counts)
	{
		long total = 0;
		foreach (var count in counts.Values)
		{
			if (count > 0) total += count;
		}
		return total;
	}

	/// <summary>
	/// Judges one side's entries that the other side lacks. Each missing entry is either rare, and
	/// added to the rare total, or weighed, adding its count to the missing total and its holder
	/// claim to the carriers. Any weighed entry makes the side differ unless whole-list judgement
	/// finds too few samples. Example: a side of 200 messages whose key X, count 1, is missing
	/// elsewhere gives 100 &lt; 200, rare, so NotCounted with Rare 1 if nothing else is missing.
	/// </summary>
	private static (Verdict Verdict, int Rare, int TooFew) JudgeOneSide<TKey>(
		System.Collections.Generic.IReadOnlyDictionary<TKey, int> source,
		int sourceSize,
		long sourceTotal,
		System.Collections.Generic.IReadOnlyDictionary<TKey, int>? held,
		int sourceHolders,
		System.Collections.Generic.IReadOnlyDictionary<TKey, int> compareTo,
		long compareToTotal,
		int compareToHolders,
		bool wholeLists, System.Func<TKey, TKey>? coveredBy)
	{
		var rareTotal = 0;
		long claimedTooScarce = 0;
		long claimedCarriers = 0;
		foreach (var (key, count) in source)
		{
			// Entries with no positive count here, or with any positive count on the other side,
			// are not missing.
			if (count <= 0 || ContainsPositive(compareTo, key))
			{
				continue;
			}

			// A key the other side holds under its mapped form is not judged missing.
			if (coveredBy is not null)
			{
				var mapped = coveredBy(key);
				// A key that maps to itself has already been found absent, so only a different
				// mapped key can cover it.
				if (!System.Collections.Generic.EqualityComparer<TKey>.Default.Equals(mapped, key) && ContainsPositive(compareTo, mapped))
				{
					continue;
				}
			}

			// An absent entry is weighed by its holders where they are recorded, else by its count.
			var claim = held is not null && held.TryGetValue(key, out var heldCount) && heldCount > 0 ? System.Math.Min(heldCount, count) : count;

			// Rarity is judged on the claim, so a position filled 30 times but held by 2 of 500
			// messages counts as rare: 200 < 500.
			if (IsRare(claim, sourceSize))
			{
				rareTotal += claim;
				continue;
			}

			// The missing total uses full counts, which HasTooFewSamples scales against sideTotal,
			// while carriers use the holder claims.
			claimedTooScarce += count;
			claimedCarriers += claim;
		}

		// No more carriers than the side has holders.
		var carriers = (int)Math.Min(claimedCarriers, Math.Max(sourceHolders, 1));

		// Without whole-list judgement a weighed absence always differs; with it, HasTooFewSamples
		// can decline it to NotCounted along with any rare entries. The cap above also keeps the
		// carriers cast within int.
		if (claimedTooScarce > 0)
		{
			if (!wholeLists || !HasTooFewSamples(claimedTooScarce, sourceTotal, compareToTotal, carriers, compareToHolders))
			{
				return (Verdict.Differs, 0, 0);
			}
		}

		// Carriers are reported as TooFew whenever the result is NotCounted; with only rare
		// entries they are zero.
		return rareTotal <= 0 && claimedTooScarce <= 0
			? (Verdict.Same, 0, 0)
			: (Verdict.NotCounted, rareTotal, carriers);
	}

	/// <summary>
	/// Counts a difference into its kinds, or sets it aside with the reason it was declined.
	/// </summary>
	private static void Tally(ComparisonResult judged, DifferenceKinds kind, ref DifferenceKinds differences, System.Collections.Generic.List<NotCountedDifference> notCounted)
	{
		// Differs sets the kind's flag and NotCounted records the declined counts; Same leaves
		// both untouched.
		if (judged.Verdict == Verdict.Differs)
		{
			differences |= kind;
			return;
		}

		if (judged.Verdict == Verdict.NotCounted)
		{
			notCounted.Add(judged.ToNotCounted(kind));
		}
	}

	/// <summary>
	/// A TextNumber entry missing from the other side is covered when that side holds Text. A Text
	/// entry gets no cover from TextNumber, since it maps to itself.
	/// </summary>
	private static ValueFormatClass NormalizeFormat(ValueFormatClass shape) => shape == ValueFormatClass.TextNumber ? ValueFormatClass.Text : shape;

	/// <summary>
	/// Builds one shared type's comparison: envelope flags first, then segment pairing, display
	/// order and order conflicts. Rows are then added step by step, followed by an
	/// unrecognised-lines row if either side has any. The subtree tallies and totals come last,
	/// since they need the finished row list.
	/// </summary>
	private static TypeComparison CompareType(MessageTypeStats source, MessageTypeStats compareTo, bool wholeLists)
	{
		// The set relation comes from this type's message counts, not the whole profiles'.
		var judgement = JudgeSetRelation(source.MessageCount, compareTo.MessageCount);

		var sourceEnvelope = Envelope(source);
		var compareToEnvelope = Envelope(compareTo);

		var envelope = EnvelopeDifference.None;

		// Version and encoding always compare without whole-list judgement, so any non-rare
		// absence there differs; only the message structure may be declined for too few samples.
		if (Differs(VersionCounts(source), VersionCounts(compareTo), false))
		{
			envelope |= EnvelopeDifference.Version;
		}

		if (Differs(EncodingCounts(source), EncodingCounts(compareTo), false))
		{
			envelope |= EnvelopeDifference.EncodingCharacters;
		}

		if (Differs(StructureCounts(source), StructureCounts(compareTo), wholeLists))
		{
			envelope |= EnvelopeDifference.MessageStructure;
		}

		// Steps are identified by their index in this list; order, conflicts and rows all refer to
		// those indices.
		var steps = PairSegments(source, compareTo);
		var order = OrderSteps(source, compareTo, steps);
		var sourceReadAs = ReadAsVersion(source);
		var compareToReadAs = ReadAsVersion(compareTo);
		// Each side's schema is looked up from its most common read-as version; a null schema
		// makes HasModelledDataType return false for that side.
		var reliability = new ComparisonContext(source, compareTo, judgement, wholeLists,
			MessageStructureCache.GetVersion(sourceReadAs.Value),
			MessageStructureCache.GetVersion(compareToReadAs.Value));
		// Conflicts are keyed by step index, the later step of each conflicting pair in display
		// order.
		var orderConflicts = FindOrderConflicts(source, compareTo, steps, order, judgement, wholeLists);

		var rows = new System.Collections.Generic.List<StructureDiffRow>();
		var sequence = new System.Collections.Generic.List<SequenceSlot>();
		// Rows follow the display order, each segment row followed depth-first by its field,
		// variant and component rows, which CountDescendants relies on.
		foreach (var index in order)
		{
			var step = steps[index];
			sequence.Add(ToSequenceSlot(step, source, compareTo));
			AddSegmentRows(step, orderConflicts.TryGetValue(index, out var indexedOrder) ? indexedOrder : null, reliability, rows);
		}

		// The unrecognised-lines row is added only when a side has such messages, and after all
		// segments.
		if (source.MessagesWithUnrecognisedLines > 0 || compareTo.MessagesWithUnrecognisedLines > 0)
		{
			rows.Add(UnrecognisedLinesRow(source, compareTo, judgement, wholeLists));
		}

		// Runs only after every row is added, since it scans the rows that follow each row.
		CountDescendants(rows);

		return new TypeComparison
		{
			Sides = TypeSides.Both,
			SourceType = source.Key,
			CompareToType = compareTo.Key,
			SourceMessages = source.MessageCount,
			CompareToMessages = compareTo.MessageCount,
			SourceReadAs = sourceReadAs,
			CompareToReadAs = compareToReadAs,
			Modelled = (source.Rules?.IsModelled ?? true) && (compareTo.Rules?.IsModelled ?? true),
			SourceEnvelope = sourceEnvelope,
			CompareToEnvelope = compareToEnvelope,
			Envelope = envelope,
			Sequence = sequence,
			Rows = rows,
			Counts = CountDifferences(rows),
			WholeLists = wholeLists,
		};

		// Local helper that judges envelope counts against whole-message counts with this type's
		// judgement. Only Differs raises a flag, so declined envelope differences are dropped.
		bool Differs<TKey>(System.Collections.Generic.Dictionary<TKey, int> sourceCounts, System.Collections.Generic.Dictionary<TKey, int> compareToCounts, bool whole)
			where TKey : notnull =>
			CompareCounts(sourceCounts, source.MessageCount, compareToCounts, compareTo.MessageCount, judgement, whole).Verdict == Verdict.Differs;
	}

	/// <summary>
	/// A type found on one side only gets its counts, read-as version and envelope on that side,
	/// and no rows.
	/// </summary>
	private static TypeComparison OneSidedType(MessageTypeStats type, TypeSides sides) => new()
	{
		Sides = sides,
		SourceType = sides == TypeSides.SourceOnly ? type.Key : default,
		CompareToType = sides == TypeSides.CompareToOnly ? type.Key : default,
		SourceMessages = sides == TypeSides.SourceOnly ? type.MessageCount : 0,
		CompareToMessages = sides == TypeSides.CompareToOnly ? type.MessageCount : 0,
		SourceReadAs = sides == TypeSides.SourceOnly ? ReadAsVersion(type) : default,
		CompareToReadAs = sides == TypeSides.CompareToOnly ? ReadAsVersion(type) : default,
		SourceEnvelope = sides == TypeSides.SourceOnly ? Envelope(type) : null,
		CompareToEnvelope = sides == TypeSides.CompareToOnly ? Envelope(type) : null,
	};

	/// <summary>
	/// Builds the steps in a fixed order: segments sharing a key, in source order; then code-only
	/// pairs marked as placement; then unpaired source-only and compareTo-only segments. Example: a
	/// single source-only key of code X against a single compareTo-only key of code X pair up; two
	/// source-only keys of code X pair with nothing.
	/// </summary>
	private static System.Collections.Generic.List<SegmentPair> PairSegments(MessageTypeStats source, MessageTypeStats compareTo)
	{
		// Segments present on both sides pair by key.
		var steps = new System.Collections.Generic.List<SegmentPair>();
		foreach (var edge in source.KeysInOrder)
		{
			if (compareTo.Segments.TryGetValue(edge, out var sink))
			{
				steps.Add(new SegmentPair(source.Segments[edge], sink, false));
			}
		}

		// A one-sided segment pairs with a one-sided segment of the same code on the other
		// side when each is the only one of its code.
		var sourceOnly = source.KeysInOrder.Where(key => !compareTo.Segments.ContainsKey(key)).ToList();
		var compareToOnly = compareTo.KeysInOrder.Where(key => !source.Segments.ContainsKey(key)).ToList();
		var paired = new System.Collections.Generic.HashSet<SegmentKey>();
		foreach (var sourceKey in sourceOnly)
		{
			// Each side must hold exactly one one-sided key of this code; otherwise the segments
			// stay unpaired.
			var sourceMatches = sourceOnly.Count(key => key.Code == sourceKey.Code);
			var counterparts = compareToOnly.Where(key => key.Code == sourceKey.Code).ToList();
			if (sourceMatches == 1 && counterparts.Count == 1)
			{
				steps.Add(new SegmentPair(source.Segments[sourceKey], compareTo.Segments[counterparts[0]], true));
				// Paired keys are kept out of the one-sided steps added below.
				paired.Add(sourceKey);
				paired.Add(counterparts[0]);
			}
		}

		foreach (var sourceKey in sourceOnly)
		{
			if (!paired.Contains(sourceKey))
			{
				steps.Add(new SegmentPair(source.Segments[sourceKey], null, false));
			}
		}
		foreach (var compareToKey in compareToOnly)
		{
			if (!paired.Contains(compareToKey))
			{
				steps.Add(new SegmentPair(null, compareTo.Segments[compareToKey], false));
			}
		}

		return steps;
	}

	/// <summary>
	/// Merges the two sides' usual segment orders into one display order of step indices. A
	/// longest-common-subsequence table aligns them, the walk places aligned steps once, and
	/// anything left is appended in step order.
	/// </summary>
	private static System.Collections.Generic.List<int> OrderSteps(
		MessageTypeStats source,
		MessageTypeStats compareTo,
		System.Collections.Generic.List<SegmentPair> steps)
	{
		// Maps each segment's Id on each side to its step index; SegmentOrder translates through
		// these maps.
		var sourceIndex = new System.Collections.Generic.Dictionary<int, int>();
		var compareToIndex = new System.Collections.Generic.Dictionary<int, int>();
		for (var i = 0; i < steps.Count; i++)
		{
			if (steps[i].Source is { } sourceDefinition)
			{
				sourceIndex[sourceDefinition.Id] = i;
			}
			if (steps[i].CompareTo is { } compareToDefinition)
			{
				compareToIndex[compareToDefinition.Id] = i;
			}
		}

		var sourceOrder = SegmentOrder(source, sourceIndex);
		var compareToOrder = SegmentOrder(compareTo, compareToIndex);
		// table[i, j] holds the length of the longest common subsequence of sourceOrder from i and
		// compareToOrder from j. The extra row and column stay zero as the empty-suffix base.
		var table = new int[sourceOrder.Count + 1, compareToOrder.Count + 1];
		for (var i = sourceOrder.Count - 1; i >= 0; i--)
		{
			for (var j = compareToOrder.Count - 1; j >= 0; j--)
			{
				// Example: source order [0, 1, 2] and compareTo order [0, 2, 1] give table[0, 0] =
				// 2, since two steps can be kept in both orders.
				table[i, j] = sourceOrder[i] == compareToOrder[j]
					? table[i + 1, j + 1] + 1
					: Math.Max(table[i + 1, j], table[i, j + 1]);
			}
		}

		var order = new System.Collections.Generic.List<int>();
		var placed = new System.Collections.Generic.HashSet<int>();
		void place(int index)
		{
			if (placed.Add(index))
			{
				order.Add(index);
			}
		}

		var a = 0;
		var b = 0;
		while (a < sourceOrder.Count || b < compareToOrder.Count)
		{
			// Matching steps are placed and both walks advance.
			if (a < sourceOrder.Count && b < compareToOrder.Count && sourceOrder[a] == compareToOrder[b])
			{
				place(sourceOrder[a]);
				a++;
				b++;
			}
			else if (b >= compareToOrder.Count || a < sourceOrder.Count && table[a + 1, b] >= table[a, b + 1])
			{
				// Otherwise the source step is taken when skipping it keeps the common length at
				// least as long, or when the compareTo order is used up; ties favour the source.
				place(sourceOrder[a]);
				a++;
			}
			else
			{
				// A compareTo step that also holds a source segment is skipped here and placed
				// where the source walk reaches it; only compareTo-only steps are placed from this
				// side.
				if (steps[compareToOrder[b]].Source is null)
				{
					place(compareToOrder[b]);
				}
				b++;
			}
		}

		// Steps the walks did not reach are appended in list order; placed keeps every index to a
		// single appearance.
		for (var i = 0; i < steps.Count; i++)
		{
			place(i);
		}

		return order;
	}

	/// <summary>
	/// Returns one side's segment positions in a typical order, translated to step indices.
	/// Positions from 0 to KeysInOrder.Count - 1 that are not in the most frequent set are inserted
	/// one at a time.
	/// </summary>
	private static System.Collections.Generic.List<int> SegmentOrder(
		MessageTypeStats type,
		System.Collections.Generic.Dictionary<int, int> indexBySegmentInstance)
	{
		// Starting from the most frequent set, each other segment goes after the last one
		// seen before it.
		var existing = type.Order.MostFrequentSet().ToList();
		var known = new System.Collections.Generic.HashSet<int>(existing);
		for (var i = 0; i < type.KeysInOrder.Count; i++)
		{
			if (!known.Add(i))
			{
				continue;
			}

			// Example: existing [0, 2, 3], with pairs (0, 1) and (2, 1) recorded, gives insertAt 2
			// and [0, 2, 1, 3]; with no pair recorded, position 1 goes to the front.
			var insertAt = 0;
			for (var j = 0; j < existing.Count; j++)
			{
				if (type.Order.ContainsPair(existing[j], i))
				{
					insertAt = j + 1;
				}
			}

			existing.Insert(insertAt, i);
		}

		// Positions with no entry in the map are dropped.
		return existing.Where(indexBySegmentInstance.ContainsKey).Select(index => indexBySegmentInstance[index]).ToList();
	}

	/// <summary>
	/// Checks every pair of steps held on both sides, in display order, for segments seen in
	/// differing order. Each pair is judged by how many messages show each order, and a conflict is
	/// filed under the later step of the pair. The number of pairs grows with the square of the
	/// shared segments.
	/// </summary>
	private static System.Collections.Generic.Dictionary<int, OrderFindings> FindOrderConflicts(
		MessageTypeStats source,
		MessageTypeStats compareTo,
		System.Collections.Generic.List<SegmentPair> steps,
		System.Collections.Generic.List<int> orderedSteps,
		Judgement judgement,
		bool wholeLists)
	{
		var conflicts = new System.Collections.Generic.Dictionary<int, OrderFindings>();
		var common = orderedSteps.Where(position => steps[position] is { Source: not null, CompareTo: not null }).ToList();
		// With fewer than two shared segments no pair exists.
		if (common.Count < 2)
		{
			return conflicts;
		}

		var sourceEdges = source.Order.CountPairs();
		var compareToEdges = compareTo.Order.CountPairs();
		for (var a = 0; a < common.Count; a++)
		{
			for (var b = a + 1; b < common.Count; b++)
			{
				var first = steps[common[a]];
				var second = steps[common[b]];
				// Each side reports which orders it has seen for the pair, by ContainsPair each
				// way, with the later step's segment passed first.
				var sourceSeen = GetOrderSeen(source.Order, second.Source!.Id, first.Source!.Id);
				var compareToSeen = GetOrderSeen(compareTo.Order, second.CompareTo!.Id, first.CompareTo!.Id);
				// A pair that either side has never seen in either order gives no evidence and is
				// skipped.
				if (sourceSeen == OrderSeen.None || compareToSeen == OrderSeen.None)
				{
					continue;
				}

				// The counts of each order are compared as entries, so an order seen on one side
				// only is weighed like any missing entry.
				var verdict = CompareCounts(
					OrderCounts(sourceEdges, second.Source!.Id, first.Source!.Id), source.MessageCount,
					OrderCounts(compareToEdges, second.CompareTo!.Id, first.CompareTo!.Id), compareTo.MessageCount,
					judgement,
					wholeLists);
				if (verdict.Verdict == Verdict.Same)
				{
					continue;
				}

				if (!conflicts.TryGetValue(common[b], out var order))
				{
					conflicts[common[b]] = order = new OrderFindings();
				}

				// The conflict names the earlier step's source segment with both sides' seen
				// flags.
				var conflict = new OrderConflict(first.Source!.Key, sourceSeen, compareToSeen);
				if (verdict.Verdict == Verdict.Differs)
				{
					order.Counted.Add(conflict);
				}
				else
				{
					order.NotCounted.Add(verdict.ToNotCounted(DifferenceKinds.Order, conflict));
				}
			}
		}

		return conflicts;
	}

	/// <summary>The sequence slot a step fills, with each side's presence, optionality and repetition.</summary>
	private static SequenceSlot ToSequenceSlot(SegmentPair slot, MessageTypeStats source, MessageTypeStats compareTo) => new()
	{
		SourceKey = slot.Source?.Key ?? default,
		CompareToKey = slot.CompareTo?.Key ?? default,
		InSource = slot.Source is not null,
		InCompareTo = slot.CompareTo is not null,
		SourceOptional = slot.Source is not null && slot.Source.MessagesWith < source.MessageCount,
		CompareToOptional = slot.CompareTo is not null && slot.CompareTo.MessagesWith < compareTo.MessageCount,
		SourceRepeats = slot.Source is not null && slot.Source.CountPerMessage.Keys.Any(instances => instances > 1),
		CompareToRepeats = slot.CompareTo is not null && slot.CompareTo.CountPerMessage.Keys.Any(instances => instances > 1),
	};

	/// <summary>
	/// Adds the segment row for one step and, when both sides hold it, a subtree of field rows.
	/// Presence uses the type-wide judgement, while repetitions and everything below use the
	/// context that NarrowJudgement may restrict.
	/// </summary>
	private static void AddSegmentRows(
		SegmentPair step,
		OrderFindings? order,
		ComparisonContext r,
		System.Collections.Generic.List<StructureDiffRow> rows)
	{
		var source = r.Source;
		var compareTo = r.CompareTo;
		// A one-sided step shows its one key on both sides, so both paths and segment columns are
		// filled.
		var segmentStep = step.Source?.Key ?? step.CompareTo!.Key;
		var segmentStep2 = step.CompareTo?.Key ?? step.Source!.Key;
		// Presence compares the messages with the segment against those without it on each side.
		var verdict = CompareCounts(
			PresenceCounts(step.Source, source.MessageCount), source.MessageCount,
			PresenceCounts(step.CompareTo, compareTo.MessageCount), compareTo.MessageCount,
			r.Judgement,
			r.WholeLists);
		var reliability = step.Source is not null && step.CompareTo is not null
			? NarrowJudgement(step.Source, step.CompareTo, r)
			: r;
		var differences = DifferenceKinds.None;
		var notCounted = new System.Collections.Generic.List<NotCountedDifference>();
		if (step.Source is null)
		{
			// Example: a compareTo-only segment in 3 of 500 messages gives [true] = 3, rare since
			// 300 < 500, so OnlyInCompareTo is declined rather than flagged.
			Tally(verdict, DifferenceKinds.OnlyInCompareTo, ref differences, notCounted);
		}
		else if (step.CompareTo is null)
		{
			Tally(verdict, DifferenceKinds.OnlyInSource, ref differences, notCounted);
		}
		else
		{
			// Placement is judged only for steps paired by code alone.
			if (step.Placement)
			{
				Tally(JudgePlacement(step.Source, step.CompareTo, r), DifferenceKinds.Placement, ref differences, notCounted);
			}
			Tally(verdict, DifferenceKinds.Presence, ref differences, notCounted);
			Tally(
				CompareRepetitions(
					step.Source.CountPerMessage, step.CompareTo.CountPerMessage,
					reliability,
					sourceHolders: step.Source.MessagesWith, compareToHolders: step.CompareTo.MessagesWith),
				DifferenceKinds.Repetitions, ref differences, notCounted);
			// Counted order conflicts set the flag directly; declined ones join the row's declined
			// list.
			if (order?.Counted is { Count: > 0 })
			{
				differences |= DifferenceKinds.Order;
			}
			if (order is not null)
			{
				notCounted.AddRange(order.NotCounted);
			}
		}

		System.Collections.Generic.IReadOnlyList<OrderConflict>? counted = order?.Counted;
		rows.Add(new StructureDiffRow
		{
			Level = RowLevel.Segment,
			Depth = 0,
			SourceSegment = segmentStep,
			CompareToSegment = segmentStep2,
			SourcePath = new PositionPath(source.Key, segmentStep),
			CompareToPath = new PositionPath(compareTo.Key, segmentStep2),
			Source = SegmentCell(step.Source, source),
			CompareTo = SegmentCell(step.CompareTo, compareTo),
			Differences = differences,
			OrderConflicts = counted ?? Array.Empty<OrderConflict>(),
			NotCounted = notCounted,
		});
		// Below a one-sided segment there is nothing to compare, so it gets no field rows.
		if (step.Source is null || step.CompareTo is null)
		{
			return;
		}

		var fields = Math.Max(step.Source.Fields.Count, step.CompareTo.Fields.Count);
		// Field numbering starts at 1, so index 0 is never compared, and a position absent from
		// both sides is skipped.
		for (var field = 1; field < fields; field++)
		{
			var sourceField = field < step.Source.Fields.Count ? step.Source.Fields[field] : null;
			var compareToField = field < step.CompareTo.Fields.Count ? step.CompareTo.Fields[field] : null;
			if (sourceField is null && compareToField is null)
			{
				continue;
			}

			var sourcePath = new PositionPath(source.Key, segmentStep, field);
			var compareToPath = new PositionPath(compareTo.Key, segmentStep2, field);
			// Field rows measure states against segment instances and weigh holders by the
			// messages carrying the segment.
			AddNodeRows(
				RowLevel.Field, 1,
				sourceField, compareToField,
				step.Source.Instances, step.CompareTo.Instances, step.Source.MessagesWith, step.CompareTo.MessagesWith,
				step.Source.FirstInstances, step.CompareTo.FirstInstances,
				sourcePath, compareToPath, reliability, rows);
		}
	}

	private static ComparisonContext NarrowJudgement(SegmentStats source, SegmentStats compareTo, ComparisonContext r)
	{
		// Where the segment is rare on exactly one side, only the other side's absences are judged below it.
		if (r.Judgement != Judgement.SetsDiffer)
		{
			// A one-message side has already fixed the relation, so it is kept.
			return r;
		}

		// Example: a segment in 3 of 1000 source messages but 400 of 500 compareTo messages is
		// rare on the source side only. Only the source's absences are then judged below it, and
		// entries that compareTo holds but the source lacks go unjudged.
		var sourceRare = IsRare(source.MessagesWith, r.Source.MessageCount);
		var compareToRare = IsRare(compareTo.MessagesWith, r.CompareTo.MessageCount);
		if (sourceRare == compareToRare)
		{
			return r;
		}

		return r with { Judgement = sourceRare ? Judgement.SourceWithinCompareTo : Judgement.CompareToWithinSource };
	}

	/// <summary>
	/// The two keys differ, since the segments were paired by code alone, so each entry is missing
	/// from the other side and the verdict rests on how many messages carry each. Example: 2 of 400
	/// source messages make the source entry rare, while 300 of 300 compareTo messages make that
	/// side differ.
	/// </summary>
	private static ComparisonResult JudgePlacement(SegmentStats source, SegmentStats compareTo, ComparisonContext r) =>
		// Each side's segment key, weighed by the messages that carry it.
		CompareCounts(
			new Dictionary<SegmentKey, int> { [source.Key] = source.MessagesWith }, r.Source.MessageCount,
			new Dictionary<SegmentKey, int> { [compareTo.Key] = compareTo.MessagesWith }, r.CompareTo.MessageCount,
			r.Judgement,
			r.WholeLists,
			sourceTotal: r.Source.MessageCount,
			compareToTotal: r.CompareTo.MessageCount);

	/// <summary>
	/// Adds one row for a field, variant, component or subcomponent and then, when both sides hold
	/// it, descends. States, data types, formats and repetitions are judged into the row's flags;
	/// variant rows skip states and types. Sizes for rarity are always the whole message counts,
	/// while holders come from the caller.
	/// </summary>
	private static void AddNodeRows(
		RowLevel level,
		int depth,
		FieldStats? sourceNode,
		FieldStats? compareToNode,
		int sourceInstances,
		int compareToInstances,
		int sourceHolding,
		int compareToHolding,
		NumberedSampleList sourceFirst,
		NumberedSampleList compareToFirst,
		PositionPath sourcePath,
		PositionPath compareToPath,
		ComparisonContext r,
		System.Collections.Generic.List<StructureDiffRow> rows)
	{
		var differences = DifferenceKinds.None;
		var notCounted = new System.Collections.Generic.List<NotCountedDifference>();
		var sourceSize = r.Source.MessageCount;
		var compareToSize = r.CompareTo.MessageCount;

		// States compare populated, null and no-data instance counts, weighed by the messages in
		// each state.
		if (level != RowLevel.Variant)
		{
			Tally(
				CompareCounts(
					StateCounts(sourceNode, sourceInstances), sourceSize,
					StateCounts(compareToNode, compareToInstances), compareToSize,
					r.Judgement,
					r.WholeLists,
					sourceHeld: StateMessageCounts(sourceNode, sourceHolding),
					compareToHeld: StateMessageCounts(compareToNode, compareToHolding),
					sourceHolders: sourceHolding,
					compareToHolders: compareToHolding),
				DifferenceKinds.States, ref differences, notCounted);
		}

		if (level != RowLevel.Variant)
		{
			var sourceTypes = sourceNode?.Types;
			if (sourceTypes is { Count: > 0 })
			{
				var compareToTypes = compareToNode?.Types;
				// Data types and formats are judged only when both sides record some; a side with
				// none gives no verdict here.
				if (compareToTypes is { Count: > 0 })
				{
					Tally(
						CompareCounts(
							sourceTypes, sourceSize, compareToTypes, compareToSize,
							r.Judgement, r.WholeLists,
							sourceHeld: sourceNode!.TypeMessages.ToDictionary(),
							compareToHeld: compareToNode!.TypeMessages.ToDictionary(),
							sourceHolders: sourceNode.PopulatedMessages,
							compareToHolders: compareToNode.PopulatedMessages), DifferenceKinds.DataType, ref differences, notCounted);
				}
			}
		}

		var sourceFormats = sourceNode?.Formats;
		if (sourceFormats is { Count: > 0 })
		{
			var compareToFormats = compareToNode?.Formats;
			if (compareToFormats is { Count: > 0 })
			{
				Tally(
					CompareCounts(
						sourceFormats, sourceSize, compareToFormats, compareToSize,
						r.Judgement, r.WholeLists, coveredBy: NormalizeFormat,
						sourceHeld: sourceNode!.FormatMessages.ToDictionary(),
						compareToHeld: compareToNode!.FormatMessages.ToDictionary(),
						sourceHolders: sourceNode.PopulatedMessages,
						compareToHolders: compareToNode.PopulatedMessages), DifferenceKinds.Format, ref differences, notCounted);
			}
		}

		var sourceRepetitions = sourceNode?.Repetitions;
		if (sourceRepetitions is { Count: > 0 })
		{
			var compareToRepetitions = compareToNode?.Repetitions;
			if (compareToRepetitions is { Count: > 0 })
			{
				// Repetitions compare once against repeated, weighed by the messages in each.
				Tally(
					CompareRepetitions(sourceRepetitions, compareToRepetitions, r,
						sourceHeld: RepeatMessageCounts(sourceNode!),
						compareToHeld: RepeatMessageCounts(compareToNode!),
						sourceHolders: sourceNode!.PopulatedMessages,
						compareToHolders: compareToNode!.PopulatedMessages), DifferenceKinds.Repetitions, ref differences, notCounted);
			}
		}

		// A row is added even when a side lacks the node; that side's cell then holds only no-data
		// samples.
		rows.Add(new StructureDiffRow
		{
			Level = level,
			Depth = depth,
			SourceSegment = sourcePath.Segment,
			CompareToSegment = compareToPath.Segment,
			Field = sourcePath.Field,
			Variant = sourcePath.Variant,
			Component = sourcePath.Component,
			SubComponent = sourcePath.SubComponent,
			SourcePath = sourcePath,
			CompareToPath = compareToPath,
			Source = NodeCell(sourceNode, sourceInstances, sourceFirst),
			CompareTo = NodeCell(compareToNode, compareToInstances, compareToFirst),
			Differences = differences,
			NotCounted = notCounted,
		});

		// Descent needs the node on both sides.
		if (sourceNode is null || compareToNode is null)
		{
			return;
		}

		// A field with variants on either side continues through variant rows instead of its own
		// children.
		if (level == RowLevel.Field && (sourceNode.Variants is not null || compareToNode.Variants is not null))
		{
			AddVariantRows(depth, sourceNode, compareToNode, sourcePath, compareToPath, r, rows);
			return;
		}

		// Descent stops at subcomponents and where a side never has child instances.
		if (sourceNode.ChildInstances == 0 || compareToNode.ChildInstances == 0 || level == RowLevel.SubComponent)
		{
			return;
		}

		if (!ShouldDescend(sourceNode, compareToNode, r))
		{
			return;
		}

		// Fields and variants descend to components, and components to subcomponents.
		var childLevel = level == RowLevel.Component ? RowLevel.SubComponent : RowLevel.Component;
		var children = Math.Max(sourceNode.Children?.Count ?? 0, compareToNode.Children?.Count ?? 0);
		// Child numbering starts at 1, as fields do.
		for (var child = 1; child < children; child++)
		{
			var sourceChild = sourceNode.Children is not null && child < sourceNode.Children.Count ? sourceNode.Children[child] : null;
			var compareToChild = compareToNode.Children is not null && child < compareToNode.Children.Count ? compareToNode.Children[child] : null;
			if (sourceChild is null && compareToChild is null)
			{
				continue;
			}

			var childSourcePath = childLevel == RowLevel.Component ? sourcePath with { Component = child, } : sourcePath with { SubComponent = child, };
			var childCompareToPath = childLevel == RowLevel.Component ? compareToPath with { Component = child, } : compareToPath with { SubComponent = child, };
			// Children take the parent's child instance and message counts as their sizes and
			// holders.
			AddNodeRows(
				childLevel, depth + 1,
				sourceChild, compareToChild,
				sourceNode.ChildInstances, compareToNode.ChildInstances, sourceNode.ChildInstanceMessages, compareToNode.ChildInstanceMessages,
				sourceNode.FirstChildInstances, compareToNode.FirstChildInstances,
				childSourcePath, childCompareToPath, r, rows);
		}
	}

	/// <summary>
	/// Adds a row for each data-type variant of a field, taken from the union of both sides and
	/// sorted ordinally by code value so the order is stable. A shared variant recurses through
	/// AddNodeRows. A one-sided variant gets a single row, judged here by rarity and, with
	/// whole-list judgement, by sample size.
	/// </summary>
	private static void AddVariantRows(
		int depth,
		FieldStats sourceNode,
		FieldStats compareToNode,
		PositionPath sourcePath,
		PositionPath compareToPath,
		ComparisonContext r,
		System.Collections.Generic.List<StructureDiffRow> rows)
	{
		var variants = new System.Collections.Generic.List<DataTypeCode>();
		foreach (var key in sourceNode.Variants?.Keys ?? System.Linq.Enumerable.Empty<DataTypeCode>())
		{
			if (!variants.Contains(key))
			{
				variants.Add(key);
			}
		}

		foreach (var key in compareToNode.Variants?.Keys ?? System.Linq.Enumerable.Empty<DataTypeCode>())
		{
			if (!variants.Contains(key))
			{
				variants.Add(key);
			}
		}
		variants.Sort(static (first, second) => string.CompareOrdinal(first.Value, second.Value));

		foreach (var variant in variants)
		{
			var sourceVariant = sourceNode.Variants is not null && sourceNode.Variants.TryGetValue(variant, out var outSource) ? outSource : null;
			var compareToVariant = compareToNode.Variants is not null && compareToNode.Variants.TryGetValue(variant, out var outCompareTo) ? outCompareTo : null;
			var childSourcePath = sourcePath with { Variant = variant, };
			var childCompareToPath = compareToPath with { Variant = variant, };

			if (sourceVariant is null || compareToVariant is null)
			{
				var kind = sourceVariant is null ? DifferenceKinds.OnlyInCompareTo : DifferenceKinds.OnlyInSource;
				var holdingSide = sourceVariant ?? compareToVariant!;
				var populated = holdingSide.Populated;
				var populatedMessages = holdingSide.PopulatedMessages;
				var holdingNode = sourceVariant is not null ? sourceNode : compareToNode;
				var otherNode = sourceVariant is not null ? compareToNode : sourceNode;
				var messages = sourceVariant is null ? r.CompareTo.MessageCount : r.Source.MessageCount;
				// A variant is judged unless the judgement excludes the side holding it, as
				// CompareCounts excludes that side's absences.
				var judged = r.Judgement != (sourceVariant is null ? Judgement.SourceWithinCompareTo : Judgement.CompareToWithinSource);
				// Example: a source-only variant in 4 of 600 source messages gives 400 < 600,
				// rare.
				var rare = judged && IsRare(populatedMessages, messages);

				// With whole-list judgement, a variant the other side holds none of is weighed
				// against the other side's types where both record them, else by its samples.
				var tooFew = false;
				if (judged && !rare && r.WholeLists)
				{
					var holdingTypes = holdingNode.Types;
					var otherTypes = otherNode.Types;
					// The type list is judged with whole-list judgement on, and any verdict short
					// of Differs marks the variant too few.
					tooFew = holdingTypes is { Count: > 0 } && holdingTypes.ContainsKey(variant) && otherTypes is { Count: > 0 }
						? JudgeOneSide(
							holdingTypes, messages, SumCounts(holdingTypes), holdingNode.TypeMessages.ToDictionary(), holdingNode.PopulatedMessages,
							otherTypes, SumCounts(otherTypes), otherNode.PopulatedMessages, true, null).Verdict != Verdict.Differs
						: HasTooFewSamples(populated, holdingNode.Populated, otherNode.Populated, populatedMessages, otherNode.PopulatedMessages);
				}

				var differs = judged && !rare && !tooFew;

				// The declined counts are the holding side's populated messages.
				// CountsAsDifference keeps this row out of CountDescendants and CountDifferences.
				rows.Add(new StructureDiffRow
				{
					Level = RowLevel.Variant,
					Depth = depth + 1,
					SourceSegment = sourcePath.Segment,
					CompareToSegment = compareToPath.Segment,
					Field = sourcePath.Field,
					Variant = variant,
					SourcePath = childSourcePath,
					CompareToPath = childCompareToPath,
					Source = sourceVariant is null ? null : NodeCell(sourceVariant, sourceNode.Populated, sourceNode.FirstChildInstances),
					CompareTo = compareToVariant is null ? null : NodeCell(compareToVariant, compareToNode.Populated, compareToNode.FirstChildInstances),
					Differences = differs ? kind : DifferenceKinds.None,
					CountsAsDifference = false,
					NotCounted = rare || tooFew
						? new[]
						{
							new ComparisonResult(
								Verdict.NotCounted,
								SourceRare: rare && sourceVariant is not null ? populatedMessages : 0,
								CompareToRare: rare && sourceVariant is null ? populatedMessages : 0,
								SourceTooFew: tooFew && sourceVariant is not null ? populatedMessages : 0,
								CompareToTooFew: tooFew && sourceVariant is null ? populatedMessages : 0,
								SourceOf: sourceNode.PopulatedMessages, CompareToOf: compareToNode.PopulatedMessages).ToNotCounted(kind),
						}
						: Array.Empty<NotCountedDifference>(),
				});

				continue;
			}

			// A variant on both sides is compared in full, with the field's populated counts as
			// sizes.
			AddNodeRows(
				RowLevel.Variant, depth + 1,
				sourceVariant, compareToVariant,
				sourceNode.Populated, compareToNode.Populated,
				sourceNode.PopulatedMessages, compareToNode.PopulatedMessages,
				sourceNode.FirstChildInstances, compareToNode.FirstChildInstances,
				childSourcePath, childCompareToPath, r, rows);
		}
	}

	/// <summary>
	/// Decides whether a node's children get rows. It always descends when either side has a child
	/// past the first, and never when either side records the type that Resources2.StringTable.Kn()
	/// names. Otherwise it descends when either side's most common type is composite in its schema.
	/// </summary>
	private static bool ShouldDescend(FieldStats node, FieldStats other, ComparisonContext r)
	{
		if (node.MaxLastChild >= 2 || other.MaxLastChild >= 2)
		{
			return true;
		}

		if (HasTypedValues(node) || HasTypedValues(other))
		{
			return false;
		}

		return HasModelledDataType(node, r.SourceSchema) || HasModelledDataType(other, r.CompareSchema);
	}

	/// <summary>
	/// The row for lines that matched no segment, judged as a segment's presence is.
	/// </summary>
	private static StructureDiffRow UnrecognisedLinesRow(MessageTypeStats source, MessageTypeStats compareTo, Judgement judgement, bool wholeLists)
	{
		// Messages with and without unrecognised lines compare as a segment's presence does.
		var verdict = CompareCounts(
			HoldingCounts(source.MessagesWithUnrecognisedLines, source.MessageCount), source.MessageCount,
			HoldingCounts(compareTo.MessagesWithUnrecognisedLines, compareTo.MessageCount), compareTo.MessageCount,
			judgement,
			wholeLists);
		var differences = DifferenceKinds.None;
		var notCounted = new System.Collections.Generic.List<NotCountedDifference>();
		Tally(verdict, DifferenceKinds.UnrecognisedLines, ref differences, notCounted);

		return new StructureDiffRow
		{
			Level = RowLevel.UnrecognisedLines,
			Depth = 0,
			Source = new SideCell { Instances = source.MessageCount, MessagesWith = source.MessagesWithUnrecognisedLines, SegmentInstances = source.UnrecognisedLines, PopulatedSamples = source.UnrecognisedSamples.Items.ToArray(), },
			CompareTo = new SideCell { Instances = compareTo.MessageCount, MessagesWith = compareTo.MessagesWithUnrecognisedLines, SegmentInstances = compareTo.UnrecognisedLines, PopulatedSamples = compareTo.UnrecognisedSamples.Items.ToArray(), },
			Differences = differences,
			NotCounted = notCounted,
		};
	}

	/// <summary>
	/// How many difference-carrying rows each row holds beneath it, and whether it has any.
	/// </summary>
	private static void CountDescendants(System.Collections.Generic.List<StructureDiffRow> rows)
	{
		// Rows come in depth-first order, so a row's descendants are the run after it with greater
		// depth, ending at the next segment row. Example: a field at depth 1, then components at
		// depths 2 and 2, then the next field at depth 1 gives the first field a run of two.
		for (var i = 0; i < rows.Count; i++)
		{
			var row = rows[i];
			var count = 0;
			var next = i + 1;
			while (next < rows.Count && (rows[next].Depth > row.Depth && rows[next].Level != RowLevel.Segment))
			{
				if (rows[next].HasOwnDifference && rows[next].CountsAsDifference)
				{
					count++;
				}

				next++;
			}

			row.DescendantDifferences = count;
			// HasChildren is set whenever the run is non-empty, whether or not any of it differs.
			row.HasChildren = next > i + 1;
		}
	}

	/// <summary>
	/// Notes are counted on every row, but differences only on rows that differ and count as
	/// differences. Variants are tallied as fields, and unrecognised lines as segments.
	/// </summary>
	private static DifferenceCounts CountDifferences(System.Collections.Generic.List<StructureDiffRow> rows)
	{
		var segments = 0;
		var fields = 0;
		var components = 0;
		var subComponents = 0;
		var sourceNotes = 0;
		var compareToNotes = 0;
		foreach (var row in rows)
		{
			if (row.Source?.Notes.Any ?? false)
			{
				sourceNotes++;
			}

			if (row.CompareTo?.Notes.Any ?? false)
			{
				compareToNotes++;
			}

			if (!row.HasOwnDifference || !row.CountsAsDifference)
			{
				continue;
			}

			switch (row.Level)
			{
				case RowLevel.Segment:
				case RowLevel.UnrecognisedLines:
					segments++;
					break;

				case RowLevel.Field:
				case RowLevel.Variant:
					fields++;
					break;

				case RowLevel.Component:
					components++;
					break;

				case RowLevel.SubComponent:
					subComponents++;
					break;
			}
		}

		return new DifferenceCounts
		{
			Segments = segments,
			Fields = fields,
			Components = components,
			SubComponents = subComponents,
			SourceNotes = sourceNotes,
			CompareToNotes = compareToNotes,
		};
	}

	/// <summary>
	/// An absent segment holds zero messages, so everything falls to [false].
	/// </summary>
	private static System.Collections.Generic.Dictionary<bool, int> PresenceCounts(SegmentStats? segment, int size) => HoldingCounts(segment?.MessagesWith ?? 0, size);

	/// <summary>
	/// Example: 30 of 100 gives [true] = 30 and [false] = 70; a holding above size floors [false]
	/// at 0.
	/// </summary>
	private static System.Collections.Generic.Dictionary<bool, int> HoldingCounts(int holding, int size) => new()
	{
		[true] = holding,
		[false] = Math.Max(0, size - holding),
	};

	/// <summary>
	/// Example: 50 instances with 30 populated and 5 null give NoData 15; an absent node gives all
	/// 50 as NoData.
	/// </summary>
	private static System.Collections.Generic.Dictionary<PositionState, int> StateCounts(FieldStats? node, int size)
	{
		var populated = node?.Populated ?? 0;
		var nulled = node?.Null ?? 0;
		return new System.Collections.Generic.Dictionary<PositionState, int>
		{
			[PositionState.Populated] = populated,
			[PositionState.Null] = nulled,
			[PositionState.NoData] = Math.Max(0, size - populated - nulled),
		};
	}

	/// <summary>
	/// An absent node puts every holding message under NoData, matching StateCounts.
	/// </summary>
	private static System.Collections.Generic.Dictionary<PositionState, int> StateMessageCounts(FieldStats? node, int size) => new()
	{
		[PositionState.Populated] = node?.PopulatedMessages ?? 0,
		[PositionState.Null] = node?.NullMessages ?? 0,
		[PositionState.NoData] = node?.NoDataMessages ?? size,
	};

	private static System.Collections.Generic.Dictionary<bool, int> RepeatMessageCounts(FieldStats value) => new()
	{
		[false] = value.OnceMessages,
		[true] = value.RepeatsMessages,
	};

	/// <summary>
	/// Example for one message each: source {2: 1} against compareTo {3: 1} leaves 2 missing on the
	/// other side, and 100 is not below 1, so it differs. With more messages, SplitRepeats first
	/// reduces each side to once and repeated.
	/// </summary>
	private static ComparisonResult CompareRepetitions(System.Collections.Generic.Dictionary<int, int> source, System.Collections.Generic.Dictionary<int, int> compareTo, ComparisonContext r,
		System.Collections.Generic.Dictionary<bool, int>? sourceHeld = null, System.Collections.Generic.Dictionary<bool, int>? compareToHeld = null,
		int sourceHolders = 0, int compareToHolders = 0)
	{
		// A single message on each side compares its exact counts; otherwise only whether
		// a position repeats is compared.
		if (r.Source.MessageCount == 1 && r.CompareTo.MessageCount == 1)
		{
			// The exact comparison uses SetsDiffer and a size of 1 for each side, and ignores the
			// holders.
			return CompareCounts(
				source, 1, compareTo, 1,
				Judgement.SetsDiffer, r.WholeLists);
		}

		return CompareCounts(
			SplitRepeats(source), r.Source.MessageCount,
			SplitRepeats(compareTo), r.CompareTo.MessageCount,
			r.Judgement,
			r.WholeLists,
			sourceHeld: sourceHeld,
			compareToHeld: compareToHeld,
			sourceHolders: sourceHolders,
			compareToHolders: compareToHolders);
	}

	/// <summary>
	/// Declared versions take rank 0, while rank 1 and rank 2 with a default code hold the
	/// not-declared and unrecognised counts. Those states are thus entries of their own that can't
	/// collide with a declared code, and a zero count there is treated as absent.
	/// </summary>
	private static System.Collections.Generic.Dictionary<(int Rank, VersionCode Version), int> VersionCounts(MessageTypeStats type)
	{
		var distinct = type.DeclaredVersions.ToDictionary(entry => (0, entry.Key), entry => entry.Value);
		distinct[(1, default)] = type.VersionNotDeclared;
		distinct[(2, default)] = type.VersionUnrecognised;
		return distinct;
	}

	/// <summary>
	/// Encodings have no not-declared entry, only the unrecognised one at rank 2.
	/// </summary>
	private static System.Collections.Generic.Dictionary<(int Rank, EncodingCode Encoding), int> EncodingCounts(MessageTypeStats type)
	{
		var forms = type.Encodings.ToDictionary(entry => (0, entry.Key), entry => entry.Value);
		forms[(2, default)] = type.EncodingUnrecognised;
		return forms;
	}

	/// <summary>
	/// Uses the same ranking as VersionCounts, for structure codes.
	/// </summary>
	private static System.Collections.Generic.Dictionary<(int Rank, StructureCode Code), int> StructureCounts(MessageTypeStats type)
	{
		var structures = type.Structures.ToDictionary(static entry => (0, entry.Key), static entry => entry.Value);
		structures[(1, default)] = type.StructureNotDeclared;
		structures[(2, default)] = type.StructureUnrecognised;
		return structures;
	}

	/// <summary>
	/// An absent segment's cell shows the type's message count and the first messages as no-data
	/// samples.
	/// </summary>
	private static SideCell SegmentCell(SegmentStats? segment, MessageTypeStats type)
	{
		if (segment is null)
		{
			return new SideCell
			{
				Instances = type.MessageCount,
				NoDataSamples = type.FirstMessages.Items.Select(static item => item.Item2).ToArray(),
			};
		}

		// A MinLastField of int.MaxValue is shown as 0.
		return new SideCell
		{
			Instances = type.MessageCount,
			Populated = segment.MessagesWith,
			MessagesWith = segment.MessagesWith,
			SegmentInstances = segment.Instances,
			CountPerMessage = ToCountsOf(segment.CountPerMessage),
			MinLastField = segment.MinLastField == int.MaxValue ? 0 : segment.MinLastField,
			MaxLastField = segment.MaxLastField,
			PopulatedSamples = segment.With.Items.ToArray(),
			NoDataSamples = segment.Without.Items.ToArray(),
		};
	}

	/// <summary>
	/// An absent node's cell falls back to the first instances the caller gives as no-data samples.
	/// </summary>
	private static SideCell NodeCell(FieldStats? node, int size, NumberedSampleList first)
	{
		if (node is null)
		{
			return new SideCell
			{
				Instances = size,
				NoDataSamples = first.Items.Select(static item => item.Item2).ToArray(),
			};
		}

		return new SideCell
		{
			Instances = size,
			Populated = node.Populated,
			Null = node.Null,
			Repetitions = node.Repetitions is not null ? ToCountsOf(node.Repetitions) : System.Array.Empty<CountOf<int>>(),
			Types = node.Types is not null ? ToCountsOf(node.Types) : System.Array.Empty<CountOf<DataTypeCode>>(),
			Formats = node.Formats is not null ? ToCountsOf(node.Formats) : System.Array.Empty<CountOf<ValueFormatClass>>(),
			MaxLastChild = node.MaxLastChild,
			Notes = new StandardNotes(node.PastLastField, node.PastLastComponent,
				node.RepeatsWhereOneAllowed, node.LongerThanDefined),
			PopulatedSamples = node.PopulatedSamples.Items.ToArray(),
			NullSamples = node.NullSamples.Items.ToArray(),
			NoDataSamples = node.NoDataSamples.Items.ToArray(),
		};
	}

	/// <summary>Each tallied value with its count, the most counted first.</summary>
	private static CountOf<T>[] ToCountsOf<T>(System.Collections.Generic.Dictionary<T, int> counts) where T : notnull
		=> counts.OrderByDescending(static entry => entry.Value).Select(static entry => new CountOf<T>(entry.Key, entry.Value)).ToArray();

	/// <summary>
	/// ReadAs lists versions by descending count.
	/// </summary>
	private static EnvelopeFacts Envelope(MessageTypeStats type) => new()
	{
		DeclaredVersions = ToCountsOf(type.DeclaredVersions),
		VersionNotDeclared = type.VersionNotDeclared,
		VersionUnrecognised = type.VersionUnrecognised,
		ReadAs = type.ReadAsVersions.OrderByDescending(static entry => entry.Value).Select(static entry => new CountOf<VersionCode>(VersionCode.Create(entry.Key), entry.Value)).ToArray(),
		Encodings = ToCountsOf(type.Encodings),
		EncodingUnrecognised = type.EncodingUnrecognised,
		Structures = ToCountsOf(type.Structures),
		StructureNotDeclared = type.StructureNotDeclared,
		StructureUnrecognised = type.StructureUnrecognised,
		MessagesWithUnrecognisedLines = type.MessagesWithUnrecognisedLines,
		UnrecognisedLines = type.UnrecognisedLines,
		UnrecognisedSamples = type.UnrecognisedSamples.Items.ToArray(),
	};

	/// <summary>
	/// Picks the most common read-as version, breaking ties by ordinal key so the choice is stable.
	/// With none recorded, the version from Resources2.StringTable.Ie() is used.
	/// </summary>
	private static VersionCode ReadAsVersion(MessageTypeStats type) => type.ReadAsVersions.Count > 0
		? VersionCode.Create(type.ReadAsVersions.OrderByDescending(static entry => entry.Value).ThenBy(static entry => entry.Key, System.StringComparer.Ordinal).First().Key)
		: VersionCode.Create(Resources2.StringTable.Ie());

	private static SideFacts DescribeSide(StructureProfile profile) => new()
	{
		Messages = profile.MessageCount,
		MessagesWithoutMsh = profile.MessagesWithoutMsh,
		MessagesUnreadable = profile.MessagesUnreadable,
		WithoutMshSamples = profile.WithoutMsh.Items.ToArray(),
		Types = profile.TypesByCount.Select(static type => new CountOf<MessageTypeKey>(type.Key, type.MessageCount)).ToArray(),
	};

	/// <summary>
	/// Zero or negative counts are treated as absent throughout the judgements.
	/// </summary>
	internal static bool ContainsPositive<TKey>(System.Collections.Generic.IReadOnlyDictionary<TKey, int> keys, TKey key)
	{
		return keys.TryGetValue(key, out var count) && count > 0;
	}

	/// <summary>
	/// Before is set when ContainsPair holds in the given order and After when it holds reversed;
	/// both may be set.
	/// </summary>
	internal static OrderSeen GetOrderSeen(CoOccurrenceIndex order, int first, int second) =>
		(order.ContainsPair(first, second) ? OrderSeen.Before : OrderSeen.None) | (order.ContainsPair(second, first) ? OrderSeen.After : OrderSeen.None);

	/// <summary>
	/// Looks up each order's count in the CountPairs map by PairKey, giving zero where none is
	/// recorded.
	/// </summary>
	internal static System.Collections.Generic.Dictionary<OrderSeen, int> OrderCounts(System.Collections.Generic.Dictionary<long, int> edge, int source, int compareTo) => new()
	{
		[OrderSeen.Before] = edge.TryGetValue(CoOccurrenceIndex.PairKey(source, compareTo), out var before) ? before : 0,
		[OrderSeen.After] = edge.TryGetValue(CoOccurrenceIndex.PairKey(compareTo, source), out var after) ? after : 0,
	};

	internal static bool HasTypedValues(FieldStats node)
	{
		var types = node.Types;
		return types is not null && types.Keys.Any(static type => type.Value == Resources2.StringTable.Kn());
	}

	/// <summary>
	/// Ties for the most common type keep the dictionary's enumeration order, since
	/// OrderByDescending is stable.
	/// </summary>
	internal static bool HasModelledDataType(FieldStats node, ReferenceVersion? schema)
	{
		if (schema is null || node.Types is not { Count: > 0, } types)
		{
			return false;
		}

		// The node's most common type decides whether its reference definition is composite.
		var routineType = types.OrderByDescending(static entry => entry.Value).First().Key;
		return schema.GetDataTypeByName(routineType.Value) is { Kind: 'C' or 'G', };
	}

	/// <summary>
	/// Example: {1: 40, 2: 5, 3: 2} gives {false: 40, true: 7}; an empty input gives an empty
	/// result.
	/// </summary>
	internal static System.Collections.Generic.Dictionary<bool, int> SplitRepeats(System.Collections.Generic.Dictionary<int, int> shares)
	{
		var totals = new System.Collections.Generic.Dictionary<bool, int>();
		foreach (var (occurrences, count) in shares)
		{
			totals[occurrences > 1] = totals.TryGetValue(occurrences > 1, out var existing) ? existing + count : count;
		}

		return totals;
	}
}
