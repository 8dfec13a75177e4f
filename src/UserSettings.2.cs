using System.IO;
using System.Text.Json;

namespace WelviRo;

/// <summary>
/// Represents user preferences that can be saved to/loaded from a JSON file.
/// </summary>
public sealed class UserSettings
{
    /// <summary>
    /// Whether to show empty fields in the HL7 tree view.
    /// Default is false (hide empty fields).
    /// </summary>
    public bool ShowEmptyFields { get; set; } = false;
    public Hl7ViewMode Hl7ViewMode { get; set; } = Hl7ViewMode.TableView;
    /// <summary>
    /// With no initializer, the default is AppTheme.Light, the enum's zero value.
    /// </summary>
    public AppTheme Theme { get; set; }
    
    // Window state persistence
    public double WindowWidth { get; set; } = 1200;
    public double WindowHeight { get; set; } = 800;
    /// <summary>
    /// Both window coordinates default to 0 when no position has been saved.
    /// </summary>
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public bool WindowMaximized { get; set; } = false;
    public bool RememberWindowPosition { get; set; } = true;
    
    // Search history
    public bool ShowRecentSearches { get; set; }
    
    // Update notification tracking
    public DateTime? LastUpdateNotificationDate { get; set; } = null;
}

/// <summary>
/// Manages persistence of user settings to a JSON file in the user's AppData folder.
/// </summary>
public sealed class UserSettingsService
{
    /// <summary>
    /// Settings are stored per user, for example %AppData%\WelviRo\settings.json.
    /// </summary>
    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WelviRo"
    );
    
    private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>
    /// Property names are written in camelCase, such as "showEmptyFields". Renaming a property
    /// orphans the value already saved under the old name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Once set, the cache is returned on every later load and the file is never read again during
    /// this instance's lifetime.
    /// </summary>
    private UserSettings? _cachedSettings;

    /// <summary>
    /// Loads user settings from disk. Returns default settings if file doesn't exist or is corrupted.
    /// </summary>
    public async Task<UserSettings> LoadAsync()
    {
        if (_cachedSettings != null)
            return _cachedSettings;

        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = await File.ReadAllTextAsync(SettingsPath);
                // A file holding just "null" deserializes to null and becomes defaults. Properties
                // missing from the file keep their initializer defaults.
                _cachedSettings = JsonSerializer.Deserialize<UserSettings>(json, JsonOptions) ?? new UserSettings();
            }
            else
            {
                _cachedSettings = new UserSettings();
            }
        }
        catch
        {
            // If file is corrupted or can't be read, return defaults
            _cachedSettings = new UserSettings();
        }

        return _cachedSettings;
    }

    /// <summary>
    /// Saves user settings to disk.
    /// </summary>
    public async Task SaveAsync(UserSettings settings)
    {
        // The cache is updated before writing, so the new values stay in effect even if the disk
        // write fails.
        _cachedSettings = settings;
        
        try
        {
            // Ensure directory exists
            Directory.CreateDirectory(SettingsDirectory);
            
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            await File.WriteAllTextAsync(SettingsPath, json);
        }
        catch
        {
            // Silently fail if we can't write settings - app should still work
        }
    }

    /// <summary>
    /// Gets settings synchronously (loads from cache or disk).
    /// </summary>
    public UserSettings Load()
    {
        if (_cachedSettings != null)
            return _cachedSettings;

        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                _cachedSettings = JsonSerializer.Deserialize<UserSettings>(json, JsonOptions) ?? new UserSettings();
            }
            else
            {
                _cachedSettings = new UserSettings();
            }
        }
        catch
        {
            _cachedSettings = new UserSettings();
        }

        return _cachedSettings;
    }

    /// <summary>
    /// Saves settings synchronously.
    /// </summary>
    public void Save(UserSettings settings)
    {
        _cachedSettings = settings;
        
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // Silently fail if we can't write settings
        }
    }
}
