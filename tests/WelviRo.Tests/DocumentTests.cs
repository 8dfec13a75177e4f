using System.IO;
using WelviRo;

namespace WelviRo.Tests;

/// <summary>
/// Document tabs as MainWindow drives them through MainViewModel. The view model's list, search,
/// filter, edit, delete and PHI jobs all end in the filter strip (Brush), the progress timer or a
/// dispatcher yield, which WPF cannot run here; they are reached at the store the document hands
/// them to (RepositoryTests) and named in the report.
/// </summary>
public sealed class DocumentTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("doc-tests").FullName;

    public DocumentTests() => AppPaths.DataRootOverride = dir;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private static string Msg(string control, string name) =>
        $"MSH|^~\\&|APP|FAC|RCV|RFAC|20240105103000||ADT^A01|{control}|P|2.5\r" +
        $"PID|1||111^^^HOSP^MR||{name}||19800101|M\r";

    [Fact]
    public async Task NewDocumentStoresTheImportedFileAndReadsItsMessagesBack()
    {
        string file = Path.Combine(dir, "feed.hl7");
        File.WriteAllText(file, Msg("C1", "SMITH^JOHN") + "\n" + Msg("C2", "JONES^MARY"));
        var main = new MainViewModel();
        var doc = main.CreateNewDocument();
        await doc.EnsureDatabaseAsync();
        doc.AddFiles([file]);
        // What ImportPathsAsync hands the store before the list refresh, which needs WPF.
        await doc.Repository.ImportFilesAsync(doc.SourceFiles.ToArray(), null, CancellationToken.None, false);

        Assert.Same(doc, main.ActiveDocument);
        Assert.Contains("|C2|", await doc.GetRawMessageAsync(2));
        Assert.Contains("JONES^MARY", await doc.GetRawMessageAsync(2));
    }

    // CloseDocument detaches the tab first (WPF), then hands its storage to ReleaseStorageAsync.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ReleasedStorageIsDeletedOnlyWhenAsked(bool deleteBackingFiles)
    {
        var doc = new MainViewModel().CreateNewDocument();
        await doc.EnsureDatabaseAsync();
        Assert.True(File.Exists(doc.DatabasePath));

        await doc.ReleaseStorageAsync(deleteBackingFiles);

        Assert.Equal(!deleteBackingFiles, File.Exists(doc.DatabasePath));
    }

    [Fact]
    public void MovedDocumentTakesItsNewPlaceAndOutOfRangeMovesAreIgnored()
    {
        var main = new MainViewModel();
        var a = main.CreateNewDocument();
        var b = main.CreateNewDocument();
        var c = main.CreateNewDocument();

        main.MoveDocument(2, 0);
        main.MoveDocument(0, 3);

        Assert.Equal([c, a, b], main.Documents);
    }

    [Fact]
    public void StartupSweepDeletesOrphanSessionFilesButKeepsUntitledOnes()
    {
        string orphan = Path.Combine(AppPaths.SessionsDirectory, "old_session.db");
        string untitled = Path.Combine(AppPaths.SessionsDirectory, "Untitled_1234.db");
        File.WriteAllText(orphan, "");
        File.WriteAllText(untitled, "");

        _ = new MainViewModel();

        Assert.False(File.Exists(orphan));
        Assert.True(File.Exists(untitled));
    }
}
