/*
 * Builds and reads the keys that identify browser pages: Hl7LookupTarget pairs a page kind with a
 * string key, and its factory methods put each kind's key into one spelling so that record
 * equality matches targets naming the same object. Element links carry an Hl7ElementPath whose
 * ToString spelling becomes the key and whose Parse reads it back, so ElementPath recovers the
 * address from a target. ForElement turns a pointer position in a message into the most specific
 * target it can, falling back to the field or segment page. Hl7ElementPath also moves its address
 * up and down one level at a time through Parent and Child.
 */
using System.Globalization;

namespace WelviRo;

/// <summary>
/// What a lookup link resolves to: the kind of page to open and the key of the object on it.
/// </summary>
public sealed record Hl7LookupTarget
{
	/// <summary>
	/// The key is compared as it stands. The factory methods below bring segment codes, table numbers and message
	/// types to one canonical form, so two targets that name the same fact compare equal.
	/// </summary>
	public Hl7LookupTarget(Hl7LookupKind Kind, string Key = "")
	{
		this.Kind = Kind;
		this.Key = Key;
	}

	public Hl7LookupKind Kind { get; init; }
	public string Key { get; init; }

	/// <summary>
	/// Index pages carry the empty key, so each equals any other target built with the same kind
	/// and no key.
	/// </summary>
	public static readonly Hl7LookupTarget Home = new(Hl7LookupKind.Home);
	public static readonly Hl7LookupTarget SegmentIndex = new(Hl7LookupKind.Segments);
	public static readonly Hl7LookupTarget DataTypeIndex = new(Hl7LookupKind.DataTypes);
	public static readonly Hl7LookupTarget TableIndex = new(Hl7LookupKind.Tables);
	public static readonly Hl7LookupTarget EventIndex = new(Hl7LookupKind.Events);

	public static Hl7LookupTarget Segment(string code) => new(Hl7LookupKind.Segment, code.ToUpperInvariant());

	/// <summary>
	/// Only the segment is upper-cased: Field("pid", 3) gives the key PID.3, the same spelling
	/// Hl7ElementPath writes for a whole field.
	/// </summary>
	public static Hl7LookupTarget Field(string segment, int field) => new(Hl7LookupKind.Field, $"{segment.ToUpperInvariant()}.{field}");

	public static Hl7LookupTarget Element(Hl7ElementPath path) => new(Hl7LookupKind.Element, path.ToString());

	public static Hl7LookupTarget DataType(string key) => new(Hl7LookupKind.DataType, key);

	/// <summary>
	/// The number goes through ReferenceLoader.NormalizeNumber before it becomes the key, so the
	/// key holds that method's spelling rather than the caller's.
	/// </summary>
	public static Hl7LookupTarget Table(string number) => new(Hl7LookupKind.Table, ApiPayloads.ReferenceLoader.NormalizeNumber(number));

	/// <summary>
	/// An empty event code leaves just the message type: Event("ADT", "A01") keys ADT^A01 and
	/// Event("ACK", "") keys ACK, and EventParts splits these back; neither part is case-folded
	/// here.
	/// </summary>
	public static Hl7LookupTarget Event(string messageType, string eventCode) => new(
		Hl7LookupKind.Event, eventCode.Length == 0 ? messageType : messageType + '^' + eventCode);

	public static Hl7LookupTarget Structure(string id) => new(Hl7LookupKind.Structure, id);

	public static Hl7LookupTarget MessageType(string messageType) => new(
		Hl7LookupKind.MessageType, messageType.ToUpperInvariant());

	/// <summary>
	/// Surrounding whitespace is dropped, so padded queries give equal targets and the same label.
	/// </summary>
	public static Hl7LookupTarget Search(string query) => new(Hl7LookupKind.Search, query.Trim());

