using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelviRo;
using WelviRo.Stubs;

namespace WelviRo.Tests;

// The planner's jobs behind the licence check: rule-based extraction of a spec, the planner
// database, the source analysis and the AI proxy (its stand-in, reached through WELVIRO_AI_PROXY).
[Collection("Planner")]
public class PlannerTests
{
    private static readonly AiProxyServer Proxy = StartProxy();

    private static AiProxyServer StartProxy()
    {
        var proxy = new AiProxyServer();
        Environment.SetEnvironmentVariable("WELVIRO_AI_PROXY", proxy.BaseAddress);
        return proxy;
    }

    private static byte[] Docx(params string[] paragraphs)
    {
        using var stream = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body(paragraphs.Select(p => new Paragraph(new Run(new Text(p))))));
        }
        return stream.ToArray();
    }

    private static SpecField Field(string segment, int field, int component = 0, params string[] acceptable) => new()
    {
        PlanId = "plan",
        EventTypeId = "et",
        Segment = segment,
        FieldIndex = field,
        ComponentIndex = component,
        FieldPath = component == 0 ? $"{segment}-{field}" : $"{segment}-{field}.{component}",
        FieldName = segment + field,
        Optionality = FieldOptionality.Required,
        AcceptableValues = acceptable.Length == 0 ? null : acceptable.ToList(),
    };

    // Each test gets its own planner database.
    private static void FreshDataRoot() =>
        AppPaths.DataRootOverride = Path.Combine(Path.GetTempPath(), "welviro-planner-" + Guid.NewGuid().ToString("N"));

    private static InterfacePlannerRepository NewRepository()
    {
        FreshDataRoot();
        return new InterfacePlannerRepository();
    }

    [Fact]
    public async Task RuleBasedExtractionTakesTheFieldTokensOfADocxSpec()
    {
        var bytes = Docx("Patient identification", "PID-3 Patient Identifier List CX R", "PID-5.1 Family Name ST R",
            "PV1-2 Patient Class IS R", "Repeated: PID-3 again");

        var text = await SpecDocumentParser.ExtractTextAsync(bytes, SpecDocumentType.Docx);
        var outcome = RuleBasedSpecExtractor.Extract(text);

        var fields = outcome.Fields.Where(f => f.FieldIndex > 0).Select(f => (f.Segment, f.FieldIndex, f.ComponentIndex)).ToList();
        Assert.Equal(new[] { ("PID", 3, 0), ("PID", 5, 1), ("PV1", 2, 0) }, fields);
        Assert.Contains(outcome.Fields, f => f.FieldPath == "PID-5.1");
        Assert.Empty(RuleBasedSpecExtractor.Extract("   ").Fields);
    }

    [Fact]
    public void SegmentNamesEndAtTheirLineAndOrderFieldsRepeatAsTheStandardSays()
    {
        var outcome = RuleBasedSpecExtractor.Extract("MSH Message Header\nPID Patient Identification\nOBR-16 Ordering Provider\nOBR-7 Observation Date\n");

        Assert.Equal(new[] { ("MSH", "Message Header"), ("PID", "Patient Identification") },
            outcome.Fields.Where(f => f.FieldIndex == 0).Select(f => (f.Segment, f.FieldName)));
        Assert.True(outcome.Fields.Single(f => f.FieldPath == "OBR-16").IsRepeating);
        Assert.False(outcome.Fields.Single(f => f.FieldPath == "OBR-7").IsRepeating);
    }

    [Fact]
    public async Task APlanComesBackFromThePlannerDatabaseWithItsPartsAndGoesWithThem()
    {
        using var repo = NewRepository();
        await repo.InitializeAsync();
        var plan = new InterfacePlan { Name = "ADT feed", Description = "admissions" };
        var et = new PlanEventType { PlanId = plan.Id, EventType = "ADT", TriggerEvents = { "ADT^A04", "ADT^A08" }, Direction = InterfaceDirection.Inbound };
        var source = new SourceFile { PlanId = plan.Id, EventTypeId = et.Id, FileName = "adt.hl7", FileDataCompressed = InterfacePlannerRepository.CompressBytes(new byte[] { 1, 2, 3 }) };
        var field = Field("PID", 8, 0, "F", "M");
        field.PlanId = plan.Id;
        var result = new AnalysisResult { PlanId = plan.Id, EventTypeId = et.Id, FieldPath = "PID-8", MatchStatus = MatchStatus.TranslationNeeded, SpecAcceptableValues = new() { "F", "M" }, SourceUniqueValues = new() { "W" }, TranslationNotes = "W -> F" };

        await repo.SavePlanAsync(plan);
        await repo.SaveEventTypeAsync(et);
        await repo.SaveSourceFileAsync(source);
        await repo.SaveSpecFieldsAsync(new() { field });
        await repo.ReplaceAnalysisResultsAsync(plan.Id, et.Id, new() { result });

        var loaded = await repo.LoadPlanAsync(plan.Id);
        Assert.Equal("ADT feed", loaded!.Name);
        var loadedEt = Assert.Single(loaded.EventTypes);
        Assert.Equal(new[] { "ADT^A04", "ADT^A08" }, loadedEt.TriggerEvents);
        Assert.True(loadedEt.IsSelected);
        var loadedSource = Assert.Single(await repo.LoadSourceFilesAsync(plan.Id, et.Id));
        Assert.Equal(new byte[] { 1, 2, 3 }, InterfacePlannerRepository.DecompressBytes(loadedSource.FileDataCompressed));
        Assert.Equal(new[] { "F", "M" }, Assert.Single(await repo.LoadSpecFieldsAsync(plan.Id)).AcceptableValues);
        var loadedResult = Assert.Single(await repo.LoadAnalysisResultsAsync(plan.Id));
        Assert.Equal((MatchStatus.TranslationNeeded, "W -> F"), (loadedResult.MatchStatus, loadedResult.TranslationNotes));
        Assert.Equal(new[] { "W" }, loadedResult.SourceUniqueValues);

        // The reviewer's annotations and ID type codes are written to the saved row.
        (result.Notes, result.IdTypeCodes) = ("checked", "MR");
        await repo.UpdateAnalysisResultAsync(result);
        await repo.UpdateAnalysisResultIdTypeCodesAsync(result);
        Assert.Equal("W -> F", Assert.Single(await repo.LoadAnalysisResultsAsync(plan.Id)).TranslationNotes);

        // A re-analysis replaces the event type's results; deleting the plan takes its rows along.
        await repo.ReplaceAnalysisResultsAsync(plan.Id, et.Id, new());
        Assert.False(await repo.HasAnalysisResultsAsync(plan.Id));
        await repo.DeletePlanAsync(plan.Id);
        Assert.Empty(await repo.LoadAllPlansAsync());
        Assert.Empty(await repo.LoadSourceFilesAsync(plan.Id));
    }

    [Fact]
    public async Task ThePlannerListsSavedPlansAndMarksAnalysedOnes()
    {
        using (var repo = NewRepository())
        {
            await repo.InitializeAsync();
            var plan = new InterfacePlan { Name = "ORU results" };
            await repo.SavePlanAsync(plan);
            await repo.ReplaceAnalysisResultsAsync(plan.Id, "et", new() { new AnalysisResult { PlanId = plan.Id, EventTypeId = "et", FieldPath = "OBX-5" } });
        }

        _ = Proxy;
        using var vm = new InterfacePlannerViewModel();
        await vm.InitializePlansAsync();

        var listed = Assert.Single(vm.ExistingPlans);
        Assert.Equal(("ORU results", PlanStatus.Analyzed), (listed.Name, listed.Status));
        Assert.True(vm.HasSavedPlans);
    }

    // A saved, analysed plan with a field that has no acceptable values, an event type with its
    // connections and two source files opens with all of them.
    private static async Task<InterfacePlan> SavedPlanAsync()
    {
        using var repo = NewRepository();
        await repo.InitializeAsync();
        var plan = new InterfacePlan { Name = "ADT out" };
        var et = new PlanEventType { PlanId = plan.Id, EventType = "ADT", IsSelected = true, InboundConnectionName = "IN_ADT", OutboundConnectionName = "OUT_ADT", InterfaceName = "ADT feed" };
        var field = Field("PID", 5);
        (field.PlanId, field.EventTypeId) = (plan.Id, et.Id);
        await repo.SavePlanAsync(plan);
        await repo.SaveEventTypeAsync(et);
        await repo.SaveSpecFieldsAsync(new() { field });
        await repo.SaveSourceFileAsync(new SourceFile { PlanId = plan.Id, EventTypeId = et.Id, FileName = "adt.hl7", MessageCount = 2, SortOrder = 0 });
        await repo.SaveSourceFileAsync(new SourceFile { PlanId = plan.Id, EventTypeId = et.Id, FileName = "adt2.hl7", MessageCount = 1, SortOrder = 1 });
        await repo.ReplaceAnalysisResultsAsync(plan.Id, et.Id, new() { new AnalysisResult { PlanId = plan.Id, EventTypeId = et.Id, FieldPath = "PID-5", MatchStatus = MatchStatus.Match } });
        return plan;
    }

    [Fact]
    public async Task OpeningASavedPlanBringsBackItsFieldsConnectionsAndFilesAndASavedRemovalStaysAway()
    {
        await SavedPlanAsync();
        _ = Proxy;
        using var vm = new InterfacePlannerViewModel();
        await vm.InitializePlansAsync();

        await vm.OpenPlanAsync(Assert.Single(vm.ExistingPlans));

        Assert.Null(Assert.Single(vm.ExtractedFields).AcceptableValues);
        var et = Assert.Single(vm.EventTypes);
        Assert.Equal(("IN_ADT", "OUT_ADT", "ADT feed"), (et.InboundConnectionName, et.OutboundConnectionName, et.InterfaceName));
        var set = Assert.Single(vm.SourceFileSets);
        Assert.Equal(new[] { 2, 1 }, set.Files.Select(f => f.MessageCount));
        Assert.True(set.HasReadySource);
        Assert.Equal(5, vm.CurrentStep);

        // The report saves the plan first; a file removed before that is gone from the store.
        vm.RemoveSourceFile(set, set.Files[1]);
        await vm.GenerateReportAsync();
        using var reopened = new InterfacePlannerViewModel();
        await reopened.InitializePlansAsync();
        await reopened.OpenPlanAsync(Assert.Single(reopened.ExistingPlans));
        Assert.Equal("adt.hl7", Assert.Single(Assert.Single(reopened.SourceFileSets).Files).FileName);
    }

    [Fact]
    public async Task DeletingTheOpenPlanTakesItFromTheListAndTheStoreAndStartsANewOne()
    {
        await SavedPlanAsync();
        _ = Proxy;
        using var vm = new InterfacePlannerViewModel();
        await vm.InitializePlansAsync();
        var plan = Assert.Single(vm.ExistingPlans);
        await vm.OpenPlanAsync(plan);

        await vm.DeletePlanAsync(plan);

        Assert.Empty(vm.ExistingPlans);
        Assert.Empty(vm.ExtractedFields);
        await vm.LoadExistingPlansAsync();
        Assert.Empty(vm.ExistingPlans);
    }

    [Fact]
    public async Task NextFromTheFieldsStepNeedsBothConnectionsAndFillsTheSourceFileSets()
    {
        FreshDataRoot();
        using var vm = new InterfacePlannerViewModel();
        var et = new PlanEventType { EventType = "ADT", IsSelected = true, InboundConnectionName = "ADT in" };
        vm.EventTypes.Add(et);
        vm.ExtractedFields.Add(Field("PID", 5));
        vm.CurrentStep = 2;

        await vm.GoNextAsync();
        Assert.Equal(2, vm.CurrentStep);
        et.OutboundConnectionName = "ADT out";
        await vm.GoNextAsync();

        Assert.Equal(3, vm.CurrentStep);
        Assert.Same(et, Assert.Single(vm.SourceFileSets).EventType);
    }

    [Fact]
    public async Task SourceFilesAddedToAnEventTypeCountTheirMessagesAndANonHl7FileIsRefused()
    {
        FreshDataRoot();
        using var vm = new InterfacePlannerViewModel();
        var set = new EventTypeSourceFiles(new PlanEventType { EventType = "ADT", IsSelected = true });
        string dir = Directory.CreateTempSubdirectory("planner-sources").FullName;
        // An interface file often has no extension: it is classified on its content.
        string feed = Path.Combine(dir, "adt-feed");
        File.WriteAllText(feed, "MSH|^~\\&|APP|FAC|REC|RFAC|20240101120000||ADT^A04|1|P|2.5\rPID|1\r\n" +
            "MSH|^~\\&|APP|FAC|REC|RFAC|20240101120100||ADT^A04|2|P|2.5\rPID|1\r\n");
        string notes = Path.Combine(dir, "notes.txt");
        File.WriteAllText(notes, "interface notes");

        await vm.AddSourceFileAsync(feed, set, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() => vm.AddSourceFileAsync(notes, set, CancellationToken.None));

        var added = Assert.Single(set.Files);
        Assert.Equal(("adt-feed", 2), (added.FileName, added.MessageCount));
        Assert.Equal(2, set.TotalMessageCount);
    }

