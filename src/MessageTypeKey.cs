namespace WelviRo;

/// <summary>
/// Names a message type explicitly &#8212; a structured pair, not a parsed string.
/// <see cref="Type" /> is the message-type code (<c>ADT</c>) and
/// <see cref="Trigger" /> the trigger event (<c>A01</c>).
/// </summary>
/// <remarks>
/// Both parts are the closed <see cref="MessageCode" />. <see cref="Unrecognised" /> is the
/// empty key.
/// </remarks>
/// <param name="Type">
/// The message-type code, e.g. <c>ADT</c>, as a <see cref="MessageCode" />.
/// </param>
/// <param name="Trigger">
/// The trigger-event code, e.g. <c>A01</c>, as a <see cref="MessageCode" />.
/// </param>
/// <param name="Recognised">
/// Whether the underlying code was drawn from a known vocabulary rather than just being
/// syntactically well-formed.
/// </param>
public readonly record struct MessageTypeKey(MessageCode Type, MessageCode Trigger, bool Recognised)
{
    /// <summary>
    /// The empty key: no type, no trigger, not recognised.
    /// </summary>
    public static MessageTypeKey Unrecognised => new(default, default, false);
}
