using System.IO;
using System.Text;
using WelviRo;

namespace WelviRo.Tests;

[Collection("AppPaths")]
public class DocumentViewTests : IDisposable
{
    private readonly string _dataRoot = Path.Combine(Path.GetTempPath(), "welviro-docview-" + Guid.NewGuid().ToString("N"));

    public DocumentViewTests() => AppPaths.DataRootOverride = _dataRoot;

    public void Dispose()
    {
        AppPaths.DataRootOverride = null;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dataRoot, true); } catch (IOException) { }
    }

    private static SearchCriteriaGroup Group(string segment, int field, bool mustExist, string phrase)
    {
        var g = new SearchCriteriaGroup(["MSH", "PID", "PV1"], 1) { SelectedSegment = segment };
        g.SelectedField = g.Fields.First(f => f.Index == field);
        g.MustExist = mustExist;
        g.Phrase = phrase;
        return g;
    }

    [Fact]
    public async Task AdvancedSearchGroupsSaveAndLoadBackWithTheirLogic()
    {
        var groups = new[] { Group("PID", 5, true, "DOE"), Group("PV1", 0, false, "") };
        var andSearch = new SavedSearch { Name = "and", UseAndLogic = true, Groups = groups.Where(g => g.IsValid).Select(g => g.ToSearchCriteria()).ToList() };
        var orSearch = new SavedSearch { Name = "or", UseAndLogic = false, Groups = [groups[0].ToSearchCriteria()] };

        var service = new SavedSearchService();
        await service.SaveAsync(andSearch);
        await service.SaveAsync(orSearch);

        var reloaded = new SavedSearchService();
        await reloaded.LoadAsync();
        Assert.Equal(["and", "or"], reloaded.SavedSearches.Select(s => s.Name));
        Assert.True(reloaded.SavedSearches[0].UseAndLogic);
        Assert.False(reloaded.SavedSearches[1].UseAndLogic);
        Assert.Equal(new SearchCriteria("PID", 5, 0, true, "DOE", false), reloaded.SavedSearches[0].Groups[0]);
        Assert.Equal(new SearchCriteria("PV1", 0, 0, false, "", false), reloaded.SavedSearches[0].Groups[1]);

        // A restored group shows the saved choice again.
        var restored = new SearchCriteriaGroup(["MSH", "PID", "PV1"], 1);
        restored.RestoreFromCriteria(reloaded.SavedSearches[0].Groups[0]);
        Assert.Equal(("PID", 5, "DOE"), (restored.SelectedSegment, restored.SelectedField.Index, restored.Phrase));

        // A file that could not be read is not overwritten by the next save.
        var file = Path.Combine(AppPaths.RoamingAppDataRoot, UiStrings.aKj());
        File.WriteAllText(file, "[{ \"name\": ");
        var afterBadRead = new SavedSearchService();
        await afterBadRead.LoadAsync();
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => afterBadRead.SaveAsync(new SavedSearch { Name = "new" }));
        Assert.Equal("[{ \"name\": ", File.ReadAllText(file));
    }

    [Fact]
    public void GroupWithoutSegmentIsNotASearchCriterion()
    {
        var empty = new SearchCriteriaGroup([], 1);
        Assert.False(empty.IsValid);
        Assert.True(Group("PID", 3, true, "x").IsValid);
    }

    [Fact]
    public async Task DeletingASavedSearchRenumbersAndMovesSwapNeighbours()
    {
        var service = new SavedSearchService();
        var a = new SavedSearch { Name = "a" }; var b = new SavedSearch { Name = "b" }; var c = new SavedSearch { Name = "c" };
        await service.SaveAsync(a); await service.SaveAsync(b); await service.SaveAsync(c);

        await service.ReorderAsync(c.Id, -1);
        await service.ReorderAsync(a.Id, -1); // already first: nothing moves
        await service.DeleteAsync(a.Id);

        var reloaded = new SavedSearchService();
        await reloaded.LoadAsync();
        Assert.Equal([("c", 0), ("b", 1)], reloaded.SavedSearches.Select(s => (s.Name, s.SortOrder)));
    }

    [Fact]
    public void EmbeddedPdfIsExtractedFromObx5()
    {
        var pdf = "%PDF-1.4\n" + new string('x', 200) + "\n%%EOF";
        var b64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf));
        var raw = "MSH|^~\\&|A|B|C|D|20240101||ORU^R01|1|P|2.5\rPID|1||123\r" +
                  "OBX|1|ED|PDF^Report||^AP^" + UiStrings.WR() + "^Base64^" + b64 + "||||||F\r";

        var (data, type, subtype) = Hl7Parser.ExtractEmbeddedDataFromRawMessage(raw);

        Assert.Equal(EmbeddedContentType.Pdf, type);
        Assert.Equal(UiStrings.WR(), subtype);
        Assert.Equal(pdf, Encoding.ASCII.GetString(Convert.FromBase64String(data!)));
    }

    [Fact]
    public void UnlabelledBase64InLastObx5FieldIsTakenAsPdfAndShortFieldsAreSkipped()
    {
        var b64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4\n" + new string('y', 150)));
        var unlabelled = "MSH|^~\\&|A|B|C|D|20240101||ORU^R01|1|P|2.5\rOBX|1|ED|DOC||^^^^" + b64;
        var (data, type, subtype) = Hl7Parser.ExtractEmbeddedDataFromRawMessage(unlabelled);
        Assert.Equal((EmbeddedContentType.Pdf, (string?)null), (type, subtype));
        Assert.Equal(b64, data);

        var shortField = "MSH|^~\\&|A|B|C|D|20240101||ORU^R01|1|P|2.5\rOBX|1|ED|DOC||^^^^QUJD|";
        Assert.Equal((null, EmbeddedContentType.None, null), Hl7Parser.ExtractEmbeddedDataFromRawMessage(shortField));
    }

    /// <summary>
    /// A document with three messages, one of them with two OBX segments, imported through its own store. (Disposing
    /// the document detaches it from the dispatcher, which WPF cannot run here; the test's end clears the pools.)
    /// </summary>
    private async Task<DocumentViewModel> DocumentAsync()
    {
        Directory.CreateDirectory(_dataRoot);
        var file = Path.Combine(_dataRoot, "feed.hl7");
        File.WriteAllText(file,
            "MSH|^~\\&|APP|FAC|RCV|RFAC|20240105103000||ADT^A01|C1|P|2.5\rPID|1||111||SMITH^JOHN\rPV1|1|I\r\n" +
            "MSH|^~\\&|APP|FAC|RCV|RFAC|20240105103000||ORU^R01|C2|P|2.5\rPID|1||222||JONES^MARY\rOBX|1|NM|GLU||5\rOBX|2|NM|K||4\r\n" +
            "MSH|^~\\&|APP|FAC|RCV|RFAC|20240105103000||ADT^A08|C3|P|2.5\rPID|1||333||SMITH^ANNA\r");
        var doc = new DocumentViewModel(Path.Combine(_dataRoot, "doc.db"));
        await doc.Repository.InitializeAsync();
        await doc.Repository.ImportFilesAsync([file], null, CancellationToken.None, excludeAcks: false);
        return doc;
    }

    [Fact]
    public async Task FieldFilterScanOfTheDocumentKeepsTheMatchingRows()
    {
        var doc = await DocumentAsync();
        var progress = new Progress<(long, long)>();

        var smith = await doc.ScanFilteredMessagesAsync("", null, [new FieldFilter("PID", 5, 1, "SMITH")], progress, CancellationToken.None);
        var notSmith = await doc.ScanFilteredMessagesAsync("", null, [new FieldFilter("PID", 5, 1, "SMITH", Exclude: true)], progress, CancellationToken.None);

        Assert.Equal(["C1", "C3"], smith.Rows.Select(r => r.ControlId));
        Assert.Equal(2, smith.MatchingIds.Count);
        Assert.Equal(["C2"], notSmith.Rows.Select(r => r.ControlId));
    }

    [Fact]
    public async Task ASecondCustomColumnFillsInOnTheRowsAlreadyShown()
    {
        var doc = await DocumentAsync();
        var page = await doc.ScanFilteredMessagesAsync("", null, [new FieldFilter("PID", 5, 1, "SMITH")], new Progress<(long, long)>(), CancellationToken.None);
        foreach (var row in page.Rows)
            doc.Rows.Add(row);

        await doc.AddCustomFieldColumnAsync("PID-5", "Name");
        await doc.AddCustomFieldColumnAsync("PID-3", "Id");

        Assert.Equal([("SMITH^JOHN", "111"), ("SMITH^ANNA", "333")], doc.Rows.Select(r => (r.CustomFields!["PID-5"], r.CustomFields["PID-3"])));
    }

    [Fact]
    public async Task AdvancedSearchListsTheStoredSegmentsAndFindsAMessageBySegmentAndField()
    {
        var doc = await DocumentAsync();

        Assert.Equal(["MSH", "OBX", "PID", "PV1"], await doc.GetDistinctSegmentsAsync(CancellationToken.None));

        var byObx = await doc.SearchAdvancedAsync([new SearchCriteria("OBX", 3, 1, true, "K", false)], true, 0, 250, null, CancellationToken.None);
        var mary = await doc.SearchAdvancedAsync([new SearchCriteria("PID", 5, 2, true, "mary", false)], true, 0, 250, null, CancellationToken.None);

        Assert.Equal(["C2"], byObx.Rows.Select(r => r.ControlId));
        Assert.Equal(["C2"], mary.Rows.Select(r => r.ControlId));
    }

    [Fact]
    public void EditOfOneSegmentRepetitionChangesOnlyThatRepetition()
    {
        const string raw = "MSH|^~\\&|A|B|C|D|20240101||ORU^R01|1|P|2.5\rOBX|1|NM|GLU||5\rOBX|2|NM|K||4~6\r";

        // As the tree and table edit pass them: the second OBX, the second repetition of its field 5.
        var edited = SqliteRepository.UpdateFieldInText(raw, "OBX", 5, 0, "9", fieldRepetitionIndex: 2, segmentRepetition: 2);

        Assert.Equal(raw.Replace("4~6", "4~9"), edited);
    }

    [Fact]
    public void RecordedTimelineEntriesHaveTheirOwnIdAndTime()
    {
        var before = DateTime.Now;
        // As ActivityTimelineService.Record makes them.
        var first = new ActivityEntry { Category = "Edit", Description = "a" };
        var second = new ActivityEntry { Category = "Edit", Description = "b" };

        Assert.False(string.IsNullOrEmpty(first.Id));
        Assert.NotEqual(first.Id, second.Id);
        Assert.InRange(first.Timestamp, before, DateTime.Now);
    }

#if WELVIRO_WPF_RUNTIME // the converter is a WPF IValueConverter, and PresentationFramework does not load on Linux
    [Fact]
    public void CustomColumnShowsTheRowValueForItsPath()
    {
        var fields = new Dictionary<string, string> { ["PID-5"] = "SMITH^JOHN" };
        var converter = new CustomFieldValueConverter();

        Assert.Equal("SMITH^JOHN", converter.Convert(fields, typeof(string), "PID-5", System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal("", converter.Convert(fields, typeof(string), "PV1-2", System.Globalization.CultureInfo.InvariantCulture));
    }
#endif
}
