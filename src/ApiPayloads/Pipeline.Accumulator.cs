/*
 * Accumulates per-message-type, per-segment, per-field and per-component tallies as messages are
 * read in order, each keyed by an increasing message id. MessageTypeStats owns SegmentStats, which
 * own FieldStats, which can nest further FieldStats for components and datatype variants. Each
 * level counts both per instance and per message, and remembers the last message id it counted so
 * a message is counted once however many instances it holds. When a segment, field or component is
 * first seen late, its absence in earlier messages is rebuilt from the capped first-message and
 * first-instance sample lists. Callers must therefore register a message or instance before asking
 * for its children.
 */
using System;
using System.Collections.Generic;
using App.Diagnostics;
using WelviRo;

namespace ApiPayloads;

/// <summary>Tallies accumulated for one message type across the whole run.  Mutable;
/// owned by the analyser.</summary>
internal sealed class MessageTypeStats
{
	internal MessageTypeStats(MessageTypeKey key) { Key = key; }

	internal MessageTypeKey Key { get; }
	internal int MessageCount { get; set; }

	internal Dictionary<VersionCode, int> DeclaredVersions { get; } = new();
	internal int VersionNotDeclared { get; set; }
	internal int VersionUnrecognised { get; set; }

	/// <summary>
	/// Keys are compared ordinally, so case or culture never merges two version strings.
	/// </summary>
	internal Dictionary<string, int> ReadAsVersions { get; } =
		new(StringComparer.Ordinal);

	internal Dictionary<EncodingCode, int> Encodings { get; } = new();
	internal int EncodingUnrecognised { get; set; }

	internal Dictionary<StructureCode, int> Structures { get; } = new();
	internal int StructureNotDeclared { get; set; }
	internal int StructureUnrecognised { get; set; }

	internal int MessagesWithUnrecognisedLines { get; set; }
	internal int UnrecognisedLines { get; set; }
	internal SampleList UnrecognisedSamples { get; } = new();
	/// <summary>
	/// GetOrAddSegment replays these numbered samples to backfill absence, so only the first 20
	/// distinct messages can receive backfilled absence samples.
	/// </summary>
	internal NumberedSampleList FirstMessages { get; } = new();

	internal ReachabilityIndex? Rules { get; set; }

	internal Dictionary<SegmentKey, SegmentStats> Segments { get; } = new();
	/// <summary>
	/// First-seen order of segment keys; an entry's index equals that segment's SegmentStats.Id.
	/// </summary>
	internal List<SegmentKey> KeysInOrder { get; } = new();

	internal CoOccurrenceIndex Order { get; } = new();

	/// <summary>
	/// id is the current message id. An existing tally is returned unchanged, so the backfill runs
	/// only once per key.
	/// </summary>
	internal SegmentStats GetOrAddSegment(SegmentKey key, int id)
	{
		if (Segments.TryGetValue(key, out SegmentStats? existing))
		{
			return existing;
		}
		// The new tally's Id is the next free index in KeysInOrder; for example, the third
		// distinct segment gets 2.
		SegmentStats tally = new(key, KeysInOrder.Count);
		// A segment first seen late is backfilled as "absent" for every earlier
		// message.
		foreach ((int messageId, MessageRef message) in FirstMessages.Items)
		{
			// Strict less-than keeps the current message out of the absence samples, since the
			// segment occurs in it.
			if (messageId < id)
			{
				tally.Without.AddSample(message);
			}
		}
		Segments[key] = tally;
		KeysInOrder.Add(key);
		return tally;
	}
}

/// <summary>An insertion-ordered set of message references, capped so memory stays
/// bounded on arbitrarily large input.</summary>
internal sealed class SampleList
{
	/// <summary>
	/// NumberedSampleList also uses this cap.
	/// </summary>
	internal const int MaxSamples = 20;

	/// <summary>
	/// Allocated on the first add; until then Items is an empty array.
	/// </summary>
	private List<MessageRef>? _items;

	internal IReadOnlyList<MessageRef> Items => _items ?? (IReadOnlyList<MessageRef>)Array.Empty<MessageRef>();

	/// <summary>
	/// False before the first add and true once 20 samples are held; callers use it to stop
	/// collecting.
	/// </summary>
	internal bool IsFull => _items is not null && _items.Count >= MaxSamples;

