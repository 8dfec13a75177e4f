namespace WelviRo;

/// <summary>
/// One value with its count.
/// </summary>
public sealed record CountedValue(string Value, long Count);
