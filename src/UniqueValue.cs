namespace WelviRo;

/// One unique value row in the field-analyzer table.
public sealed record UniqueValue(
    string Value,
    int Count,
    double Percent);
