namespace WelviRo;

/// <summary>
/// How a filter scan of the message list ended.
/// </summary>
public enum FilterScanOutcome
{
    Completed,
    Cancelled,
    Superseded,
    Failed
}
