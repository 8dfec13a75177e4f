/*
 * Groups every saved send profile with the last used profile's id, or null.
 */
namespace WelviRo;

/// <summary>
/// Container for all saved send profiles
/// </summary>
public sealed class SendProfileSettings
{
    public List<SendProfile> Profiles { get; set; } = [];
    public string? LastUsedProfileId { get; set; }
}
