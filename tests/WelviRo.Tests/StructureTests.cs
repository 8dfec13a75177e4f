/*
 * Covers the structure view model analysing a SQLite store, capturing and saving feed definitions,
 * and comparing them. Also checks PDF and CSV output and comparison wording. AnalysedAsync writes
 * the messages to a file, imports it into a new store named after the file and runs AnalyzeAsync,
 * so each call gives an independent analysis. Every store and the definition library share one
 * temporary folder. Some comparer tests capture definitions from real analyses, and others build
 * definitions by hand to control counts and expectations exactly. Dispose clears SQLite connection
 * pools before deleting the folder so no store file is held open.
 */
using System.IO;
using UglyToad.PdfPig;
using WelviRo;

namespace WelviRo.Tests;

/// <summary>
/// Structure analysis as the structure window runs it over a document's store, the definitions
/// library (capture, save, load, compare, PDF) and the export of a structure comparison.
/// </summary>
public sealed class StructureTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("structure-tests").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The control id doubles as the MRN in PID-3, and sex fills PID-8. An empty sex leaves PID-8
    /// blank, and the NK1 segment is added only when withKin is true.
    /// </summary>
    private static string Adt(string control, string sex, bool withKin) =>
        $"MSH|^~\\&|APP|FAC|RCV|RFAC|20240105103000||ADT^A01|{control}|P|2.5\r" +
        $"PID|1||{control}^^^HOSP^MR||DOE^JANE||19800101|{sex}\r" +
        (withKin ? "NK1|1|DOE^JOHN|SPO\r" : "") +
        "PV1|1|I\r";

    /// <summary>Imports the messages into a new store and runs the structure analysis over it.</summary>
    private async Task<Hl7StructureViewModel> AnalysedAsync(string name, params string[] messages)
    {
        string file = Path.Combine(dir, name + ".hl7");
        File.WriteAllText(file, string.Join("\n", messages));
        var repo = new SqliteRepository(Path.Combine(dir, name + ".db"));
        await repo.InitializeAsync();
        await repo.ImportFilesAsync([file], null, CancellationToken.None, excludeAcks: false);
        var structure = new Hl7StructureViewModel(repo);
        await structure.AnalyzeAsync(null, CancellationToken.None);
        return structure;
    }

    [Fact]
    public async Task AnalysisInfersSegmentsFieldsAndOptionality()
    {
        // Only C1 carries NK1, so NK1 is optional and PID, present in all three, is not. PID-8 is
        // filled in every message, so it is required. TypicalOrder places NK1 between PID and PV1.
        var structure = await AnalysedAsync("feed", Adt("C1", "F", true), Adt("C2", "M", false), Adt("C3", "F", false));

        var adt = Assert.Single(structure.MessageTypes, t => t.MessageType == "ADT^A01");
        Assert.Equal(3, adt.MessageCount);
        Assert.Equal(["MSH", "PID", "NK1", "PV1"], adt.Segments.OrderBy(s => s.TypicalOrder).Select(s => s.SegmentName));
        Assert.False(adt.Segments.Single(s => s.SegmentName == "PID").IsOptional);
        Assert.True(adt.Segments.Single(s => s.SegmentName == "NK1").IsOptional);
        Assert.Contains(adt.Fields, f => f.FieldPath == "PID-8" && !f.IsOptional);
        // The shared-pattern entry is listed before any real message type.
        Assert.Equal(MessageTypeStructure.SharedPatternName, structure.MessageTypes[0].MessageType);
    }

    [Fact]
    public async Task SavedDefinitionComparedWithFeedLackingRequiredFieldFindsMissingField()
    {
        var baselineStructure = await AnalysedAsync("baseline", Adt("C1", "F", true), Adt("C2", "M", false));
        // Capture drops the shared-pattern entry. PID-8 was filled in both baseline messages, so
        // it is captured as Required.
        var definition = new FeedDefinition { Name = "Admissions", MessageTypes = FeedDefinitionCapture.BuildMessageTypes(baselineStructure) };
        Assert.DoesNotContain(definition.MessageTypes, t => t.MessageType == MessageTypeStructure.SharedPatternName);
        Assert.Equal(DefinitionExpectation.Required, definition.MessageTypes[0].Fields.Single(f => f.FieldPath == "PID-8").Expectation);

        // The library is a folder. After a save, LoadAllAsync returns one definition with the same
        // Id.
        var service = new FeedDefinitionService(Path.Combine(dir, "library"));
        await service.SaveAsync(definition);
        var loaded = Assert.Single(await service.LoadAllAsync());
        Assert.Equal(definition.Id, loaded.Id);

        // The candidate's sex is blank in both messages, so PID-8 never appears in it.
        var candidateStructure = await AnalysedAsync("candidate", Adt("C3", "", true), Adt("C4", "", false));
        var candidate = new FeedDefinition { Name = "Today", MessageTypes = FeedDefinitionCapture.BuildMessageTypes(candidateStructure) };
        // Setting MinimumObservedCount to 1 makes the two-message baseline enough to raise the
        // MissingField finding, which counts as a failure.
        var report = FeedDefinitionComparer.Compare(loaded, candidate, new ComparisonOptions { MinimumObservedCount = 1 });

        var missing = Assert.Single(report.Findings, f => f.Kind == ComparisonFindingKind.MissingField);
        Assert.Equal(("ADT^A01", "PID-8"), (missing.MessageType, missing.ItemPath));
        Assert.True(report.HasFailures);
    }

    [Fact]
    public void MissingFieldsAreJudgedByTheirExpectationAndTheBaselineSample()
    {
        // Each field is 100 percent present, so only its expectation and message count change how
        // a missing field is judged.
        static DefinitionField Field(string path, DefinitionExpectation expectation, long messages) =>
            new() { FieldPath = path, Expectation = expectation, MessagesWithField = messages, PercentPresent = 100 };
        var baseline = new FeedDefinition
        {
            MessageTypes =
            [
                new DefinitionMessageType
                {
                    MessageType = "ADT^A01", MessageCount = 30,
                    Fields =
                    [
                        Field("PID-8", DefinitionExpectation.Required, 30), Field("PID-9", DefinitionExpectation.Ignore, 30),
                        Field("PID-10", DefinitionExpectation.Optional, 30), Field("PID-11", DefinitionExpectation.Required, 5),
                    ],
                },
            ],
        };
        // The candidate lists no fields, so every baseline field is missing from it.
        var candidate = new FeedDefinition { MessageTypes = [new DefinitionMessageType { MessageType = "ADT^A01", MessageCount = 30 }] };

        var report = FeedDefinitionComparer.Compare(baseline, candidate);

        // Required PID-8, seen in all 30 messages, fails, and Optional PID-10 is only Info.
        // Ordering by path length puts PID-8 before PID-10.
        Assert.Equal([("PID-8", ComparisonSeverity.Fail), ("PID-10", ComparisonSeverity.Info)],
            report.Findings.Where(f => f.Kind == ComparisonFindingKind.MissingField).Select(f => (f.ItemPath, f.Severity)).OrderBy(f => f.ItemPath.Length));
        // PID-11 is Required but was seen in only 5 baseline messages. It is set aside as low
        // confidence, recording the MissingField finding it would have been.
        var thin = Assert.Single(report.LowConfidence);
        Assert.Equal(("PID-11", ComparisonFindingKind.MissingField), (thin.ItemPath, thin.WouldHaveBeen));
        // Ignored PID-9 raises no finding and is only counted as suppressed.
        Assert.Equal(1, report.SuppressedByIgnoreCount);
    }

    [Fact]
    public void DefinitionReportPdfCarriesTheDefinition()
    {
        var definition = new FeedDefinition
        {
            Name = "Admissions",
            MessageTypes =
            [
                new DefinitionMessageType
                {
                    MessageType = "ADT^A01",
                    MessageCount = 2,
                    Segments = [new DefinitionSegment { Name = "PID", PercentPresent = 100, Expectation = DefinitionExpectation.Required }],
                    Fields = [new DefinitionField { FieldPath = "PID-8", FieldName = "Administrative Sex", PercentPresent = 50 }],
                },
            ],
        };

        byte[] pdf = StructurePdfReportGenerator.GenerateDefinitionReport(definition);

        // The generated bytes are parsed back with PdfPig, and all page text is joined before
        // searching.
        using var document = PdfDocument.Open(pdf);
        string text = string.Join(" ", document.GetPages().Select(p => p.Text));
        Assert.Contains("Admissions", text);
        Assert.Contains("ADT^A01", text);
        Assert.Contains("PID-8", text);
    }

    [Fact]
    public void AnElementThatCameOnceIsWordedAsOnceAndNotAsBlank()
    {
        // A list holding a single entry must be worded "Once" and "Does not repeat", not left
        // blank.
        List<CountOf<int>> once = [new(1, 4)];
        Assert.Equal("Once", StructureCompareWording.CountList(once));
        Assert.Equal("Does not repeat", StructureCompareWording.RepeatKind(once));
    }

    [Fact]
    public void ComparisonCsvHasARowForTheTypeOneSideLacksAndTheSegmentOnlyOneSideHas()
    {
        // The same key is used on both sides so the two type entries match each other.
        var adt = MessageTypeKey.Unrecognised;
        var report = new StructureCompareReport
        {
            Source = new SideFacts { Messages = 3 },
            CompareTo = new SideFacts { Messages = 2 },
            Types =
            [
                new TypeComparison { Sides = TypeSides.SourceOnly, SourceType = adt, SourceMessages = 1 },
                new TypeComparison
                {
                    Sides = TypeSides.Both, SourceType = adt, CompareToType = adt, SourceMessages = 2, CompareToMessages = 2,
                    Rows = [new StructureDiffRow { Level = RowLevel.Segment, Source = new SideCell { Instances = 2, Populated = 2, MessagesWith = 2 }, Differences = DifferenceKinds.OnlyInSource }],
                },
            ],
        };
        // One side description is reused for both sides, since this test checks only the rows the
        // report produces.
        var side = new StructureExportSide { Selected = [new MessageRef(1, 1)] };

        string csv = StructureCompareExport.Csv(new StructureCompareExportRequest { Report = report, Source = side, CompareTo = side });

        // Empty entries are removed, so a trailing newline adds no line. That leaves a header, one
        // type row and one segment row.
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith(string.Join(",", StructureCompareExport.CsvColumns.Take(3)), lines[0]);
        // The type only the source has gets a Type row that shows the missing-side wording.
        Assert.Contains(",Type,", lines[1]);
        Assert.Contains(StructureCompareWording.Missing, lines[1]);
        // The segment row carries the result words that StructureCompareWording produces for that
        // diff row.
        Assert.Contains(StructureCompareWording.ResultWords(report.Types[1].Rows[0]), lines[2]);
    }
}
