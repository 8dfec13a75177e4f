namespace WelviRo;

/// <summary>
/// One HL7 segment, with its field definitions in positional order.
/// </summary>
public sealed record RefSegment(string Code, string Name, string Summary,
    IReadOnlyList<RefField> Fields);

/// <summary>
/// One field of a segment, addressed by its "Path" (the segment code and
/// the position): <c>PID-3</c>, <c>MSH-9</c>.
/// </summary>
public sealed record RefField(
    string Segment, int Index, string Name, string TypeCode, string TypeKey,
    int Length, bool Required, int MaxRepetitions, string Table,
    char TableSource, string Summary,
    IReadOnlyDictionary<int, string> ComponentTables,
    IReadOnlyList<string>? OtherTables = null)
{
    /// <summary>The element path: segment code and position, for example PID-3.</summary>
    public string Path => $"{Segment}-{Index}";

    /// <summary>True when the field can carry more than one repetition.</summary>
    public bool Repeats => MaxRepetitions != 1;

    /// <summary>Every table given for this field: the table proper
    /// and any other tables.</summary>
    public IReadOnlyList<string> AllTables => ApiPayloads.TableHelpers.JoinTables(Table, OtherTables);
}

/// <summary>
/// One HL7 data type (CX, XPN, …), and the components it is made of.
/// A primitive such as ST has no components.
/// </summary>
public sealed record RefDataType(string Key, string Code, char Kind, string Name,
    string Summary, IReadOnlyList<RefComponent> Components)
{
    /// <summary>True when the type is made of components.</summary>
    public bool IsComposite => Kind != 'P';
}

/// <summary>
/// One component of a composite data type, in positional order.
/// </summary>
public sealed record RefComponent(string ParentKey, int Index, string Name,
    string LegacyProperty, string TypeCode, string TypeKey, string Table,
    char TableSource, bool Withdrawn,
    IReadOnlyList<string>? OtherTables = null)
{
    /// <summary>Every table given for this component: the table
    /// proper and any other tables.</summary>
    public IReadOnlyList<string> AllTables => ApiPayloads.TableHelpers.JoinTables(Table, OtherTables);
}
