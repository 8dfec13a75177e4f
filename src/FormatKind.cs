namespace WelviRo;

/// <summary>
/// The value format a data type implies, which decides how ValueClassifier tests a value's shape.
/// </summary>
public enum FormatKind
{
    None = 0,
    Text = 1,
    Number = 2,
    Date = 3,
    Time = 4,
    DateTime = 5,

    /// <summary>A TS value: its first component is a date-time, so it is classified as one.</summary>
    Timestamp = DateTime
}
