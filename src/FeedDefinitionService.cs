/*
 * Keeps each feed definition as one indented, camel-case JSON file in a single directory, named
 * from its sanitised Id. Saving and exporting serialize with the shared options and write through
 * AtomicFile. Importing goes through the strict loader, replaces the Id and then saves, so every
 * import lands in a new file. Listing reads every matching file through a lenient loader that logs
 * and drops failures, then sorts by CapturedUtc. Saving and deleting both map an Id to a path
 * through the same sanitising step, so they agree on file names.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace WelviRo;

/// <summary>
/// Saves, loads and deletes feed definitions as small JSON files in the
/// installation's definitions directory: one file per feed,
/// named <c>&lt;Id&gt;.welviro.json</c>. <see cref="LoadAllAsync"/>
/// hands over every definition, newest first, so the Control Center can
/// list them without any bookkeeping-file lookup of its own.
/// </summary>
public sealed class FeedDefinitionService
{
    // Indented so a captured definition is as reviewable on disk as in code.
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Set once in the constructor; every read, write and delete path is built from it, and only
    /// SaveAsync creates the folder.
    /// </summary>
    private readonly string _directory;

    /// <summary>Uses the default definitions directory (see <see cref="AppPaths"/>).</summary>
    public FeedDefinitionService() : this(AppPaths.DefinitionsDirectory) { }

    /// <summary>Uses a specific directory; chiefly for tests.</summary>
    public FeedDefinitionService(string directory)
    {
        _directory = directory;
    }

    /// <summary>The directory this service reads and writes.</summary>
    public string Directory => _directory;

    /// <summary>Every readable definition in the directory, newest capture first. Files that cannot be read are logged and skipped, not reported as errors.</summary>
    public async Task<List<FeedDefinition>> LoadAllAsync()
    {
        var results = new List<FeedDefinition>();
        // A missing directory means nothing has been saved yet, so an empty list is returned
        // instead of letting GetFiles throw DirectoryNotFoundException.
        if (!System.IO.Directory.Exists(_directory)) return results;

        // Files are read one after another; GetFiles returns them in no set order, so the final
        // sort alone decides what callers see.
        foreach (var file in System.IO.Directory.GetFiles(_directory, $"*{AppPaths.DefinitionFileExtension}"))
        {
            var definition = await LoadQuietlyAsync(file);
            if (definition != null) results.Add(definition);
        }
        // Sorting on CapturedUtc means a definition captured yesterday lists after one captured
        // today, whatever their file names.
        return results.OrderByDescending(d => d.CapturedUtc).ToList();
    }

    /// <summary>Reads one definition file; throws <see cref="InvalidDataException"/> when it is not a definition.</summary>
    public async Task<FeedDefinition> LoadFromFileAsync(string path)
    {
        var json = await File.ReadAllTextAsync(path, Encoding.UTF8);
        // A JSON literal null becomes the same InvalidDataException as the content check below,
        // while malformed JSON surfaces as the serializer's JsonException.
        var definition = JsonSerializer.Deserialize<FeedDefinition>(json, s_jsonOptions)
            ?? throw new InvalidDataException("File is not a feed definition.");
        // Rejected only when both are empty, so either one message type or a non-zero message
        // count is enough to pass.
        if (definition.MessageTypes.Count == 0 && definition.Provenance.TotalMessages == 0)
            throw new InvalidDataException("File is not a feed definition.");
        return definition;
    }

    /// <summary>Writes the definition to the definitions directory under its Id, atomically.</summary>
    public async Task SaveAsync(FeedDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The new Guid is written back onto the object, so the caller sees the Id the file was
        // saved under.
        if (string.IsNullOrWhiteSpace(definition.Id))
            definition.Id = Guid.NewGuid().ToString();
        // CreateDirectory does nothing when the folder exists, so it can run on every save.
        System.IO.Directory.CreateDirectory(_directory);
        var json = JsonSerializer.Serialize(definition, s_jsonOptions);
        await AtomicFile.WriteAllTextAsync(GetFilePath(definition.Id), json);
    }

    /// <summary>Copies a definition to a user-chosen path. Plain file, no special format.</summary>
    public async Task ExportAsync(FeedDefinition definition, string path)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var json = JsonSerializer.Serialize(definition, s_jsonOptions);
        // Unlike SaveAsync, a blank Id is not filled in and the path is used as given, not built
        // from the Id.
        await AtomicFile.WriteAllTextAsync(path, json);
    }

    /// <summary>Imports a definition file under a fresh unique Id (so re-importing the same file twice never overwrites an earlier one) and saves it.</summary>
    public async Task<FeedDefinition> ImportAsync(string path)
    {
        var definition = await LoadFromFileAsync(path);
        // Assigned before SaveAsync so the file name comes from this Id, not from the one stored
        // in the imported file.
        definition.Id = Guid.NewGuid().ToString();
        if (string.IsNullOrWhiteSpace(definition.Name))
            definition.Name = Path.GetFileNameWithoutExtension(path);
        await SaveAsync(definition);
        return definition;
    }

    /// <summary>True when a definition with the given Id existed and was deleted.</summary>
    public Task<bool> DeleteAsync(string id)
    {
        var path = GetFilePath(id);
        // Deletion is synchronous; the Task only wraps the result.
        if (!File.Exists(path)) return Task.FromResult(false);
        File.Delete(path);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Keeps only letters, digits and hyphens, so an Id of a/b c maps to abc plus the definition
    /// extension.
    /// </summary>
    private string GetFilePath(string id)
    {
        // Sanitise the Id so it can double as a file name; a Guid string is
        // always safe, but this guards against imported/renamed Ids.
        var safe = new string(id.Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray());
        // An Id such as ..\ reduces to nothing and gets a random name, which cannot be found
        // again, so DeleteAsync for that Id returns false.
        if (safe.Length == 0) safe = Guid.NewGuid().ToString();
        return Path.Combine(_directory, safe + AppPaths.DefinitionFileExtension);
    }

    private static async Task<FeedDefinition?> LoadQuietlyAsync(string path)
    {
        try
        {
            var json = await File.ReadAllTextAsync(path, Encoding.UTF8);
            // No content check here, so any JSON that deserializes is listed; a file holding
            // literal null yields null and is dropped by the caller without a warning.
            return JsonSerializer.Deserialize<FeedDefinition>(json, s_jsonOptions);
        }
        catch (Exception ex)
        {
            // Any I/O or JSON failure is logged with its path and swallowed so one bad file cannot
            // stop the listing.
            AppLogger.Warn("Could not read definition " + path + ": " + AppLogger.Describe(ex));
            return null;
        }
    }
}
