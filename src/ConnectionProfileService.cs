/*
 * Keeps a list of remote connection profiles in a JSON settings file and protects their passwords
 * with Windows data protection. LoadAsync falls back to a new default settings object when the
 * file is missing, unreadable or unparsable. SaveProfileAsync and DeleteProfileAsync each load the
 * whole file, change the profile list and write everything back through SaveAsync. The static
 * password helpers do not touch the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelviRo;

public sealed class ConnectionProfileService
{
    /// <summary>
    /// Load and save share these options, so property names round-trip in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _settingsPath;

    public ConnectionProfileService()
    {
        _settingsPath = Path.Combine(AppPaths.RoamingAppDataRoot, Resources2.UiStrings.aiA());
    }

    internal ConnectionProfileService(string settingsPath)
    {
        _settingsPath = settingsPath;
    }

    public async Task<RemoteConnectionSettings> LoadAsync()
    {
        if (!File.Exists(_settingsPath))
        {
            return new RemoteConnectionSettings();
        }

        try
        {
            string json = await File.ReadAllTextAsync(_settingsPath);
            // A JSON literal null deserializes to null, so the fallback still gives callers a
            // non-null settings object.
            return JsonSerializer.Deserialize<RemoteConnectionSettings>(json, s_jsonOptions) ?? new RemoteConnectionSettings();
        }
        catch
        {
            return new RemoteConnectionSettings();
        }
    }

    private async Task<RemoteConnectionSettings> LoadForUpdateAsync()
    {
        if (!File.Exists(_settingsPath))
        {
            return new RemoteConnectionSettings();
        }

        string json = await File.ReadAllTextAsync(_settingsPath);
        return JsonSerializer.Deserialize<RemoteConnectionSettings>(json, s_jsonOptions) ?? new RemoteConnectionSettings();
    }

    public async Task SaveAsync(RemoteConnectionSettings settings)
    {
        string json = JsonSerializer.Serialize(settings, s_jsonOptions);
        await AtomicFile.WriteAllTextAsync(_settingsPath, json);
    }

    public async Task SaveProfileAsync(RemoteConnectionProfile profile)
    {
        RemoteConnectionSettings settings = await LoadForUpdateAsync();

        // A matching Id replaces the first profile with that Id and keeps its position. Otherwise
        // the profile is appended to the end.
        int index = settings.Profiles.FindIndex(d => d.Id == profile.Id);
        if (index >= 0)
        {
            settings.Profiles[index] = profile;
        }
        else
        {
            settings.Profiles.Add(profile);
        }

        await SaveAsync(settings);
    }

    public async Task DeleteProfileAsync(string id)
    {
        RemoteConnectionSettings settings = await LoadForUpdateAsync();
        // Every profile with this Id is removed, duplicates included. An unknown Id leaves the
        // list unchanged, but the file is still rewritten.
        settings.Profiles.RemoveAll(d => d.Id == id);
        // Clearing this keeps the last-used pointer from naming a profile that no longer exists.
        if (settings.LastUsedProfileId == id)
        {
            settings.LastUsedProfileId = null;
        }
        await SaveAsync(settings);
    }

    public static string EncryptPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return Resources2.UiStrings.al();
        }

        byte[] data = Encoding.UTF8.GetBytes(password);
        // With CurrentUser scope, only the same Windows user account can unprotect these bytes.
        // Base64 turns them into text that can be stored in JSON.
        byte[] encrypted = ProtectedData.Protect(data, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    public static string DecryptPassword(string encryptedPassword)
    {
        if (string.IsNullOrEmpty(encryptedPassword))
        {
            return Resources2.UiStrings.al();
        }

        // Bad base64, or data protected for another user, ends in the catch and returns the same
        // value as an empty input.
        try
        {
            byte[] encrypted = Convert.FromBase64String(encryptedPassword);
            byte[] data = ProtectedData.Unprotect(encrypted, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return Resources2.UiStrings.al();
        }
    }
}