	internal void AddSample(MessageRef message)
	{
		_items ??= new List<MessageRef>(4);
		// The cap is checked before the repeat test, so a full list ignores every further message.
		if (_items.Count >= MaxSamples)
		{
			return;
		}
		// Messages are read in order, so a repeat can only ever be the latest entry.
		if (_items.Count > 0 && _items[^1] == message)
		{
			return;
		}
		_items.Add(message);
	}
}

/// <summary>Numbered message references, oldest first, capped the same way.</summary>
internal sealed class NumberedSampleList
{
	private List<(int MessageId, MessageRef Message)>? _items;

	internal IReadOnlyList<(int MessageId, MessageRef Message)> Items =>
		_items ?? (IReadOnlyList<(int MessageId, MessageRef Message)>)Array.Empty<(int, MessageRef)>();

	internal void AddSample(int messageId, MessageRef message)
	{
		_items ??= new List<(int, MessageRef)>(4);
		if (_items.Count >= SampleList.MaxSamples)
		{
			return;
		}
		// Only the message is compared, so a later entry from the same message is dropped even
		// though its number differs. The kept number is therefore the lowest one for that message.
		if (_items.Count > 0 && _items[^1].Message == message)
		{
			return;
		}
		_items.Add((messageId, message));
	}
}

/// <summary>Tallies accumulated for one segment within one message type.</summary>
internal sealed class SegmentStats
{
	/// <summary>
	/// The message id of the latest instance; it changes only when a new message contributes an
	/// instance.
	/// </summary>
	private int _lastInstanceMessageId;
	/// <summary>
	/// The number of the first instance in that latest message. GetOrAddField uses it to tell
	/// whether the current message had earlier instances.
	/// </summary>
	private int _lastInstanceNumber;

	internal SegmentStats(SegmentKey key, int id)
	{
		Key = key;
		Id = id;
	}

	internal SegmentKey Key { get; }

	/// <summary>Position of this segment in <see cref="MessageTypeStats.KeysInOrder"/>,
	/// assigned once at <see cref="MessageTypeStats.GetOrAddSegment"/>.</summary>
	internal int Id { get; }

	/// <summary>Messages in which this segment occurs at least once.</summary>
	internal int MessagesWith { get; set; }

	/// <summary>Every structural instance of this segment.</summary>
	internal int Instances { get; private set; }
	/// <summary>
	/// Instance numbers start at 1 and run across all messages. For example, two instances in
	/// message 1 and one in message 2 are numbered 1, 2 and 3, leaving _lastInstanceNumber at 3.
	/// MessagesWith is not touched here.
	/// </summary>
	internal int AddInstance(MessageRef message, int id)
	{
		int instance = ++Instances;
		FirstInstances.AddSample(instance, message);
		if (_lastInstanceMessageId != id)
		{
			_lastInstanceMessageId = id;
			_lastInstanceNumber = instance;
		}
		return instance;
	}

	internal Dictionary<int, int> CountPerMessage { get; } = new();

	internal SampleList With { get; } = new();
	internal SampleList Without { get; } = new();
	internal NumberedSampleList FirstInstances { get; } = new();

	/// <summary>Indexed by the instance's 0-based field position.</summary>
	internal List<FieldStats?> Fields { get; } = new();

	/// <summary>How many of <see cref="Fields"/>'s entries are still collecting
	/// no-data samples.</summary>
	internal int FieldsCollectingNoData { get; set; }

	/// <summary>
	/// Starts at int.MaxValue so that any real field position compares lower.
	/// </summary>
	internal int MinLastField { get; set; } = int.MaxValue;

	internal int MaxLastField { get; set; }

	/// <summary>
	/// position is 0-based. id is the current instance number from AddInstance, not a message id.
	/// </summary>
	internal FieldStats GetOrAddField(int position, int id)
	{
		// Pads with nulls so the list can be indexed by position. Slots never seen stay null and
		// RecordMissingFields skips them.
		while (Fields.Count <= position)
		{
			Fields.Add(null);
		}

		FieldStats? existing = Fields[position];
		if (existing is not null)
		{
			return existing;
		}

		FieldStats tally = new();
		// Earlier instances among the numbered first-instance samples become absence samples.
		tally.RecordNoDataSamples(FirstInstances, id);
		// MessagesWith minus one leaves out the current message, which is expected to be counted
		// already. Example: MessagesWith 5, and the field is first seen in instance 7 of a message
		// whose first instance was 6. NoDataMessages is set to 4, then the current message is
		// added once, giving 5. Had the field appeared in instance 6, 0 is passed and the count
		// stays 4.
		tally.SetNoDataMessages(MessagesWith - 1,
			_lastInstanceNumber < id ? _lastInstanceMessageId : 0);
		// Only slots still short of 20 absence samples join the segment's running count.
		if (!tally.NoDataSamplesFull)
		{
			FieldsCollectingNoData++;
		}
		Fields[position] = tally;
		return tally;
	}

