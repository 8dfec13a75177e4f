/*
 * Holds the persisted licence state, which System.Text.Json reads and writes, with the licence
 * type stored as its enum name rather than a number. Every property marked JsonIgnore is computed
 * again from DateTime.UtcNow on each read, so expiry is never saved and can change between two
 * reads. IsValid relies on IsTrialExpired, which relies on TrialDaysRemaining.
 * IsOfflineGraceExpired relies on OfflineGraceDeadlineUtc, whose window starts at the later of the
 * grace anchor and the last verification.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace WelviRo;

/// <summary>
/// Represents a license configuration.
/// </summary>
public class LicenseInfo
{
    /// <summary>
    /// Current version of the license schema. Used to detect outdated license files.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Version of the license schema.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>License type: Trial or Registered.</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public LicenseType Type { get; set; } = LicenseType.Trial;

    /// <summary>Date when the trial started.</summary>
    public DateTime TrialStartDate { get; set; }

    /// <summary>Registration number of the license.</summary>
    public string? RegistrationNumber { get; set; }

    /// <summary>Email address associated with the license (optional).</summary>
    public string? Email { get; set; }

    /// <summary>First name of the licensed user.</summary>
    public string? FirstName { get; set; }

    /// <summary>Last name of the licensed user.</summary>
    public string? LastName { get; set; }

    /// <summary>Date when the license was registered.</summary>
    public DateTime? RegisteredDate { get; set; }

    /// <summary>Number of machines currently activated.</summary>
    public int MachinesUsed { get; set; }

    /// <summary>Maximum machines allowed.</summary>
    public int MachinesAllowed { get; set; }

    /// <summary>Last successful verification of the license.</summary>
    public DateTime? LastVerified { get; set; }

    /// <summary>
    /// Identifier of the machine the license belongs to.
    /// </summary>
    public string? MachineId { get; set; }

    /// <summary>
    /// Anchor for the offline grace window.
    /// </summary>
    public DateTime? GraceAnchorUtc { get; set; }

    /// <summary>
    /// True when the license was activated offline.
    /// </summary>
    public bool ActivatedOffline { get; set; }

    /// <summary>Gets whether this license allows product usage.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => Type == LicenseType.Registered || !IsTrialExpired;

    /// <summary>Gets whether a 30-day trial has expired.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsTrialExpired => Type == LicenseType.Trial && TrialDaysRemaining <= 0;

    /// <summary>
    /// The UTC instant at which the grace window ends, computed as
    /// <c>max(GraceAnchorUtc ?? now, LastVerified ?? anchor) + 14 days</c>.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime OfflineGraceDeadlineUtc
    {
        get
        {
            // UtcNow is read once so the fallbacks below all use the same instant; when both
            // GraceAnchorUtc and LastVerified are null, the deadline is always 14 days after the
            // current time.
            var now = DateTime.UtcNow;
            var anchor = GraceAnchorUtc ?? now;
            var lv = LastVerified ?? anchor;
            // The later of the two instants starts the window: with an anchor 10 days ago and a
            // verification 3 days ago, start is 3 days ago and the deadline is 11 days from now.
            var start = lv > anchor ? lv : anchor;
            return start.AddDays(OfflineGraceDays);
        }
    }

    /// <summary>True when a registered license that was not activated offline has passed its grace deadline.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsOfflineGraceExpired =>
        Type == LicenseType.Registered && !ActivatedOffline && DateTime.UtcNow > OfflineGraceDeadlineUtc;

    /// <summary>Gets remaining trial days.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int TrialDaysRemaining
    {
        get
        {
            // Registered licences report 0 here, which is why IsTrialExpired also checks Type;
            // otherwise every registered licence would look expired.
            if (Type == LicenseType.Registered) return 0;
            // An unset TrialStartDate is DateTime.MinValue, so elapsed is huge and the trial reads
            // as 0 days left.
            var elapsed = DateTime.UtcNow - TrialStartDate;
            // The cast drops the fraction of a day: 12.7 days elapsed gives 30 - 12 = 18 days
            // remaining; a start date 2.5 days ahead gives -2 and so 32.
            var remaining = TrialDays - (int)elapsed.TotalDays;
            // Once elapsed reaches exactly 30.0 days the result is 0, and Math.Max keeps it from
            // going negative.
            return elapsed.TotalDays >= TrialDays ? 0 : Math.Max(0, remaining);
        }
    }

    /// <summary>Gets the user's display name (First Name + Last Name) trimmed of whitespace.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => $"{FirstName}{System.Environment.NewLine}{LastName}".Trim();

    /// <summary>Trial duration in days.</summary>
    public const int TrialDays = 30;

    /// <summary>Length of the grace window in days.</summary>
    public const int OfflineGraceDays = 14;
}
