using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelviRo;

/// <summary>Reads/writes <see cref="UserSettings"/> as JSON in the user's
/// roaming AppData. Sprint 56.</summary>
public sealed class UserSettingsService
{
    private UserSettings _settings;

    private static string SettingsDirectory => AppPaths.RoamingAppDataRoot;

    private static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Loads the settings file, or returns defaults if it's
    /// missing or unreadable (a bad file never blocks startup). The
    /// result is cached for <see cref="Save"/>.</summary>
    public async Task<UserSettings> LoadAsync()
    {
        if (_settings != null) return _settings;
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = await File.ReadAllTextAsync(SettingsPath);
                _settings = JsonSerializer.Deserialize<UserSettings>(json, _options) ?? new UserSettings();
            }
            else
            {
                _settings = new UserSettings();
            }
        }
        catch { _settings = new UserSettings(); }
        return _settings;
    }

    /// <summary>Synchronous counterpart to <see cref="LoadAsync"/>, for
    /// Session Truth (<see cref="AppSession"/>) which needs a synchronous
    /// snapshot during shutdown. Returns the cached value if already
    /// loaded.</summary>
    public UserSettings Load()
    {
        if (_settings != null) return _settings;
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                _settings = JsonSerializer.Deserialize<UserSettings>(json, _options) ?? new UserSettings();
            }
            else
            {
                _settings = new UserSettings();
            }
        }
        catch { _settings = new UserSettings(); }
        return _settings;
    }

    /// <summary>Writes the settings file for durable user choices. The cache
    /// is updated first, so Session Truth remains current even if a file
    /// write fails; periodic exact-layout saves no longer use this path.</summary>
    public async Task SaveAsync(UserSettings settings)
    {
        _settings = settings;
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(settings, _options);
            await AtomicFile.WriteAllTextAsync(SettingsPath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not write user settings to " + SettingsPath + ": " + AppLogger.Describe(ex));
        }
    }

    /// <summary>Synchronous save for <see cref="AppSession"/>'s shutdown
    /// path. Same cache-first semantics as the async overload.</summary>
    public void Save(UserSettings settings)
    {
        _settings = settings;
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(settings, _options);
            AtomicFile.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not write user settings to " + SettingsPath + ": " + AppLogger.Describe(ex));
        }
    }
}