	/// <summary>
	/// Walks <see cref="Fields"/> and records the field as having no data for every
	/// field slot not seen in the given instance.
	/// </summary>
	internal void RecordMissingFields(int instanceId, MessageRef message, int id)
	{
		// LastSeen is compared with instanceId, so a slot counts as missing unless the caller
		// marked it in this instance. id is the message id, so NoDataMessages rises at most once
		// per message.
		foreach (FieldStats? tally in Fields)
		{
			if (tally is null || tally.LastSeen == instanceId)
			{
				continue;
			}
			tally.RecordNoData(id);
			if (!tally.NoDataSamplesFull)
			{
				tally.NoDataSamples.AddSample(message);
				if (tally.NoDataSamplesFull)
				{
					// This field slot just stopped wanting more absence samples, so
					// the segment's running count of still-collecting slots must
					// follow.
					FieldsCollectingNoData--;
				}
			}
		}
	}
}

/// <summary>
/// A counter that remembers only the first key it was given before switching to a
/// dictionary; for tallies that are almost always a single value.  Each key is
/// counted at most once per message.
/// </summary>
internal sealed class ValueCounter<T> where T : notnull
{
	/// <summary>
	/// A _firstCount of 0 means empty, so _firstKey is meaningful only when the count is positive.
	/// </summary>
	private T? _firstKey;
	private int _firstCount;
	private int _lastMessageId;
	/// <summary>
	/// Each value pairs the per-message count with the last message id that raised it.
	/// </summary>
	private Dictionary<T, (int Count, int LastMessageId)>? _overflow;

	/// <summary>
	/// Merges both stores into a new dictionary. The first key never also appears in _overflow,
	/// because Record always sends an equal key to the inline slot.
	/// </summary>
	internal Dictionary<T, int> ToDictionary()
	{
		Dictionary<T, int> result = new();
		if (_firstCount > 0)
		{
			result[_firstKey!] = _firstCount;
		}
		if (_overflow is not null)
		{
			foreach ((T key, (int count, _)) in _overflow)
			{
				result[key] = count;
			}
		}
		return result;
	}

	/// <summary>
	/// Example: Record(A,1), Record(A,1), Record(B,1) and Record(A,2) leave A at 2 and B at 1.
	/// </summary>
	internal void Record(T key, int messageId)
	{
		if (_firstCount == 0)
		{
			_firstKey = key;
			_firstCount = 1;
			_lastMessageId = messageId;
			return;
		}
		if (EqualityComparer<T>.Default.Equals(key, _firstKey!))
		{
			if (_lastMessageId != messageId)
			{
				_lastMessageId = messageId;
				_firstCount++;
			}
			return;
		}
		_overflow ??= new();
		if (_overflow.TryGetValue(key, out var entry))
		{
			if (entry.LastMessageId != messageId)
			{
				// Both the count and the remembered message id are replaced, so a second sighting
				// in the same message is ignored.
				_overflow[key] = (entry.Count + 1, messageId);
			}
		}
		else
		{
			_overflow[key] = (1, messageId);
		}
	}
}

/// <summary>Tallies accumulated for one field position within one segment tally.</summary>
internal sealed class FieldStats
{
	/// <summary>
	/// These fields hold the last message id each per-message tally counted, so each tally rises at
	/// most once per message. They start at 0.
	/// </summary>
	private int _lastPopulatedMessageId;
	private int _lastNullMessageId;
	private int _lastNoDataMessageId;
	private int _lastOnceMessageId;
	private int _lastRepeatsMessageId;
	private int _lastChildInstanceMessageId;
	private int _lastChildInstance;

