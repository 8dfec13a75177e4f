namespace WelviRo;

/// <summary>
/// The on-disk shape of the "Server Connect" persisted state. Stored
/// alongside the rest of the app settings under
/// <c>%AppData%\WelviRo\connections.json</c> so testers can dump the
/// JSON to verify what gets remembered (and clear it manually if needed).
/// </summary>
public sealed class RemoteConnectionSettings
{
    /// <summary>Most recently used profile id (selected by default on next launch).</summary>
    public string? LastUsedProfileId { get; set; }

    /// <summary>Saved profiles, ordered by most-recent-first when shown in the UI.</summary>
    public List<RemoteConnectionProfile> Profiles { get; set; } = [];
}
