namespace WelviRo;

/// <summary>
/// A single release in the changelog: version, release date, title and the list of changes.
/// </summary>
public record ChangelogEntry(string Version, string ReleaseDate, string Title, List<ChangeItem> Changes);
