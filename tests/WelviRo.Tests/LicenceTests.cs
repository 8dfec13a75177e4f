using System.IO;
using StandInServers;
using WelviRo;

namespace WelviRo.Tests;

// Update check and download against the stand-in server, reached through the program's
// server-address setting.
public sealed class LicenceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("welviro-updates-").FullName;
    private readonly StandInServer _server;

    public LicenceTests()
    {
        _server = new StandInServer(_folder);
        Environment.SetEnvironmentVariable(UpdateServiceConfig.ServerBaseVariable, _server.BaseAddress);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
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
}
