namespace WelviRo;

/// <summary>
/// A complete HL7 message with its decoded text and the byte offset at
/// which it begins in its source file.
/// </summary>
public sealed record Hl7Message(string Raw, long Offset);
