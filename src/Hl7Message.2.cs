/*
 * Pairs raw message text with a long offset; records compare by value, so equal text and offset
 * make equal instances.
 */
namespace WelviRo;
public sealed record Hl7Message(string Raw, long Offset);
