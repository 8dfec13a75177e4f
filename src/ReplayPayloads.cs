// The JSON payloads DocumentViewModel records with each activity so the step can be replayed:
// positional records, one value per slot in the order the callers pass them.
namespace WelviRo;

/// <summary>
/// Each record's properties are named Item1 to ItemN in slot order. The record's type and position
/// carry a slot's meaning, not its name. Being records, two payloads with equal values in every
/// slot compare equal.
/// </summary>
internal sealed record ActionHolder<T1>(T1 Item1);
internal sealed record QueryAction<T1, T2>(T1 Item1, T2 Item2);
internal sealed record FileActionRequest<T1, T2, T3>(T1 Item1, T2 Item2, T3 Item3);
internal sealed record FacilityTypeKey<T1, T2, T3>(T1 Item1, T2 Item2, T3 Item3);
internal sealed record FourTuple<T1, T2, T3, T4>(T1 Item1, T2 Item2, T3 Item3, T4 Item4);
internal sealed record ComponentKey<T1, T2, T3, T4, T5>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5);
/// <summary>
/// FieldPatch, SixTuple and SixPartKey have the same six-slot shape but are distinct types. Record
/// equality also compares the runtime type, so a FieldPatch never equals a SixTuple, even when all
/// six values match.
/// </summary>
internal sealed record FieldPatch<T1, T2, T3, T4, T5, T6>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6);
internal sealed record SixTuple<T1, T2, T3, T4, T5, T6>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6);
internal sealed record SixPartKey<T1, T2, T3, T4, T5, T6>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6);
internal sealed record SevenTuple<T1, T2, T3, T4, T5, T6, T7>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6, T7 Item7);
/// <summary>
/// ConditionKey holds nine slots and ConditionalKey ten; only the count and order of the values
/// tell them apart when they are built.
/// </summary>
internal sealed record ConditionKey<T1, T2, T3, T4, T5, T6, T7, T8, T9>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6, T7 Item7, T8 Item8, T9 Item9);
internal sealed record ConditionalKey<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6, T7 Item7, T8 Item8, T9 Item9, T10 Item10);
/// <summary>
/// The widest payload, with eleven slots; a caller must pass them in the order the replay reads
/// them.
/// </summary>
internal sealed record ConditionalComponentKey<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6, T7 Item7, T8 Item8, T9 Item9, T10 Item10, T11 Item11);
