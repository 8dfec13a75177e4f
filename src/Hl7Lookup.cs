using System.Collections.Generic;

namespace WelviRo;

/// <summary>A navigable link to another HL7 element; <see cref="Target"/> is null when the element can't be resolved.</summary>
public sealed record Hl7LookupLink(
    string Text,
    Hl7LookupTarget? Target = null,
    string? ToolTip = null,
    string? OpensIn = null)
{
    /// <summary>True when the link has a target and so can be navigated; false for un-linkable text.</summary>
    public bool IsLink => Target is not null;
}

/// <summary>A key-value fact shown in the lookup card header (e.g. Table — MET, Length — 15).</summary>
public sealed record Hl7LookupFact(string Label, Hl7LookupLink Value, string? Detail = null);

/// <summary>One row of a grouped table — an identifier link plus its description, some trailing detail, and a dimming flag for other versions.</summary>
public sealed record Hl7LookupRow(Hl7LookupLink Id, string Name, string? Detail = null, bool OtherVersion = false);

/// <summary>A titled group of rows. <see cref="Note"/> is the footnote shown below the rows.</summary>
public sealed record Hl7LookupSection(
    string Title,
    IReadOnlyList<Hl7LookupRow> Rows,
    string? Note = null);

/// <summary>One field of the HL7 field dictionary. Length, optionality and repeats carry a tooltip spelling out what the bare value (15, R, Y) means.</summary>
public sealed record Hl7LookupFieldRow(
    Hl7LookupLink Field,
    string Name,
    Hl7LookupLink? DataType,
    string Length,
    string LengthToolTip,
    string Optionality,
    string OptionalityToolTip,
    string Repeats,
    string RepeatsToolTip,
    IReadOnlyList<Hl7LookupLink> Tables,
    string Summary);

/// <summary>One component with its data type and tables; it carries no optionality or repeats.</summary>
public sealed record Hl7LookupComponentRow(
    Hl7LookupLink Component,
    string Name,
    Hl7LookupLink? DataType,
    IReadOnlyList<Hl7LookupLink> Tables);
