/*
 * Round-trips UserSettingsService through settings.json and checks its defaults for an unreadable
 * file. Checks how RecentFilesService orders, caps, groups and prunes entries, plus a few static
 * pieces: resource keys, embedded help topics and the network usage tracker. The constructor
 * points the static AppPaths.DataRootOverride at a fresh folder, and Dispose sets it back to null
 * before deleting the folder. Because the override is shared static state, the class sits in the
 * AppPaths collection, which keeps xUnit from running it in parallel with other classes in that
 * collection.
 */
using System.IO;
using System.Text.Json;
using WelviRo;

namespace WelviRo.Tests;

// Settings are kept under the program's data root, moved to a temporary folder for these tests.
[Collection("AppPaths")]
public sealed class SettingsTests : IDisposable
{
    private readonly string _dataRoot = Directory.CreateTempSubdirectory("welviro-settings-").FullName;

    public SettingsTests() => AppPaths.DataRootOverride = _dataRoot;

    public void Dispose()
    {
        AppPaths.DataRootOverride = null;
        Directory.Delete(_dataRoot, true);
    }

    private static string SettingsFile => Path.Combine(AppPaths.RoamingAppDataRoot, "settings.json");

    [Fact]
    public void SavedSettingsLoadAgainWithTheirValues()
    {
        var settings = new UserSettings
        {
            Theme = AppTheme.Dark,
            TextSizePercent = 130,
            Hl7ViewMode = Hl7ViewMode.TreeView,
            ShowEmptyFields = true,
            RestoreOpenFilesOnLaunch = false,
            SegmentNameColor = "#FF0000",
            LastSessionSchemaVersion = 1,
            LastSessionDocuments = [new RestoredDocument { Files = ["a.hl7"], DatabasePath = "s.db", WasActive = true }],
        };
        // Saving and loading use separate service instances, so the loaded values must come from
        // the file rather than from memory.
        new UserSettingsService().Save(settings);

        var loaded = new UserSettingsService().Load();

        // NotSame proves Load built a new object rather than handing back the one that was saved.
        Assert.NotSame(settings, loaded);
        Assert.Equal(AppTheme.Dark, loaded.Theme);
        Assert.Equal(130, loaded.TextSizePercent);
        Assert.Equal(Hl7ViewMode.TreeView, loaded.Hl7ViewMode);
        Assert.True(loaded.ShowEmptyFields);
        Assert.False(loaded.RestoreOpenFilesOnLaunch);
        Assert.Equal("#FF0000", loaded.SegmentNameColor);
        var doc = Assert.Single(loaded.LastSessionDocuments);
        Assert.Equal(["a.hl7"], doc.Files);
        Assert.Equal("s.db", doc.DatabasePath);
        Assert.True(doc.WasActive);
    }

    /// <summary>
    /// Two failure cases are covered: malformed JSON, and valid JSON whose value is null. Both must
    /// give a default UserSettings rather than throwing or returning null.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public async Task UnreadableSettingsFileGivesDefaults(string content)
    {
        // The settings folder may not exist yet in a fresh data root, so it is created before the
        // file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, content);

        // The synchronous and asynchronous loaders are checked against the same file.
        foreach (var loaded in new[] { new UserSettingsService().Load(), await new UserSettingsService().LoadAsync() })
        {
            Assert.Equal(AppTheme.Light, loaded.Theme);
            Assert.Equal(100, loaded.TextSizePercent);
            Assert.True(loaded.RememberWindowPosition);
            Assert.True(loaded.RestoreOpenFilesOnLaunch);
            Assert.Empty(loaded.LastSessionDocuments);
        }
    }

    private string RecentFile => Path.Combine(_dataRoot, "recent-files.json");

