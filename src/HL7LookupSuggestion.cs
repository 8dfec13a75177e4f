/*
 * Holds one row of the lookup palette: the text and detail shown, the Hl7LookupTarget opened when
 * the row is picked, and optional cross-version facts such as another version's name, the versions
 * carrying the element and the version a link would switch to. The computed properties derive
 * display strings from those raw values for binding. Listing rows are shown but can never be
 * selected.
 */
namespace WelviRo;

/// <summary>One row of the link palette.</summary>
public sealed record Hl7LookupSuggestion
{
	/// <param name="OtherName">Another version's name for the same object.</param>
	/// <param name="Versions">Which library versions carry this element, when it isn't all of them.</param>
	/// <param name="OpensIn">The version a cross-version link would switch to.</param>
	/// <param name="InVersion">False when this version has no element there.</param>
	public Hl7LookupSuggestion(Hl7LookupSuggestionKind Kind, Hl7LookupGroup Group, string Text, string Detail, Hl7LookupTarget Target, string? OtherName = null, string? Versions = null, string? OpensIn = null, bool InVersion = true)
	{
		// Every value is stored as given, with nothing trimmed or checked, and the optional
		// strings stay null unless passed.
		this.Kind = Kind;
		this.Group = Group;
		this.Text = Text;
		this.Detail = Detail;
		this.Target = Target;
		this.OtherName = OtherName;
		this.Versions = Versions;
		this.OpensIn = OpensIn;
		this.InVersion = InVersion;
	}

	public Hl7LookupSuggestionKind Kind { get; init; }
	public Hl7LookupGroup Group { get; init; }
	public string Text { get; init; }
	public string Detail { get; init; }
	public Hl7LookupTarget Target { get; init;}
	public string? OtherName { get; init; }
	public string? Versions { get; init;}
	public string? OpensIn { get; init; }
	/// <summary>
	/// Defaults to true in the constructor, so only rows for elements absent from this version need
	/// to set it.
	/// </summary>
	public bool InVersion { get; init; }

	/// <summary>
	/// Whether a suggestion of this kind can be chosen. A listing row is a placeholder and is never selectable.
	/// </summary>
	public bool IsSelectable => Kind is not Hl7LookupSuggestionKind.Listing;

	/// <summary>What the tooltip on a <see cref="Versions"/> chip says.</summary>
	public string? VersionsToolTip { get; init; }

	/// <summary>
	/// The other version's name (<see cref="OtherName"/>) as a display suffix, or null when there is no other name.
	/// </summary>
	public string? OtherNameSuffix => OtherName == null ? null : $" · {OtherName}";

	/// <summary>
	/// A row's description to put in a tooltip — the same detail as a <see cref="Detail"/> line, with the other
	/// version's name appended when there is one.
	/// </summary>
	public string DetailToolTip => OtherName == null ? Detail : $"{Detail} — {OtherName}";

	/// <summary>
	/// Returns the constructor's nine values in order; VersionsToolTip is set only through an
	/// initializer and is left out.
	/// </summary>
	public void Deconstruct(out Hl7LookupSuggestionKind Kind, out Hl7LookupGroup Group, out string Text, out string Detail, out Hl7LookupTarget Target, out string? OtherName, out string? Versions, out string? OpensIn, out bool InVersion)
	{
		Kind = this.Kind;
		Group = this.Group;
		Text = this.Text;
		Detail = this.Detail;
		Target = this.Target;
		OtherName = this.OtherName;
		Versions = this.Versions;
		OpensIn = this.OpensIn;
		InVersion = this.InVersion;
	}
}
