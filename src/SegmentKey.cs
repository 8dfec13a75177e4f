namespace WelviRo;

/// <summary>
/// Names a segment explicitly &#8212; a structured pair, not a parsed string.
/// <see cref="Code" /> is required; <see cref="Anchor" />
/// optionally qualifies it to a position relative to another segment, which
/// <see cref="HasAnchor" /> reports.
/// </summary>
/// <remarks>
/// Both parts are the closed <see cref="SegmentCode" />. <see cref="Anchor" /> stays optional via
/// <see cref="SegmentCode.IsEmpty" />, which reports &#8220;no modifier&#8221;.
/// </remarks>
/// <param name="Code">
/// The segment code the rest of the key names, as a <see cref="SegmentCode" />.
/// </param>
/// <param name="Anchor">
/// The optional sibling-segment code this key is positioned relative to, as a
/// <see cref="SegmentCode" />, or an empty code for an unanchored segment.
/// </param>
public readonly record struct SegmentKey(SegmentCode Code, SegmentCode Anchor)
{
    /// <summary>
    /// <see langword="true" /> when <see cref="Anchor" /> names a sibling segment rather
    /// than being empty.
    /// </summary>
    public bool HasAnchor => !Anchor.IsEmpty;
}