    [Fact]
    public async Task RecentFilesKeepTheNewestTenWithAReopenedFileFirst()
    {
        var recent = new RecentFilesService(RecentFile);
        // Twelve files are added in order, newest first, and the list is capped at ten. That
        // leaves f12 down to f3, with f1 and f2 dropped.
        await recent.AddFilesAsync([.. Enumerable.Range(1, 12).Select(i => $"/data/f{i}.hl7")]);
        // /DATA/F5.hl7 matches f5 without regard to case. The old entry is removed and the new
        // casing goes to the front, so the count stays at ten and f5 appears once.
        await recent.AddFileAsync("/DATA/F5.hl7");

        Assert.Equal(10, recent.RecentFiles.Count);
        Assert.Equal("/DATA/F5.hl7", recent.RecentFiles[0].Path);
        Assert.Equal(["/data/f12.hl7", "/data/f11.hl7"], recent.RecentFiles.Skip(1).Take(2).Select(e => e.Path));
        Assert.Single(recent.RecentFiles, e => e.Path.Equals("/data/f5.hl7", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(recent.RecentFiles, e => e.Path is "/data/f1.hl7" or "/data/f2.hl7");

        var reloaded = new RecentFilesService(RecentFile);
        await reloaded.LoadAsync();
        // Reloading drops entries whose files are not on disk, and none of these paths exist.
        Assert.Empty(reloaded.RecentFiles); // none of these files exist on disk
    }

    [Fact]
    public async Task AFileSetIsOneEntryAndReopeningItInAnyOrderMovesIt()
    {
        var recent = new RecentFilesService(RecentFile);
        string[] set = ["/in/msgs/a.hl7", "/in/msgs/b.hl7"];
        await recent.AddFileSetAsync(set);
        await recent.AddFileAsync("/in/other.hl7");
        // The same two paths in a different order and case count as the earlier set. That set
        // moves to the front and takes the newly given first path, /IN/MSGS/B.hl7, as its Path.
        await recent.AddFileSetAsync(["/IN/MSGS/B.hl7", "/in/msgs/a.hl7"]);
        // A set of one file is stored as a plain entry, not a group.
        await recent.AddFileSetAsync(["/in/single.hl7"]);

        Assert.Equal(["/in/single.hl7", "/IN/MSGS/B.hl7", "/in/other.hl7"], recent.RecentFiles.Select(e => e.Path));
        var group = recent.RecentFiles[1];
        Assert.True(group.IsGroup);
        // The group's label gives the file count and the folder name in the casing of the latest
        // add.
        Assert.Equal("2 files in MSGS", group.DisplayName);
        Assert.False(recent.RecentFiles[0].IsGroup);
    }

    [Fact]
    public async Task LoadingDropsGoneFilesAndShrinksASetWithOneSurvivor()
    {
        string dir = Directory.CreateDirectory(Path.Combine(_dataRoot, "msgs")).FullName;
        string kept = Path.Combine(dir, "kept.hl7"), gone = Path.Combine(dir, "gone.hl7"), alsoGone = Path.Combine(dir, "also.hl7");
        File.WriteAllText(kept, "MSH|^~\\&|");
        var recent = new RecentFilesService(RecentFile);
        // kept.hl7 exists on disk but gone.hl7 and also.hl7 do not, so loading must prune them.
        await recent.AddFileSetAsync([gone, kept]);
        await recent.AddFileAsync(alsoGone);
        await recent.AddRemoteFilesAsync([new RemoteFileInfo2
        {
            LocalPath = Path.Combine(dir, "cache.hl7"), RemotePath = "/out/x.hl7", Host = "srv", Port = 22,
            Protocol = default, Username = "u",
        }]);

        // Before reload the list is remote, also.hl7, then the set. On reload also.hl7 is dropped,
        // and the set shrinks to kept.hl7 as a single non-group entry named by its file. The
        // remote entry stays even though its local cache file was never written, and it is shown
        // as host:remote path.
        var reloaded = new RecentFilesService(RecentFile);
        await reloaded.LoadAsync();

        Assert.Equal(2, reloaded.RecentFiles.Count);
        Assert.True(reloaded.RecentFiles[0].IsRemote);
        Assert.Equal("srv:/out/x.hl7", reloaded.RecentFiles[0].DisplayName);
        Assert.Equal(kept, reloaded.RecentFiles[1].Path);
        Assert.False(reloaded.RecentFiles[1].IsGroup);
        Assert.Equal("kept.hl7", reloaded.RecentFiles[1].DisplayName);
    }

    // The help window's view model needs WPF even to be built, so the shipped topics are read here the way
    // its LoadTopics reads them: the table of contents and each page under the names the code asks for.
    [Fact]
    public void MessageTextHighlightReadsTheColoursSettingsWrites()
    {
        // SettingsWindow writes the chosen segment-name and delimiter colours under these keys.
        Assert.Equal(("AccentBrush", "SyntaxDelimiterBrush"), (ResourceKeys.SyntaxSegmentName, ResourceKeys.SyntaxFieldSeparator));
    }

    [Fact]
    public void ShippedHelpTopicsHoldThePagesTheProgramOpensByName()
    {
        // Opens an embedded resource from the assembly that defines HelpTopic, named by
        // UiStrings.fC() followed by path. It returns null when no such resource exists.
        static string? Read(string path)
        {
            using var stream = typeof(HelpTopic).Assembly.GetManifestResourceStream(UiStrings.fC() + path);
            return stream == null ? null : new StreamReader(stream).ReadToEnd();
        }

        var toc = JsonSerializer.Deserialize<HelpTableOfContents>(Read(UiStrings.aWh())!)!;

        Assert.Equal(["hl7_lookup.md", "ThirdPartyNotices"], toc.Topics.Select(t => t.Id));
        // Each topic file must begin with a level-one heading equal to its title. A missing
        // resource reads as null and fails the check.
        Assert.All(toc.Topics, t => Assert.StartsWith("# " + t.Title, Read(t.File)));
    }

    [Fact]
    public void ReportedNetworkBytesShowInTheResourceMonitorRate()
    {
        // The tracker is static, so these 6000 bytes add to whatever other tests reported. The
        // check only needs the rate to be above zero.
        NetworkUsageTracker.ReportBytesSent(3000);
        NetworkUsageTracker.ReportBytesReceived(3000);
        Thread.Sleep(150); // rates are taken at least a tenth of a second apart

        // The 150 ms sleep ensures the tracker will take a new rate sample when asked.
        Assert.True(NetworkUsageTracker.GetBytesPerSecond() > 0);
    }
}
