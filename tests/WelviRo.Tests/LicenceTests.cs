using System.IO;
using System.Text;
using System.Text.Json;
using StandInServers;
using WelviRo;

namespace WelviRo.Tests;

[CollectionDefinition("AppPaths", DisableParallelization = true)]
public sealed class AppPathsCollection { }

// Licence, update check and download against the stand-in server, reached through the
// program's server-address setting; the program's files go to a temporary data root.
[Collection("AppPaths")]
public sealed class LicenceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("welviro-updates-").FullName;
    private readonly string _dataRoot = Directory.CreateTempSubdirectory("welviro-data-").FullName;
    private readonly StandInServer _server;

    public LicenceTests()
    {
        _server = new StandInServer(_folder);
        Environment.SetEnvironmentVariable(UpdateServiceConfig.ServerBaseVariable, _server.BaseAddress);
        AppPaths.DataRootOverride = _dataRoot;
    }

    public void Dispose()
    {
        AppPaths.DataRootOverride = null;
        _server.Dispose();
        Directory.Delete(_folder, true);
        Directory.Delete(_dataRoot, true);
    }

    private static string LicenceFile => Path.Combine(AppPaths.LocalAppDataRoot, Res.Str("License.FileName"));

    private static void WriteLicence(object content) => File.WriteAllText(LicenceFile, JsonSerializer.Serialize(content));

    [Fact]
    public void FreshLicenceIsTrialWithAllDaysLeftAndIsSaved()
    {
        var licence = new LicenseService().GetLicense();

        Assert.Equal(LicenseType.Trial, licence.Type);
        Assert.Equal(LicenseInfo.TrialDays, licence.TrialDaysRemaining);
        Assert.False(licence.IsTrialExpired);
        Assert.Equal(LicenseType.Trial, new LicenseService().GetLicense().Type);
        Assert.True(File.Exists(LicenceFile));
    }

    [Fact]
    public void StoredTrialRulesOldTrialExpiresOldSchemaResetsCorruptFileStartsTrial()
    {
        var started = DateTime.UtcNow.AddDays(-31);
        WriteLicence(new { SchemaVersion = 2, Type = "Trial", TrialStartDate = started });
        var expired = new LicenseService().GetLicense();
        Assert.True(expired.IsTrialExpired);
        Assert.False(expired.IsValid);
        Assert.Equal(0, expired.TrialDaysRemaining);

        // A file from before schema 2 claiming Registered goes back to Trial, keeping its start date.
        WriteLicence(new { SchemaVersion = 1, Type = "Registered", TrialStartDate = started, RegistrationNumber = "R-1" });
        var migrated = new LicenseService().GetLicense();
        Assert.Equal(LicenseType.Trial, migrated.Type);
        Assert.Equal(started, migrated.TrialStartDate.ToUniversalTime(), TimeSpan.FromSeconds(1));
        Assert.True(migrated.IsTrialExpired);

        // A corrupt file is replaced by a fresh trial.
        File.WriteAllText(LicenceFile, "{ not json");
        var fresh = new LicenseService().GetLicense();
        Assert.Equal(LicenseType.Trial, fresh.Type);
        Assert.Equal(LicenseInfo.TrialDays, fresh.TrialDaysRemaining);
    }

    [Fact]
    public async Task ActivationRefusedByServerKeepsTrial()
    {
        var service = new LicenseService();
        var changed = 0;
        service.GetLicense();
        service.LicenseChanged += (_, _) => changed++;

        var result = await service.VerifyRegistrationAsync("user@example.org", "secret");

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        Assert.Equal(LicenseType.Trial, service.GetLicense().Type);
        Assert.Equal(LicenseType.Trial, new LicenseService().GetLicense().Type);
        Assert.Equal(0, changed);
        var post = Assert.Single(_server.Posts);
        Assert.Contains("machine_id", post.Body);
    }

    [Fact]
    public void OfflineLicenceFileWithBadSignatureOrFormatIsRejected()
    {
        var payload = JsonSerializer.Serialize(new { registration_number = "R-1", email = "a@b.c", issued_at = DateTime.UtcNow });
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        var file = Path.Combine(_dataRoot, "licence.lic");
        var service = new LicenseService();

        File.WriteAllText(file, body + "." + Convert.ToBase64String(new byte[32]));
        var forged = service.ImportLicenseFile(file);
        Assert.False(forged.Success);
        Assert.Equal(Res.Str("License.InvalidOrTampered"), forged.ErrorMessage);

        File.WriteAllText(file, body);
        Assert.Equal(Res.Str("License.BadFormat"), service.ImportLicenseFile(file).ErrorMessage);
        Assert.Equal(LicenseType.Trial, service.GetLicense().Type);
    }

    private string AddInstaller(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task UpdateCheckFindsNewerVersionAndDownloadPassesSha256()
    {
        var bytes = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
        AddInstaller("Setup_1.0.0.exe", new byte[] { 1 });
        AddInstaller("Setup_99.2.1.exe", bytes);
        using var service = new UpdateService();

        var update = await service.CheckForUpdateAsync();

        Assert.NotNull(update);
        Assert.Equal("99.2.1", update!.Version);
        var downloaded = await service.DownloadUpdateAsync(update);
        Assert.Equal(bytes, File.ReadAllBytes(downloaded!));
        File.Delete(downloaded!);
        // The verified download is reported to the tracking endpoint (fire and forget).
        for (var i = 0; i < 50 && !_server.Posts.Any(p => p.Path.Contains("track-activity")); i++) await Task.Delay(100);
        Assert.Contains(_server.Posts, p => p.Path.Contains("track-activity"));
    }

    [Fact]
    public async Task TamperedDownloadFailsSha256CheckAndIsDeleted()
    {
        var installer = AddInstaller("Setup_99.3.0.exe", new byte[] { 1, 2, 3, 4 });
        using var service = new UpdateService();
        var update = await service.CheckForUpdateAsync();
        File.WriteAllBytes(installer, new byte[] { 1, 2, 3, 5 });

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadUpdateAsync(update!));

        var updatesDir = Path.Combine(AppPaths.TempRoot, "Updates");
        Assert.False(File.Exists(Path.Combine(updatesDir, "Setup_99.3.0.exe")));
    }

    [Fact]
    public async Task UpdateCheckOffersNothingForOlderVersionAndReportsServerErrors()
    {
        using var service = new UpdateService();
        // No installer on the server: the manifest request fails.
        var (none, error) = await service.CheckForUpdateWithErrorAsync();
        Assert.Null(none);
        Assert.Contains("404", error);
        Assert.Null(await service.CheckForUpdateAsync());

        AddInstaller("Setup_0.1.exe", new byte[] { 9 });
        var (older, noError) = await service.CheckForUpdateWithErrorAsync();
        Assert.Null(older);
        Assert.Null(noError);
    }

    [Fact]
    public void OldSessionFilesMoveOutOfTempRootAndSettingsFollow()
    {
        var oldRoot = AppPaths.LegacyTempRoot;
        Directory.CreateDirectory(oldRoot);
        var moved = Path.Combine(oldRoot, "a.db");
        File.WriteAllText(moved, "db");
        File.WriteAllText(moved + "-wal", "wal");
        var alreadyThere = Path.Combine(oldRoot, "b.db");
        File.WriteAllText(Path.Combine(AppPaths.SessionsDirectory, "b.db"), "db");
        var elsewhere = Path.Combine(_dataRoot, "c.db");
        File.WriteAllText(elsewhere, "db");
        File.WriteAllText(Path.Combine(oldRoot, "activity-timeline.db"), "timeline");
        var settingsService = new UserSettingsService();
        var settings = settingsService.Load();
        settings.LastSessionDocuments = new List<RestoredDocument>
        {
            new() { DatabasePath = moved }, new() { DatabasePath = alreadyThere }, new() { DatabasePath = elsewhere },
        };
        settingsService.Save(settings);

        SessionMigrationService.MigrateFromLegacyTempRoot(new UserSettingsService());

        var target = Path.Combine(AppPaths.SessionsDirectory, "a.db");
        Assert.True(File.Exists(target) && File.Exists(target + "-wal"));
        Assert.False(File.Exists(moved));
        Assert.True(File.Exists(elsewhere));
        Assert.True(File.Exists(AppPaths.ActivityTimelineDbPath));
        var saved = new UserSettingsService().Load().LastSessionDocuments.Select(d => d.DatabasePath);
        Assert.Equal(new[] { target, Path.Combine(AppPaths.SessionsDirectory, "b.db"), elsewhere }, saved);
    }

    private async Task<bool> WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        return condition();
    }

    [Fact]
    public async Task UsageSessionPostsStartAndEndRowsAndKeepsThemUntilAccepted()
    {
        var queue = Path.Combine(_dataRoot, "usage-queue.json");
        UsageTelemetryService Create(string endpoint) => new(null, queue,
            () => new UsageTelemetryService.TelemetryIdentity(null, "machine-1", "9.9.9"), () => true,
            _server.BaseAddress + endpoint, TimeSpan.FromHours(1));

        // A server that refuses (non-2xx) leaves the start row queued on disk.
        var refused = Create("/api/refused.php");
        refused.StartSession();
        Assert.True(await WaitFor(() => _server.Posts.Count == 1));
        await refused.FlushNowAsync();
        Assert.Equal("session_start", Assert.Single(refused.GetPendingEvents()).Type);

        // The next start reads the queue back and sends it with its own rows once accepted.
        var service = Create("/api/app-usage.php");
        service.StartSession();
        Assert.True(await WaitFor(() => service.GetPendingEvents().Count == 0));
        service.EndSession();
        Assert.Empty(service.GetPendingEvents());
        var bodies = _server.Posts.Where(p => p.Path == "/api/app-usage.php").Select(p => p.Body).ToList();
        var events = bodies.SelectMany(b => JsonDocument.Parse(b).RootElement.GetProperty("events").EnumerateArray())
            .Select(e => (Session: e.GetProperty("session_id").GetString(), Type: e.GetProperty("type").GetString())).ToList();
        Assert.Equal(new[] { "session_start", "session_start", "session_end" }, events.Select(e => e.Type));
        Assert.Equal(service.SessionId, events[2].Session);
        Assert.All(bodies, b => Assert.Contains("machine-1", b));
    }

#if WELVIRO_WPF_RUNTIME // CrashReporter hands reports to App.Diagnostics: App is a WPF Application, which does not load on Linux
    [Fact]
    public void UnhandledExceptionReachesTheDiagnosticsServerAsAReport()
    {
        Environment.SetEnvironmentVariable("WELVIRO_DIAG_TEST_ENDPOINT", _server.BaseAddress + "/api/app-diagnostics.php");

        // What App's handlers do with an exception nobody caught while the process ends.
        global::App.Diagnostics.CrashReporter.Report(UiStrings.S(), new InvalidOperationException("boom"), wait: true);

        Assert.Contains(_server.Posts, p => p.Path.Contains("diagnostics") && p.Body.Contains(nameof(InvalidOperationException)));
    }
#endif
}