	/// <summary>Every structural instance in which this field position had a populated
	/// value.</summary>
	internal int Populated { get; set; }

	/// <summary>Every structural instance in which this field position was present but
	/// empty.</summary>
	internal int Null { get; set; }

	/// <summary>Messages in which any structural instance of this field had a populated
	/// value.</summary>
	internal int PopulatedMessages
	{
		get;
		private set;
	}

	/// <summary>Messages in which some instance of this field was present but empty.</summary>
	internal int NullMessages
	{
		get;
		private set;
	}

	/// <summary>Messages in which some instance of this field had no data at all.</summary>
	internal int NoDataMessages
	{
		get;
		private set;
	}

	/// <summary>
	/// Counts messages per datatype, whereas Types counts every value.
	/// </summary>
	internal ValueCounter<DataTypeCode> TypeMessages { get; } = new();

	internal ValueCounter<ValueFormatClass> FormatMessages { get; } = new();

	/// <summary>Messages in which this field position appeared no more than once.</summary>
	internal int OnceMessages
	{
		get;
		private set;
	}

	/// <summary>Messages in which this field position appeared more than once.</summary>
	internal int RepeatsMessages
	{
		get;
		private set;
	}

	internal int ChildInstanceMessages
	{
		get;
		private set;
	}

	internal SampleList PopulatedSamples { get; } = new();

	internal SampleList NullSamples { get; } = new();

	internal SampleList NoDataSamples { get; } = new();

	/// <inheritdoc cref="SampleList.IsFull" />
	internal bool NoDataSamplesFull => NoDataSamples.IsFull;

	/// <summary>
	/// Starts at -1, so it never matches an instance number from AddInstance or AddChildInstance,
	/// which start at 1.
	/// </summary>
	internal int LastSeen { get; set; } = -1;

	internal bool HasExample { get; set; }

	/// <summary>Every datatype a value of this field appeared with across the run,
	/// counted per value.</summary>
	internal Dictionary<DataTypeCode, int>? Types { get; set; }

	internal Dictionary<ValueFormatClass, int>? Formats { get; set; }

	internal int PastLastField { get; set; }

	internal int PastLastComponent { get; set; }

	internal int RepeatsWhereOneAllowed { get; set; }

	internal int LongerThanDefined { get; set; }

	/// <summary>Every repetition count observed for this field across the instances.</summary>
	internal Dictionary<int, int>? Repetitions { get; set; }

	internal int ChildInstances { get; private set; }

	/// <summary>
	/// Mirrors SegmentStats.AddInstance for component instances, and also counts each message once
	/// in ChildInstanceMessages.
	/// </summary>
	internal int AddChildInstance(MessageRef message, int id)
	{
		int instance = ++ChildInstances;
		FirstChildInstances.AddSample(instance, message);
		if (_lastChildInstanceMessageId != id)
		{
			_lastChildInstanceMessageId = id;
			_lastChildInstance = instance;
			ChildInstanceMessages++;
		}
		return instance;
	}

	internal NumberedSampleList FirstChildInstances { get; } = new();

	/// <summary>For a composite datatype, one tally per component position.</summary>
	internal List<FieldStats>? Children { get; set; }

	/// <summary>How many of <see cref="Children"/>'s entries are still collecting
	/// no-data samples.</summary>
	internal int ChildrenCollectingNoData { get; set; }

	internal int MaxLastChild { get; set; }

	/// <summary>One tally per datatype the field's value was seen with.</summary>
	internal Dictionary<DataTypeCode, FieldStats>? Variants { get; set; }

	/// <summary>
	/// Populated and Null are counted per instance and per message separately, so one message can
	/// count in both. Any other state changes nothing here.
	/// </summary>
	internal void RecordPosition(PositionState state, MessageRef message, int id)
	{
		if (state == PositionState.Populated)
		{
			Populated++;
			PopulatedSamples.AddSample(message);
			if (_lastPopulatedMessageId != id)
			{
				_lastPopulatedMessageId = id;
				PopulatedMessages++;
			}
		}
		else if (state == PositionState.Null)
		{
			Null++;
			NullSamples.AddSample(message);
			if (_lastNullMessageId != id)
			{
				_lastNullMessageId = id;
				NullMessages++;
			}
		}
	}

	internal void RecordNoData(int id)
	{
		if (_lastNoDataMessageId != id)
		{
			_lastNoDataMessageId = id;
			NoDataMessages++;
		}
	}

