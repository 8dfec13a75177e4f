namespace WelviRo;

/// <summary>
/// The identity of a persisted message — a database row identity paired with a
/// per-profile message number.
/// </summary>
/// <remarks>
/// Two values name the same message precisely when both fields are equal.
/// </remarks>
/// <param name="MessageId">
/// The persisted row's primary key.
/// </param>
/// <param name="MessageNumber">
/// The per-profile message sequence number.
/// </param>
public readonly record struct MessageRef(long MessageId, int MessageNumber)
{
}
