namespace WelviRo;

/// <summary>
/// Statements SqliteRepository.HasColumnAsync runs: whether the full-text index table exists.
/// </summary>
internal static class Constant
{
    public const string Tableexists = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'hl7_fts'";
}