#if WELVIRO_WPF_RUNTIME // RunAnalysisAsync reads App.s: App is a WPF Application, which does not load on Linux
    [Fact]
    public async Task AnalysingTheSourceFindsMatchesAValueToTranslateAndAMissingFieldAndKeepsThem()
    {
        _ = Proxy;
        var source = string.Join("\r\n",
            "MSH|^~\\&|APP|FAC|REC|RFAC|20240101120000||ADT^A04|1|P|2.5",
            "PID|1||123^^^HOSP^MR||DOE^JANE||19800101|F",
            "",
            "MSH|^~\\&|APP|FAC|REC|RFAC|20240101120100||ADT^A04|2|P|2.5",
            "PID|1||456^^^HOSP^MR||ROE^RICHARD||19700101|U") + "\r\n";
        FreshDataRoot();
        using var vm = new InterfacePlannerViewModel();
        vm.InterfacePlanName = "ADT in";
        var et = new PlanEventType { EventType = "ADT", IsSelected = true };
        vm.EventTypes.Add(et);
        foreach (var f in new[] { Field("PID", 5, 1), Field("PID", 8, 0, "F", "M"), Field("PID", 3, 5, "PI"), Field("PID", 19) })
        {
            f.EventTypeId = null;
            vm.ExtractedFields.Add(f);
        }
        var set = new EventTypeSourceFiles(et);
        set.Files.Add(new SourceFile { FileName = "adt.hl7", MessageCount = 2, FileDataCompressed = InterfacePlannerRepository.CompressBytes(System.Text.Encoding.UTF8.GetBytes(source)) });
        vm.SourceFileSets.Add(set);

        await vm.RunAnalysisAsync();

        AnalysisResult Of(string path) => vm.Results.Single(r => r.FieldPath == path && !r.IsSourceOnly);
        Assert.Equal(MatchStatus.Match, Of("PID-5.1").MatchStatus);
        // One acceptable value seen is enough for a match; none at all needs a translation.
        Assert.Equal(MatchStatus.Match, Of("PID-8").MatchStatus);
        Assert.Equal(new[] { "F", "U" }, Of("PID-8").SourceUniqueValues!.OrderBy(v => v));
        Assert.Equal((MatchStatus.TranslationNeeded, "MR"), (Of("PID-3.5").MatchStatus, Assert.Single(Of("PID-3.5").SourceUniqueValues!)));
        Assert.Equal((MatchStatus.MissingRequired, false), (Of("PID-19").MatchStatus, Of("PID-19").SourcePresent));
        Assert.Equal((1, 1), (vm.TranslationCount, vm.MissingCount));

        using var reopened = new InterfacePlannerRepository();
        var plan = Assert.Single(await reopened.LoadAllPlansAsync());
        Assert.Equal(("ADT in", PlanStatus.Analyzed), (plan.Name, plan.Status));
        var kept = await reopened.LoadAnalysisResultsAsync(plan.Id);
        Assert.Equal(MatchStatus.TranslationNeeded, kept.Single(r => r.FieldPath == "PID-3.5").MatchStatus);
        Assert.Single(await reopened.LoadSourceFilesAsync(plan.Id));
    }
#endif

    [Fact]
    public async Task TheAiProxyGrantsOneRunPerPlanAndDayAndExtractsTheFieldsItIsSent()
    {
        _ = Proxy;
        using var ai = new AnthropicService();

        var first = await ai.ClaimPlannerRunAsync("licence-key", "plan-7");
        var second = await ai.ClaimPlannerRunAsync("licence-key", "plan-7");
        var unsigned = await ai.ClaimPlannerRunAsync("", "plan-8");
        Assert.Equal(PlannerRunOutcome.Proceed, first.Outcome);
        Assert.Equal(PlannerRunOutcome.AlreadyCalled, second.Outcome);
        Assert.Equal(PlannerRunOutcome.Failed, unsigned.Outcome);

        var extracted = await ai.ExtractSpecFieldsAsync("Segment table: PID-3 identifiers, PV1-2.1 patient class", "licence-key");
        Assert.Equal(new[] { ("PID", 3, 0), ("PV1", 2, 1) }, extracted.Fields.Select(f => (f.Segment, f.FieldIndex, f.ComponentIndex)).OrderBy(f => f.Segment));
        Assert.True((await ai.TestAiServiceConnectivityAsync()).Reachable);
    }
}
