/*
 * Keeps send profiles as one indented, camelCase JSON document. Every change reloads the whole
 * file, edits the settings in memory and writes everything back through SaveAsync, so each update
 * is a read-modify-write of the full file. A missing or unreadable file counts as empty settings
 * and is not an error when loading; a change refuses to overwrite a file it cannot read.
 */
using System.IO;
using System.Text.Json;

namespace WelviRo;

/// <summary>
/// Gestion de la persistance des profils d'envoi HL7.
/// </summary>
public sealed class SendProfileService
{
    /// <summary>
    /// The same options are used for reading and writing, so property names round-trip in
    /// camelCase. Deserialization is case-sensitive by default, so PascalCase keys would not bind.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _path;

    public SendProfileService()
    {
        _path = Path.Combine(AppPaths.RoamingAppDataRoot, "send-profiles.json");
    }

    public SendProfileService(string settingsPath)
    {
        _path = settingsPath;
    }

    /// <summary>Charge les profils depuis le disque.</summary>
    public async Task<SendProfileSettings> LoadAsync()
    {
        // A missing file, invalid JSON or a literal null document all give fresh defaults.
        if (!File.Exists(_path)) return new SendProfileSettings();
        try
        {
            var json = await File.ReadAllTextAsync(_path);
            return JsonSerializer.Deserialize<SendProfileSettings>(json, _jsonOpts)
                ?? new SendProfileSettings();
        }
        catch
        {
            return new SendProfileSettings();
        }
    }

    private async Task<SendProfileSettings> LoadForUpdateAsync()
    {
        if (!File.Exists(_path)) return new SendProfileSettings();
        var json = await File.ReadAllTextAsync(_path);
        return JsonSerializer.Deserialize<SendProfileSettings>(json, _jsonOpts) ?? new SendProfileSettings();
    }

    /// <summary>Enregistre les profils sur le disque.</summary>
    public async Task SaveAsync(SendProfileSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, _jsonOpts);
        await AtomicFile.WriteAllTextAsync(_path, json);
    }

    /// <summary>Ajoute ou met à jour un profil.</summary>
    public async Task SaveProfileAsync(SendProfile profile)
    {
        var settings = await LoadForUpdateAsync();
        // Profiles are matched by Id only. A match is replaced in place, which keeps list order,
        // and a new Id is appended at the end.
        var existing = settings.Profiles.FindIndex(p => p.Id == profile.Id);
        if (existing >= 0)
            settings.Profiles[existing] = profile;
        else
            settings.Profiles.Add(profile);
        await SaveAsync(settings);
    }

    /// <summary>Supprime un profil par Id.</summary>
    public async Task DeleteProfileAsync(string id)
    {
        var settings = await LoadForUpdateAsync();
        // This removes every profile with that Id. It also clears LastUsedProfileId so it cannot
        // point at a removed profile. The file is rewritten even when nothing matched.
        settings.Profiles.RemoveAll(p => p.Id == id);
        if (settings.LastUsedProfileId == id)
            settings.LastUsedProfileId = null;
        await SaveAsync(settings);
    }

    /// <summary>Met à jour l'ID du dernier profil utilisé.</summary>
    public async Task SetLastUsedAsync(string id)
    {
        var settings = await LoadAsync();
        var profile = settings.Profiles.Find(p => p.Id == id);
        // For an unknown id nothing is written, and the last-used marker stays as it was.
        if (profile != null)
        {
            profile.LastUsed = DateTime.UtcNow;
            settings.LastUsedProfileId = id;
            await SaveAsync(settings);
        }
    }
}
