namespace WelviRo;

/// <summary>
/// Parsed MSH header fields needed across the app.
/// Values are trimmed; empty strings become <c>null</c>.
/// </summary>
/// <param name="Msh7">Date/time of message (MSH-7), or <c>null</c> if missing.</param>
/// <param name="MsgType">Message type and trigger (MSH-9), or <c>null</c> if missing.</param>
/// <param name="ControlId">Message control ID (MSH-10), or <c>null</c> if missing.</param>
/// <param name="MshRaw">Original MSH segment text for <c>GetMshField</c> fallback.</param>
public sealed record MshFields(string? Msh7, string? MsgType, string? ControlId, string? MshRaw);
