namespace WelviRo;

/// <summary>
/// Schema statements shared by the import paths.
/// </summary>
public static class DatabaseService
{
    /// <summary>Indexes over the imported log rows (by interface and section); safe to run again.</summary>
    public static string CreateIndexesSql() =>
        "CREATE INDEX IF NOT EXISTS idx_log_entries_interface ON log_entries(interface_id, section_id);";
}
