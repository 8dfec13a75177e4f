/*
 * The licence service's texts, looked up by key ("License.…"). A key with no text here comes back
 * as itself: the activation and re-verification addresses are not texts of this table.
 */
namespace WelviRo;

/// <summary>
/// Texts is built once, when Res is first used, and nothing in the class adds to it or changes it
/// afterwards, so every lookup sees the same table.
/// </summary>
public static class Res
{
    /// <summary>
    /// The dictionary uses the default string comparer, so keys are matched ordinally and
    /// case-sensitively: "license.expired" does not find the "License.Expired" entry. Entries are
    /// added through the indexer, so a repeated key would keep its last value rather than throw.
    /// Two keys may share the same text, as the MAC address entries do.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["License.FileName"] = "license.json",
        ["License.UiNotifyFailedFmt"] = "License change notification failed: ",
        ["License.WmiMacAddress"] = "MACAddress",
        ["License.WmiMacCondition"] = "IPEnabled = TRUE",
        ["License.WmiMacProp"] = "MACAddress",
        ["License.WmiCpuProp"] = "ProcessorId",
        ["License.WmiSerialProp"] = "SerialNumber",
        ["License.Unknown"] = "Unknown",
        ["License.MachineNameSeparator"] = "|",
        ["License.JsonContentType"] = "application/json",
        ["License.ServerUnreachable"] = "The license server could not be reached.",
        ["License.ServerUnexpectedFmt"] = "Unexpected response from the license server: HTTP ",
        ["License.NoResponse"] = "No response from the license server.",
        ["License.ServerRejected"] = "The license server rejected the request.",
        ["License.NoRecordFmt"] = "No license is registered for this email address.",
        ["License.NoDetails"] = "The license server returned no license details.",
        ["License.Inactive"] = "This license is not active.",
        ["License.ConnectionErrorFmt"] = "Connection error: ",
        ["License.TimedOutRetry"] = "The request timed out. Please try again.",
        ["License.ConnectionFailedFmt"] = "Connection failed: ",
        ["License.StatusDeactivated"] = "deactivated",
        ["License.StatusRevoked"] = "revoked",
        ["License.StatusNotRegistered"] = "not_registered",
        ["License.ReverifyFailedFmt"] = "License re-verification failed: ",
        ["License.FileNotFoundShort"] = "File not found.",
        ["License.ReadFailedFmt"] = "Could not read the license file: ",
        ["License.BadFormat"] = "Invalid license file format.",
        ["License.CorruptFile"] = "The license file is corrupt.",
        ["License.InvalidOrTampered"] = "The license is invalid or has been altered.",
        ["License.UnreadableData"] = "The license data cannot be read.",
        ["License.Expired"] = "The license has expired.",
        ["License.BadIssueDate"] = "The license issue date is invalid.",
        ["License.UnreadableFormat"] = "The license format cannot be read.",
        ["License.VerifyFailedFmt"] = "License verification failed: ",
    };

    /// <summary>
    /// Looks the key up and returns its text, or the key itself when the table has no entry. For
    /// example, Str("License.Expired") gives "The license has expired.", while Str("License.Other")
    /// gives "License.Other". A null key makes TryGetValue throw ArgumentNullException.
    /// </summary>
    public static string Str(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
