/*
 * Holds trial and registration data for JSON storage, with the enum written by name, and derives
 * validity and remaining trial days from the license type and trial start; the JsonIgnore members
 * are recomputed on each read and not stored.
 */
using System.Text.Json.Serialization;

namespace WelviRo;

/// <summary>
/// Stores license information for the application.
/// </summary>
public class LicenseInfo
{
    public const int CurrentSchemaVersion = 2;
    public const int TrialDays = 30;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LicenseType Type { get; set; }

    public DateTime TrialStartDate { get; set; }

    // Registered user info
    public string? RegistrationNumber { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public DateTime? RegisteredDate { get; set; }
    public int MachinesUsed { get; set; }
    public int MachinesAllowed { get; set; }
    public DateTime? LastVerified { get; set; }

    // Machine identification
    public string? MachineId { get; set; }

    /// <summary>
    /// Any type other than Trial counts as valid, because IsTrialExpired can only be true for
    /// Trial.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Type == LicenseType.Registered || !IsTrialExpired;

    [JsonIgnore]
    public bool IsTrialExpired => Type == LicenseType.Trial && TrialDaysRemaining <= 0;

    [JsonIgnore]
    public int TrialDaysRemaining
    {
        get
        {
            if (Type == LicenseType.Registered)
                return 0;

            // TrialStartDate is subtracted from DateTime.UtcNow, so it is read as UTC; partial
            // days are truncated, so 29.9 elapsed days leaves 1 day and 30.2 leaves 0.
            var elapsed = DateTime.UtcNow - TrialStartDate;
            var remaining = TrialDays - (int)elapsed.TotalDays;
            return Math.Max(0, remaining);
        }
    }

    [JsonIgnore]
    public string DisplayName => $"{FirstName} {LastName}".Trim();
}