	internal void SetNoDataMessages(int count, int id)
	{
		// Clamped so a count of -1, from nothing counted yet, becomes 0.
		NoDataMessages = Math.Max(0, count);
		// An id of 0 means there is no current message to add.
		if (id > 0)
		{
			RecordNoData(id);
		}
	}

	internal void RecordType(DataTypeCode type, int id)
	{
		Types ??= new();
		Types[type] = Types.TryGetValue(type, out int count) ? count + 1 : 1;
		TypeMessages.Record(type, id);
	}

	internal void RecordFormat(ValueFormatClass format, int id)
	{
		// None is never stored, so Formats stays null when only None values occur.
		if (format == ValueFormatClass.None)
		{
			return;
		}
		Formats ??= new();
		Formats[format] = Formats.TryGetValue(format, out int count) ? count + 1 : 1;
		FormatMessages.Record(format, id);
	}

	/// <summary>
	/// Counts of 0 or 1 count as once. A message whose instances differ can count in both
	/// OnceMessages and RepeatsMessages.
	/// </summary>
	internal void RecordRepetition(int repetitions, int id)
	{
		Repetitions ??= new();
		Repetitions[repetitions] = Repetitions.TryGetValue(repetitions, out int count) ? count + 1 : 1;
		if (repetitions > 1)
		{
			if (_lastRepeatsMessageId != id)
			{
				_lastRepeatsMessageId = id;
				RepeatsMessages++;
			}
		}
		else if (_lastOnceMessageId != id)
		{
			_lastOnceMessageId = id;
			OnceMessages++;
		}
	}

	/// <summary>
	/// id is an instance number, so only samples numbered before the current instance become
	/// absence samples.
	/// </summary>
	internal void RecordNoDataSamples(NumberedSampleList samples, int id)
	{
		foreach ((int sampleId, MessageRef message) in samples.Items)
		{
			if (sampleId < id)
			{
				NoDataSamples.AddSample(message);
			}
		}
	}

	/// <summary>
	/// Follows GetOrAddField, using child instance numbers and ChildInstanceMessages in place of
	/// the segment's.
	/// </summary>
	internal FieldStats GetOrAddChild(int position, int id)
	{
		Children ??= new();
		while (Children.Count <= position)
		{
			// Unused slots hold null despite the non-nullable element type; RecordMissingChildren
			// checks for them.
			Children.Add(null!);
		}

		if (Children[position] is { } existing)
		{
			return existing;
		}

		FieldStats tally = new();
		tally.RecordNoDataSamples(FirstChildInstances, id);
		// Example: ChildInstanceMessages 3, and the component is first seen in child instance 4 of
		// a message whose first child instance was 4. 0 is passed, so NoDataMessages is 2.
		tally.SetNoDataMessages(ChildInstanceMessages - 1,
			_lastChildInstance < id ? _lastChildInstanceMessageId : 0);
		if (!tally.NoDataSamplesFull)
		{
			ChildrenCollectingNoData++;
		}
		Children[position] = tally;
		return tally;
	}

	/// <summary>
	/// A variant is created with no backfill, so its absence counts start at zero.
	/// </summary>
	internal FieldStats GetOrAddVariant(DataTypeCode type)
	{
		Variants ??= new();
		if (!Variants.TryGetValue(type, out FieldStats? variant))
		{
			Variants[type] = variant = new FieldStats();
		}
		return variant;
	}

	/// <summary>
	/// Walks <see cref="Children"/> and records the component as having no data for
	/// every component slot not seen in the given instance, exactly as
	/// <see cref="SegmentStats.RecordMissingFields"/> does.
	/// </summary>
	internal void RecordMissingChildren(int instanceId, MessageRef message, int id)
	{
		// No component has been seen, so there is nothing to mark as missing.
		if (Children is null)
		{
			return;
		}
		foreach (FieldStats? tally in Children)
		{
			if (tally is null || tally.LastSeen == instanceId)
			{
				continue;
			}
			tally.RecordNoData(id);
			if (!tally.NoDataSamplesFull)
			{
				tally.NoDataSamples.AddSample(message);
				if (tally.NoDataSamplesFull)
				{
					ChildrenCollectingNoData--;
				}
			}
		}
	}
}
