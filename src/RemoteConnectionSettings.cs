/*
 * Groups every saved remote profile with the last used profile's id, null when none.
 */
namespace WelviRo;

/// <summary>
/// Container for all remote connection profiles
/// </summary>
public sealed class RemoteConnectionSettings
{
    public List<RemoteConnectionProfile> Profiles { get; set; } = [];
    public string? LastUsedProfileId { get; set; }
}
