/*
 * Each test builds a fresh SQLite store from the same five messages and checks what the store
 * reads back by control id: paging, per-file and per-type counts, free-text matching, sorted id
 * lists, field filters, deletion and PHI removal. The messages come from two files, one plain and
 * one gzip. ImportedStoreAsync calls InitializeAsync before ImportFilesAsync, and every query here
 * runs only after both have finished.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using WelviRo;

namespace WelviRo.Tests;

/// <summary>
/// The per-document message store, used as the document and receive windows use it: a store file is
/// created, HL7 files are imported (one plain, one gzip), then rows are read, counted, deleted and
/// stripped of PHI.
/// </summary>
public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder and
    /// its own doc.db inside it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("repo-tests").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections are closed first so they do not keep doc.db open while the
        // folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Segments end in \r, and each message sets MSH-7 from time, MSH-9 from type, MSH-10 from
    /// control, PID-3 from mrn and PID-5 from name. The tests identify rows by the control id C1 to
    /// C5.
    /// </summary>
    private static string Msg(string type, string control, string name, string mrn, string time = "20240105103000", string facility = "FAC") =>
        $"MSH|^~\\&|APP|{facility}|RCV|RFAC|{time}||{type}|{control}|P|2.5\r" +
        $"PID|1||{mrn}^^^HOSP^MR||{name}||19800101|M\r" +
        "PV1|1|I\r";

    /// <summary>Writes one plain file with three messages and one gzip file with two, and imports both.</summary>
    private async Task<SqliteRepository> ImportedStoreAsync()
    {
        string plain = Path.Combine(dir, "feed.hl7");
        // Messages are joined by "\n" on top of their \r segment ends. C3's name holds a literal %
        // for the wildcard check.
        File.WriteAllText(plain,
            Msg("ADT^A01", "C1", "SMITH^JOHN", "111") + "\n" +
            Msg("ADT^A08", "C2", "JONES^MARY", "222", "20240106080000") + "\n" +
            Msg("ORU^R01", "C3", "BROWN^a%b", "333", "20240107120000", "LAB"));
        // C5 has an empty PID-5, which lets the name sort show where blanks go.
        string gz = Path.Combine(dir, "more.hl7.gz");
        // The using block closes the gzip stream, which writes its footer before the file is
        // imported.
        using (var gzip = new GZipStream(File.Create(gz), CompressionLevel.Fastest))
        {
            var bytes = Encoding.UTF8.GetBytes(
                Msg("ADT^A01", "C4", "SMITH^ANNA", "444") + "\n" +
                Msg("ORU^R01", "C5", "", "555", "20240108000000", "LAB"));
            gzip.Write(bytes);
        }

        var repo = new SqliteRepository(Path.Combine(dir, "doc.db"));
        await repo.InitializeAsync();
        // The plain file is listed first, so rows are stored C1 to C3 and then C4 and C5, which is
        // the default order later asserts rely on.
        await repo.ImportFilesAsync([plain, gz], null, CancellationToken.None, excludeAcks: false);
        return repo;
    }

    private static Task<SearchPageResult> PageAsync(SqliteRepository repo, string query = "", List<FieldFilter>? filters = null, long skip = 0, int pageSize = 50) =>
        repo.SearchPageAsync(query, null, pageSize, filters, null, 0, skip, CancellationToken.None);

    [Fact]
    public async Task ImportedFilesReadBackAsPageOfRows()
    {
        using var repo = await ImportedStoreAsync();

        var page = await PageAsync(repo);

        Assert.Equal(5, page.TotalMatches);
        Assert.Equal(["C1", "C2", "C3", "C4", "C5"], page.Rows.Select(r => r.ControlId));
        var first = page.Rows[0];
        // RowNumber counts from 1. File is the bare file name, and PatientName shows the ^
        // separator of SMITH^JOHN as a space.
        Assert.Equal((1, "feed.hl7", "ADT^A01", "SMITH JOHN", "20240105103000"), (first.RowNumber, first.File, first.MsgType, first.PatientName, first.Msh7));
        Assert.StartsWith("MSH|^~\\&|APP|FAC|", first.MshRaw);
        Assert.Equal("more.hl7.gz", page.Rows[3].File);

        var counts = await repo.GetMessageCountsByFileAsync(CancellationToken.None);
        Assert.Equal(3, counts["feed.hl7"]);
        Assert.Equal(2, counts["more.hl7.gz"]);
    }

    [Fact]
    public async Task PageSkipsEarlierMatchesAndNumbersRowsFromTheSkip()
    {
        using var repo = await ImportedStoreAsync();

        // Skipping two with a page of two returns the third and fourth matches, numbered 3 and 4
        // rather than 1 and 2. TotalMatches still counts all five.
        var page = await PageAsync(repo, skip: 2, pageSize: 2);

        Assert.Equal(5, page.TotalMatches);
        Assert.Equal([("C3", 3), ("C4", 4)], page.Rows.Select(r => (r.ControlId, r.RowNumber)));
    }

    [Fact]
    public async Task CountsAndListsDistinctMessageTypes()
    {
        using var repo = await ImportedStoreAsync();

        Assert.Equal(["ADT^A01", "ADT^A08", "ORU^R01"], await repo.GetMessageTypesAsync());
        var counts = await repo.GetMessageTypeCountsAsync(CancellationToken.None);
        // Counts come largest first. ADT^A01 and ORU^R01 tie at 2 and come out in that order, and
        // ADT^A08 with 1 is last.
        Assert.Equal([("ADT^A01", 2L), ("ORU^R01", 2L), ("ADT^A08", 1L)], counts.Select(c => (c.Value, c.Count)));
        Assert.Equal(2, await repo.CountMatchesAsync("", "ORU^R01", CancellationToken.None));
        Assert.Equal(["ADT^A01", "ADT^A08"], await repo.GetAdtEventTypesAsync(CancellationToken.None));
    }

    [Fact]
    public async Task FreeTextCountUsesWholeQueryOrEveryShortTerm()
    {
        using var repo = await ImportedStoreAsync();

        // Every term has three or more characters: the whole query is one case-insensitive pattern.
        Assert.Equal(2, await repo.CountMatchesAsync("smith", null, CancellationToken.None));
        // Both terms are long, so "SMITH MARY" is searched as one string. No message holds it,
        // because names are stored as SMITH^JOHN and JONES^MARY.
        Assert.Equal(0, await repo.CountMatchesAsync("SMITH MARY", null, CancellationToken.None));
        // A short term switches to per-term patterns: each term must occur somewhere in the message.
        Assert.Equal(1, await repo.CountMatchesAsync("C4 SMITH", null, CancellationToken.None));
        // Operator words are dropped there, and a quoted phrase is one term.
        Assert.Equal(1, await repo.CountMatchesAsync("C4 AND \"SMITH^ANNA\"", null, CancellationToken.None));
        // C1 and SMITH^ANNA never occur in the same message, since SMITH^ANNA is only in C4, so
        // every term must match and the count is 0.
        Assert.Equal(0, await repo.CountMatchesAsync("C1 AND \"SMITH^ANNA\"", null, CancellationToken.None));
        // Wildcard characters in a term are matched literally.
        Assert.Equal(1, await repo.CountMatchesAsync("a%", null, CancellationToken.None));
    }

    [Fact]
    public async Task MatchingIdsFollowTheSortWithBlanksLast()
    {
        using var repo = await ImportedStoreAsync();
        var page = await PageAsync(repo);
        // Maps a control id to the store's row id as read from the default page.
        long Id(string control) => page.Rows.Single(r => r.ControlId == control).Id;

        // Ascending by name gives BROWN, JONES, SMITH^ANNA, SMITH^JOHN. C5's empty name comes last
        // even though an empty string would sort first in plain string order.
        var byName = await repo.ListMatchingIdsAsync("", null, new MessageSort(MessageSortColumn.PatientName, false), CancellationToken.None);
        // With no sort given, the ORU ids come back in import order, C3 then C5.
        var onlyOru = await repo.ListMatchingIdsAsync("", "ORU^R01", null, CancellationToken.None);

        Assert.Equal(new[] { "C3", "C2", "C4", "C1", "C5" }.Select(Id), byName);
        Assert.Equal(new[] { "C3", "C5" }.Select(Id), onlyOru);
    }

    [Fact]
    public async Task FieldFilterOnMessageTypeKeepsOrExcludesRows()
    {
        using var repo = await ImportedStoreAsync();

        // The same type filter with Exclude set returns the complement, and both results keep
        // import order.
        var oru = await PageAsync(repo, filters: [new FieldFilter("MSH", 9, 0, "ORU^R01", OnMessageType: true)]);
        var notOru = await PageAsync(repo, filters: [new FieldFilter("MSH", 9, 0, "ORU^R01", Exclude: true, OnMessageType: true)]);

        Assert.Equal(["C3", "C5"], oru.Rows.Select(r => r.ControlId));
        Assert.Equal(2, oru.TotalMatches);
        Assert.Equal(["C1", "C2", "C4"], notOru.Rows.Select(r => r.ControlId));
    }

    [Fact]
    public async Task DeletedMessageIsGone()
    {
        using var repo = await ImportedStoreAsync();
        var id = (await PageAsync(repo)).Rows.Single(r => r.ControlId == "C2").Id;

        // C2 was the only ADT^A08 message, so deleting it also removes that type from
        // GetMessageTypesAsync, which lists only types still stored.
        await repo.DeleteMessageAsync(id, CancellationToken.None);

        var page = await PageAsync(repo);
        Assert.Equal(["C1", "C3", "C4", "C5"], page.Rows.Select(r => r.ControlId));
        Assert.Equal(["ADT^A01", "ORU^R01"], await repo.GetMessageTypesAsync());
    }

    [Fact]
    public async Task RemovePhiRewritesTheStoredTextOfTheListedMessages()
    {
        using var repo = await ImportedStoreAsync();
        var rows = (await PageAsync(repo)).Rows;
        var c1 = rows.Single(r => r.ControlId == "C1").Id;

        // Only the listed id is rewritten. C4, also a SMITH, keeps its name, as the next two
        // counts show.
        await repo.RemovePhiFromMessagesAsync([c1], CancellationToken.None);

        Assert.Equal(0, await repo.CountMatchesAsync("SMITH^JOHN", null, CancellationToken.None));
        Assert.Equal(1, await repo.CountMatchesAsync("SMITH^ANNA", null, CancellationToken.None));
        // The rewritten message is still stored compressed and still a C1 ADT message.
        var page = await PageAsync(repo, filters: [new FieldFilter("MSH", 9, 0, "ADT^A01", OnMessageType: true)]);
        Assert.Equal(["C1", "C4"], page.Rows.Select(r => r.ControlId));
        // The text following the control id in MSH survives the rewrite, so the message header is
        // left readable.
        Assert.Equal(1, await repo.CountMatchesAsync("C1|P|2.5", null, CancellationToken.None));
    }
}
