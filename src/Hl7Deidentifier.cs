namespace WelviRo;

/// <summary>
/// Removes PHI from one message's text; hands on to PhiRemover, which replaces the identifying fields
/// with made-up values.
/// </summary>
public static class Hl7Deidentifier
{
    public static string RemovePhi(string text) => PhiRemover.RemovePhi(text);
}