	/// <summary>
	/// The page to open for the component or subcomponent under the pointer, or null when there isn't one to open.
	/// A Z-segment, or anything that isn't a three-character segment code starting with a letter, gets null.
	/// </summary>
	public static Hl7LookupTarget? ForElement(string segment, int field, int component, int subComponent, string? obx5Type = null)
	{
		// OBX-5 has no fixed type. The element it contains is the pattern for whatever type this message said that
		// observation holds, which is only as good as OBX-2.
		string code = segment?.Trim().ToUpperInvariant() ?? "";
		// The flag holds only for a three-character code of letters and digits whose first
		// character is a letter other than Z: PID passes, while ZPI, P1 and a null segment (read
		// as the empty string) all fail and get null.
		bool isZSegment = code.Length == 3 && char.IsLetter(code[0]) && code[0] != 'Z' &&
			code.All(char.IsLetterOrDigit);
		if (!isZSegment)
			return null;

		// Zero or negative numbers stop the address at that level: field 0 opens the segment page
		// and component 0 opens the field page.
		if (field <= 0)
			return Segment(code);
		if (component <= 0)
			return Field(code, field);

		// Components of OBX-5 are addressed under the datatype named by obx5Type, so type " cwe"
		// with component 2 gives CWE.2; a blank type, or one for which VersionsWithDataType
		// returns nothing, falls back to the OBX.5 field page.
		if (code == "OBX" && field == 5)
		{
			string? type = obx5Type?.Trim().ToUpperInvariant();
			return !string.IsNullOrEmpty(type) && Hl7Reference.VersionsWithDataType(type).Count > 0
				? Element(Hl7ElementPath.ForType(type, component, subComponent))
				: Field(code, field);
		}

		// Example: ("pid", 3, 1, 0) gets past the checks above and yields an Element target keyed
		// PID.3.1.
		return Element(Hl7ElementPath.ForField(code, field, component, subComponent));
	}

	/// <summary>Set for the element links, where <see cref="Key"/> is spelt <c>CODE.FIELD.COMPONENT.SUB</c>.</summary>
	public Hl7ElementPath? ElementPath => Kind is Hl7LookupKind.Element ? Hl7ElementPath.Parse(Key) : null;

	/// <summary>Set for an event link, where <see cref="Key"/> is spelt <c>MESSAGE^EVENT</c>.</summary>
	public (string MessageType, string EventCode) EventParts =>
		Key.IndexOf('^') is >= 0 and var caret ? (Key[..caret], Key[(caret + 1)..]) : (Key, "");

	/// <summary>
	/// Index kinds get fixed titles, tables and searches prefix their key, and every other kind
	/// shows its key as it stands, such as PID.3 for a field.
	/// </summary>
	public string Label => Kind switch
	{
		Hl7LookupKind.Home => "HL7 v2.9",
		Hl7LookupKind.Segments => "Segments",
		Hl7LookupKind.DataTypes => "Data types",
		Hl7LookupKind.Tables => "Tables",
		Hl7LookupKind.Events => "Events",
		Hl7LookupKind.Table => "Table " + Key,
		Hl7LookupKind.Search => "Search: " + Key,
		_ => Key
	};

	/// <summary>
	/// Yields the two properties in constructor order, so var (kind, key) = target works.
	/// </summary>
	public void Deconstruct(out Hl7LookupKind Kind, out string Key)
	{
		Kind = this.Kind;
		Key = this.Key;
	}
}

/// <summary>
/// Where in a spelt-out element a property sits — which segment's field, or which datatype, and the component and any
/// subcomponent under it.
/// </summary>
/// <remarks>
/// <see cref="Root"/> is a segment code (<c>PID</c>) when <see cref="IsSegment"/> is set and a datatype key
/// (<c>XPN</c>) when it isn't.
/// </remarks>
public sealed record Hl7ElementPath
{
	/// <summary>
	/// Segment keys: a capital letter plus two capitals or digits, a field with no leading zero,
	/// then an optional component and subcomponent; the code group is unnamed and read as group 1,
	/// and a zero component or subcomponent reads back as absent.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex SegmentShape = new(@"^([A-Z][A-Z0-9]{2})\.(?<field>[1-9][0-9]*)(\.(?<comp>[0-9]+))?(\.(?<sub>[0-9]+))?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
	/// <summary>
	/// Datatype keys: letters, digits or underscores, then a component that can't start with zero,
	/// then an optional subcomponent; the root keeps its case as written.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex TypeShape = new(@"^(?<type>[0-9A-Za-z_]+)\.(?<comp>[1-9][0-9]*)(\.(?<sub>[0-9]+))?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

	/// <param name="Root">The segment code or datatype key this element hangs off of.</param>
	/// <param name="IsSegment">Whether Root is a segment code; otherwise it's a datatype key.</param>
	/// <param name="Field">1-based field number; only meaningful for a segment, and 0 for a datatype element.</param>
	/// <param name="Component">1-based component number; 0 means the path stops at the field.</param>
	/// <param name="SubComponent">1-based subcomponent number; 0 means the path stops at the component.</param>
	public Hl7ElementPath(string Root, bool IsSegment, int Field, int Component, int SubComponent)
	{
		this.Root = Root;
		this.IsSegment = IsSegment;
		this.Field = Field;
		this.Component = Component;
		this.SubComponent = SubComponent;
	}

