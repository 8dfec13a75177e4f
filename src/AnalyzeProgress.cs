namespace WelviRo;

/// <summary>How far an analysis has got: a status message and a position out of a total.</summary>
public sealed record AnalyzeProgress(string Message, long Current, long Total);
