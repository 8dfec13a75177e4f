/*
 * Tests the feed profile and the message-volume graph over one SQLite store of five HL7 messages,
 * built fresh in a temporary folder. Each test calls StoreAsync first, and some insert more
 * messages before loading. The profile tests load through FeedProfileViewModel.LoadAsync and check
 * counts, shares, facility grouping, hourly gaps, segment figures, the cache and a CSV export. The
 * other tests check MSH-4 parsing, the range the graph opens on, what GraphViewModel loads, and
 * the store's hourly counts with and without a facility filter.
 */
using System.IO;
using WelviRo;

namespace WelviRo.Tests;

/// <summary>
/// The message-volume graph and the feed profile over one document's store: two message types from
/// two sending facilities over several hours, with an idle hour in between.
/// </summary>
public sealed class ChartTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and stores never
    /// share a file.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("chart-tests").FullName;

    public void Dispose()
    {
        // Pooled connections can keep doc.db open, which would make the recursive delete fail on
        // Windows; clearing the pools first closes them.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// MSH-4 is facility, MSH-7 time, MSH-9 type and MSH-10 control, and the control id is reused
    /// as the first component of PID-3; segments end with carriage returns.
    /// </summary>
    private static string Msg(string type, string control, string time, string facility) =>
        $"MSH|^~\\&|APP|{facility}|RCV|RFAC|{time}||{type}|{control}|P|2.5\rPID|1||{control}^^^HOSP^MR||DOE^JANE\r";

    /// <summary>
    /// 08:00 two ADT (FAC, fac spelled in lower case), 09:00 idle, 10:00 one ORU (LAB) and one ADT
    /// (FAC^1.2.3), 11:00 one ORU with no MSH-4.
    /// </summary>
    private async Task<SqliteRepository> StoreAsync()
    {
        var repo = new SqliteRepository(Path.Combine(dir, "doc.db"));
        await repo.InitializeAsync();
        await repo.InsertSingleMessageAsync(Msg("ADT^A01", "C1", "20240105080500", "FAC"), "feed.hl7");
        // Padded and in lower case, this spelling still falls into the FAC row, together with the
        // plain and the componented spelling.
        await repo.InsertSingleMessageAsync(Msg("ADT^A01", "C2", "20240105084000", " fac "), "feed.hl7");
        await repo.InsertSingleMessageAsync(Msg("ORU^R01", "C3", "20240105101500", "LAB"), "feed.hl7");
        await repo.InsertSingleMessageAsync(Msg("ADT^A01", "C4", "20240105103000", "FAC^1.2.3^ISO"), "more.hl7");
        // An empty MSH-4 keeps its field separators, yet the profile counts it under BlankNotSent,
        // the same kind a message that ends before MSH-4 gets.
        await repo.InsertSingleMessageAsync(Msg("ORU^R01", "C5", "20240105110000", ""), "more.hl7");
        return repo;
    }

    [Fact]
    public async Task FeedProfileCountsTypesFacilitiesAndHoursAndExportsThem()
    {
        using var repo = await StoreAsync();
        var cache = new FeedProfileCache();
        var vm = new FeedProfileViewModel(repo, cache);

        await vm.LoadAsync(CancellationToken.None, reset: false);

        Assert.Equal(5, vm.TotalMessages);
        // Share is count over total: 3 of 5 ADT^A01 gives 0.6, compared to six decimals.
        Assert.Equal([("ADT^A01", 3L), ("ORU^R01", 2L)], vm.MessageTypes.Select(r => (r.Value, r.Count)));
        Assert.Equal(0.6, vm.MessageTypes[0].Share, 6);
        // Spellings of one facility count together; the blank MSH-4 is its own row.
        Assert.Equal([("FAC", 3L), (FeedProfileViewModel.BlankFacility, 1L), ("LAB", 1L)],
            vm.SendingFacilities.Select(r => (r.Value, r.Count)));
        // The blank row and LAB tie at one message each, and the blank row comes first.
        Assert.Equal(3, vm.SendingFacilities[0].DistinctSpellings);
        Assert.Equal(1, vm.SendingFacilities[1].BlankNotSent);
        // The hours run from the first message hour to the last, and the empty 09 hour is filled
        // in as a zero-count row marked IsGap.
        Assert.Equal(["2024010508", "2024010509", "2024010510", "2024010511"], vm.Hours.Select(h => h.Key));
        Assert.Equal([2L, 0L, 2L, 1L], vm.Hours.Select(h => h.Count));
        Assert.Equal([false, true, false, false], vm.Hours.Select(h => h.IsGap));
        // The expected text comes from FormatGap with one gap among four hours from 08:00 to
        // 11:00, so the summary's wording is not fixed here.
        Assert.Equal(FeedProfileViewModel.FormatGap(1, 4, new DateTime(2024, 1, 5, 8, 0, 0), new DateTime(2024, 1, 5, 11, 0, 0)), vm.GapSummary);
        Assert.NotNull(cache.Current);

        // The export writes the rows the window builds from the profile.
        string path = Path.Combine(dir, vm.ExportFileName);
        var rows = new List<IEnumerable<string>> { new[] { "Overview", vm.Headline, CsvWriter.Number(vm.TotalMessages), "", "" } };
        rows.AddRange(vm.MessageTypes.Select(r => new[] { "Message type", r.Value, CsvWriter.Number(r.Count), CsvWriter.Percent(r.Share), "" }));
        rows.AddRange(vm.SendingFacilities.Select(r => new[] { "Sending facility", r.Value, CsvWriter.Number(r.Count), CsvWriter.Percent(r.Share), "" }));
        CsvWriter.WriteFile(path, CsvWriter.Build(["Section", "Name", "Messages", "Share", "Notes"], rows));
        vm.SetStatusForExport(path);

        string[] lines = File.ReadAllLines(path);
        // The header is the first line and Overview the second, so ADT^A01 lands on the third and,
        // after the two types, FAC on the fifth; Percent writes 0.6 as 60.0%, and the empty Notes
        // column leaves a trailing comma.
        Assert.Equal("Message type,ADT^A01,3,60.0%,", lines[2]);
        Assert.Equal("Sending facility,FAC,3,60.0%,", lines[4]);
        // SetStatusForExport puts the written path into Status.
        Assert.Contains(path, vm.Status);
    }

    [Fact]
    public async Task FeedProfileListsEachSegmentWithTheMessagesHoldingIt()
    {
        using var repo = await StoreAsync();
        // The two OBX segments follow the PID that Msg ends with, so all six messages hold one MSH
        // and one PID.
        await repo.InsertSingleMessageAsync(Msg("ORU^R01", "C6", "20240105110500", "LAB") + "OBX|1|NM|GLU||5\rOBX|2|NM|K||4\r", "more.hl7");
        var vm = new FeedProfileViewModel(repo, new FeedProfileCache());

        await vm.LoadAsync(CancellationToken.None, reset: false);

        // Rows come in order of how many messages hold the segment, so OBX, found in one message,
        // is last.
        Assert.Equal([("MSH", 6L), ("PID", 6L), ("OBX", 1L)], vm.Segments.Select(s => (s.Segment, s.Messages)));
        // OBX stands twice in its one message; MSH once in each.
        Assert.Equal((2.0, 2L), (vm.Segments[2].AverageRepeats, vm.Segments[2].MaxRepeats));
        Assert.False(vm.Segments[0].Repeats);
    }

    [Fact]
    public async Task SecondProfileOfTheDocumentComesFromItsCacheUntilRefreshed()
    {
        using var repo = await StoreAsync();
        var cache = new FeedProfileCache();
        // This first load fills the shared cache before the sixth message is inserted.
        await new FeedProfileViewModel(repo, cache).LoadAsync(CancellationToken.None, reset: false);
        await repo.InsertSingleMessageAsync(Msg("ADT^A08", "C6", "20240105120000", "FAC"), "feed.hl7");

        var vm = new FeedProfileViewModel(repo, cache);
        await vm.LoadAsync(CancellationToken.None, reset: false);
        // The second view model reads the cached profile, so the sixth message is not counted yet.
        Assert.Equal(5, vm.TotalMessages);

        // With reset: true the profile is read from the store again and picks up the ADT^A08
        // message.
        await vm.LoadAsync(CancellationToken.None, reset: true);
        Assert.Equal(6, vm.TotalMessages);
        Assert.Contains(vm.MessageTypes, r => r.Value == "ADT^A08");
    }

    [Fact]
    public void SendingFacilityIsTheFirstComponentOfMsh4()
    {
        // The first item upper-cases and trims the first component " Fac ", the second only trims
        // it, and the last is the whole MSH-4 as sent.
        Assert.Equal(("FAC", "Fac", FacilityIndex.NotBlank, " Fac ^1.2^ISO"),
            FeedProfileViewModel.ParseSendingFacility("MSH|^~\\&|APP| Fac ^1.2^ISO|RCV"));
        // A field of component separators alone is blank with empty components, while a message
        // ending before MSH-4 is blank as not sent.
        Assert.Equal(FacilityIndex.BlankEmptyComponents, FeedProfileViewModel.ParseSendingFacility("MSH|^~\\&|APP|^^|RCV").BlankKind);
        Assert.Equal(FacilityIndex.BlankNotSent, FeedProfileViewModel.ParseSendingFacility("MSH|^~\\&|APP").BlankKind);
        // Another field separator is read from MSH itself.
        Assert.Equal("LAB", FeedProfileViewModel.ParseSendingFacility("MSH#^~\\&#APP#LAB#RCV").Key);
    }

    [Fact]
    public async Task TimelineOpensOnTheProfiledHours()
    {
        using var repo = await StoreAsync();
        var vm = new FeedProfileViewModel(repo, new FeedProfileCache());
        await vm.LoadAsync(CancellationToken.None, reset: false);

        GraphViewModel graph = vm.CreateGraphViewModel();

        // OpenOn takes the profile's hour bounds, so it starts at 08:00 though the first message
        // is at 08:05.
        Assert.Equal((new DateTime(2024, 1, 5, 8, 0, 0), new DateTime(2024, 1, 5, 11, 0, 0)), graph.OpenOn);
        Assert.Null(graph.OpenWithTypes);
        Assert.Null(graph.OpenWithFacility);
        Assert.False(vm.CanFilterMessageList);
    }

    [Fact]
    public async Task GraphLoadsTypesRangeAndFacilitiesOfTheDocument()
    {
        using var repo = await StoreAsync();
        var vm = new GraphViewModel(repo);

        await vm.InitializeAsync();
        // Facilities are read only after FacilityListLoaded completes, which is awaited apart from
        // InitializeAsync.
        await vm.FacilityListLoaded;

        Assert.Equal(["ADT^A01", "ORU^R01"], vm.AllEventTypes);
        // Unlike the profile's hours, these are the exact first and last message times.
        Assert.Equal((new DateTime(2024, 1, 5, 8, 5, 0), new DateTime(2024, 1, 5, 11, 0, 0)), (vm.MinDate, vm.MaxDate));
        // With nothing chosen, the graph starts with one all-messages series.
        Assert.Single(vm.SelectedSeries);
        Assert.True(vm.SelectedSeries[0].IsAllMessages);
        // Facilities by count after the all-facilities choice, each under its most frequent label.
        Assert.Equal([null, "FAC", "", "LAB"], vm.Facilities.Select(f => f.Key));
        // The blank MSH-4 has the empty key here, and it sorts before LAB, which also has one
        // message.
        Assert.Equal("FAC", vm.Facilities[1].Label);
        Assert.True(vm.FacilitiesReady);
    }

    [Fact]
    public async Task HourlyTypeCountsForTheGraphKeepOnlyTheChosenFacility()
    {
        using var repo = await StoreAsync();
        // The key FAC is what ParseSendingFacility gives all three spellings of that facility.
        var fac = new FacilityChoice("FAC", "FAC");

        // The filter the graph passes for one facility; null stands for all facilities.
        var rows = await repo.GetHourlyTypeCountsAsync("2024010508", "2024010511",
            raw => fac.Includes(FeedProfileViewModel.ParseSendingFacility(raw).Key), CancellationToken.None);
        var all = await repo.GetHourlyTypeCountsAsync("2024010508", "2024010511", null, CancellationToken.None);

        // Only the three FAC messages remain, two ADT^A01 at 08 and one at 10; rows are summed per
        // hour and type, so the check holds however the store splits them.
        Assert.Equal([("2024010508", "ADT^A01", 2L), ("2024010510", "ADT^A01", 1L)],
            rows.GroupBy(r => (r.Hour, r.MsgType)).Select(g => (g.Key.Hour, g.Key.MsgType, g.Sum(r => r.Count))));
        // With a null filter all five messages are counted.
        Assert.Equal(5, all.Sum(r => r.Count));
    }
}