	/// <summary>
	/// A path under a segment's field. The segment code is upper-cased.
	/// </summary>
	/// <param name="segment">The segment code, e.g. "PID".</param>
	/// <param name="field">The 1-based field number.</param>
	/// <param name="subComponent">Only honoured when <paramref name="component"/> is set.</param>
	public static Hl7ElementPath ForField(string segment, int field, int component = 0, int subComponent = 0) => new(segment.ToUpperInvariant(), true, field, component, component > 0 ? subComponent : 0);

	/// <param name="typeKey">The datatype key, e.g. "XPN".</param>
	public static Hl7ElementPath ForType(string typeKey, int component, int subComponent = 0) => new(typeKey, false, 0, component, subComponent);

	/// <summary>
	/// Parses the spelling <see cref="ToString"/> writes, or null when the string matches neither the segment nor the
	/// datatype shape, or names field or component zero.
	/// </summary>
	public static Hl7ElementPath? Parse(string? key)
	{
		if (string.IsNullOrEmpty(key))
			return null;

		// The segment shape is tried first, so a key that fits both, such as PID.3, reads as a
		// segment's field rather than a datatype's component.
		System.Text.RegularExpressions.Match match = SegmentShape.Match(key);
		if (match.Success)
		{
			// ParseNumber uses NumberStyles.None, so only plain digits are read; a digit run too
			// long for int makes int.Parse throw instead of returning null.
			int field = ParseNumber(match.Groups["field"].Value);
			if (field < 1)
				return null;
			return new(match.Groups[1].Value, true, field, ParseNumber(match.Groups["comp"].Value), ParseNumber(match.Groups["sub"].Value));
		}

		match = TypeShape.Match(key);
		if (match.Success)
		{
			int component = ParseNumber(match.Groups["comp"].Value);
			if (component < 1)
				return null;
			// Field is 0 here, so ToString writes just the root, component and any subcomponent.
			return new(match.Groups["type"].Value, false, 0, component, ParseNumber(match.Groups["sub"].Value));
		}
		return null;
	}

	public string Root { get; init; }
	public bool IsSegment { get; init; }
	public int Field { get; init; }
	public int Component { get; init; }
	public int SubComponent { get; init; }

	/// <summary>How deep this path goes: 1 for a whole field, 2 for a component, 3 for a subcomponent.</summary>
	public int Depth => SubComponent > 0 ? 3 : Component > 0 ? 2 : 1;

	/// <summary>
	/// The same path one level shallower, or null once this one is already at the whole field. A datatype path has no
	/// parent above its component, so for those this returns null once the subcomponent is gone.
	/// </summary>
	public Hl7ElementPath? Parent
	{
		get
		{
			// Example: PID.3.1.2 goes to PID.3.1, then PID.3, then null; XPN.2.3 goes to XPN.2 and
			// then null, since a datatype root with no component has no spelling Parse accepts.
			if (SubComponent > 0)
				return this with { SubComponent = 0 };
			if (Component > 0 && IsSegment)
				return this with { Component = 0 };
			return null;
		}
	}

	/// <summary>
	/// This path one level deeper, as the child at <paramref name="index"/> (1-based): a component below a segment's
	/// whole field, otherwise a subcomponent.
	/// </summary>
	public Hl7ElementPath Child(int index) =>
		Component == 0 && IsSegment ? this with { Component = index } : this with { SubComponent = index };

	/// <summary>The address in the spelling <see cref="Parse"/> reads back — <c>PID.3.1.1</c>, <c>XPN.2.3</c>.</summary>
	public override string ToString() => (IsSegment ? $"{Root}.{Field}" : Root)
		+ (Component > 0 ? $".{Component}" : "")
		+ (SubComponent > 0 ? $".{SubComponent}" : "");

	/// <summary>
	/// Empty text comes from an optional group that didn't match and reads as 0, the value that
	/// marks a level as absent.
	/// </summary>
	private static int ParseNumber(string text) => text.Length == 0
		? 0
		: int.Parse(text, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture);

	/// <summary>
	/// Yields the five constructor values in order, matching the positional layout of the
	/// constructor.
	/// </summary>
	public void Deconstruct(out string Root, out bool IsSegment, out int Field, out int Component, out int SubComponent)
	{
		Root = this.Root;
		IsSegment = this.IsSegment;
		Field = this.Field;
		Component = this.Component;
		SubComponent = this.SubComponent;
	}
}
