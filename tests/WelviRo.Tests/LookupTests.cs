/*
 * Tests the HL7 reference lookup at three levels. Hl7LookupViewModel turns navigation, search text
 * and version choices into a current page with back and forward history. Hl7LookupPages.Build maps
 * a target plus a version to a typed page, and Hl7LookupSearch ranks and groups query hits.
 * Several tests drive the view model through Navigate, Back, Forward, Query, Escape and
 * SelectVersion, while others call Build or Search directly with a version. Every expected name,
 * count and order comes from the reference data, so editing that data means updating these
 * numbers.
 */
using WelviRo;

namespace WelviRo.Tests;

public class LookupTests
{
    // The shipped reference data lists its versions through hidden names; Ie() is the one the
    // program loads by default.
    private static Hl7LookupViewModel NewLookup(List<string>? saved = null)
        => new(UiStrings.Ie(), v => saved?.Add(v));

    [Fact]
    public void SegmentPageListsItsFieldsFromTheReferenceData()
    {
        var vm = NewLookup();
        // The id is given in lower case but the title comes back as "PID", so segment ids resolve
        // without regard to case.
        vm.Navigate(Hl7LookupTarget.Segment("pid"));

        var page = Assert.IsType<Hl7LookupSegmentPage>(vm.Page);
        Assert.Equal("PID", page.Title);
        Assert.Equal("Patient Identification", page.Subtitle);
        // Fields is zero-based: Fields[4] is PID-5 with data type XPN, and Fields[7] is PID-8,
        // whose only table link is 0001.
        Assert.Equal(8, page.Fields.Count);
        Assert.Equal("Patient Name", page.Fields[4].Name);
        Assert.Equal(Hl7LookupTarget.DataType("XPN"), page.Fields[4].DataType!.Target);
        Assert.Equal(Hl7LookupTarget.Table("0001"), Assert.Single(page.Fields[7].Tables).Target);
        Assert.Equal("ADT_A01", Assert.Single(Assert.Single(page.Sections).Rows).Id.Text);
        // A single Navigate on a fresh view model is enough to enable Back.
        Assert.True(vm.CanGoBack);
    }

    [Fact]
    public void FieldPageLinksItsTableAndTheTablePageListsTheValues()
    {
        var vm = NewLookup();
        // The third argument is 0 here and the page reports IsField true; the component test below
        // passes 4 and gets a component page instead.
        vm.Navigate(Hl7LookupTarget.Element(Hl7ElementPath.ForField("PID", 8, 0)));
        var field = Assert.IsType<Hl7LookupElementPage>(vm.Page);
        Assert.True(field.IsField);
        Assert.Equal("Administrative Sex", field.Subtitle);

        vm.Navigate(Hl7LookupTarget.Table("0001"));
        var table = Assert.IsType<Hl7LookupTablePage>(vm.Page);
        Assert.Equal("Administrative Sex", table.Subtitle);
        // Codes keep the reference data's order (F, M, O, U, A, N), not alphabetical order, so no
        // sorting is applied.
        Assert.Equal(new[] { "F", "M", "O", "U", "A", "N" }, table.Values.Select(v => v.Code));
        Assert.False(table.HasStatuses);
        // Only one section has rows, and its single row links back to PID-8, the field that uses
        // table 0001.
        Assert.Equal(Hl7LookupTarget.Element(Hl7ElementPath.ForField("PID", 8, 0)),
            Assert.Single(Assert.Single(table.Sections, s => s.Rows.Count > 0).Rows).Id.Target);

        // Back returns to the field page and Forward re-opens the table, so history survives a
        // Back.
        vm.Back();
        Assert.IsType<Hl7LookupElementPage>(vm.Page);
        vm.Forward();
        Assert.Equal(Hl7LookupTarget.Table("0001"), vm.Current);
    }

    [Fact]
    public void ComponentOfAFieldResolvesThroughItsDataType()
    {
        // PID-3 is a CX field, and component 4 resolves through CX, whose Components[3]
        // (zero-based) is also Assigning Authority.
        var page = Hl7LookupPages.Build(Hl7LookupTarget.Element(Hl7ElementPath.ForField("PID", 3, 4)), UiStrings.Ie());
        var component = Assert.IsType<Hl7LookupElementPage>(page);
        Assert.False(component.IsField);
        Assert.Equal("Assigning Authority", component.Subtitle);
        Assert.Equal(3, component.Components.Count);
    }

    [Fact]
    public void DataTypePageListsItsComponentsAndIndexPageListsTheVersionsSegments()
    {
        var type = Assert.IsType<Hl7LookupDataTypePage>(Hl7LookupPages.Build(Hl7LookupTarget.DataType("CX"), UiStrings.Ie()));
        Assert.Equal(5, type.Components.Count);
        Assert.Equal("Assigning Authority", type.Components[3].Name);
        Assert.Equal(Hl7LookupTarget.DataType("HD"), type.Components[3].DataType!.Target);

        // The index for the first listed version has just MSH and PID, in that order.
        var index = Assert.IsType<Hl7LookupIndexPage>(Hl7LookupPages.Build(Hl7LookupTarget.SegmentIndex, Hl7Reference.Versions[0]));
        Assert.Equal(new[] { "MSH", "PID" }, index.Rows.Select(r => r.Id.Text));
    }

    [Fact]
    public void SearchSuggestsMatchesAndSaysWhenNothingMatches()
    {
        var vm = NewLookup();
        // Setting Query alone opens the suggestions and picks a highlighted best hit, with no
        // separate search call.
        vm.Query = "patient name";
        Assert.True(vm.SuggestionsOpen);
        Assert.Null(vm.NoMatchesText);
        var best = vm.Highlighted!;
        Assert.Equal(Hl7LookupSuggestionKind.Item, best.Kind);
        Assert.Equal(Hl7LookupTarget.Field("PID", 5), best.Target);

        // Opening the highlighted suggestion navigates to PID-5 and closes the list.
        Assert.True(vm.OpenHighlighted());
        Assert.Equal("Patient Name", Assert.IsType<Hl7LookupElementPage>(vm.Page).Subtitle);
        Assert.False(vm.SuggestionsOpen);

        vm.Query = "wiring";
        Assert.Empty(vm.Suggestions);
        Assert.NotNull(vm.NoMatchesText);
        // With no matches, nothing is highlighted, but the suggestion list still counts as open,
        // since the first Escape reports ClosedSuggestions.
        Assert.Equal(-1, vm.HighlightIndex);
        // Each Escape undoes one level: it closes the suggestions, then clears the search, and
        // only then asks to close the window.
        Assert.Equal(Hl7LookupEscape.ClosedSuggestions, vm.Escape());
        Assert.Equal(Hl7LookupEscape.ClearedSearch, vm.Escape());
        Assert.Equal(Hl7LookupEscape.CloseWindow, vm.Escape());
    }

    [Fact]
    public void SearchGroupsHitsByKindInGroupOrder()
    {
        var results = Hl7LookupSearch.Search("pid", UiStrings.Ie());
        Assert.Equal(Hl7LookupTarget.Segment("PID"), results.Best!.Target);
        var groups = results.Groups.Select(g => g.Group).ToList();
        // Groups come back in ascending Hl7LookupGroup order.
        Assert.Equal(groups.OrderBy(g => g), groups);
        // A blank query returns the shared None instance itself, not an empty copy.
        Assert.Same(Hl7LookupResults.None, Hl7LookupSearch.Search("  ", UiStrings.Ie()));
        // The "segment.field" form yields a single group with the single field as its hit.
        Assert.Equal(Hl7LookupTarget.Field("PID", 5), Assert.Single(Hl7LookupSearch.Search("pid.5", UiStrings.Ie()).Groups.Single().Hits).Target);
    }

    [Fact]
    public void TableNumbersAndStructureIdsAreFoundDirectly()
    {
        // "1" is padded to table 0001 and returned as an exact hit.
        var table = Hl7LookupSearch.Search("1", UiStrings.Ie()).Exact!;
        Assert.Equal(Hl7LookupGroup.Tables, table.Group);
        Assert.Equal(Hl7LookupTarget.Table("0001"), table.Target);
        Assert.Equal("Administrative Sex", table.Name);

        Assert.Equal(Hl7LookupTarget.Structure("ADT_A01"), Hl7LookupSearch.Search("adt_a01", UiStrings.Ie()).Exact!.Target);
    }

    [Fact]
    public void ANumberTooLongForAFieldFindsNothingDirectly()
    {
        // 99999999999 does not fit an int, so the field number's parse must fail quietly and the
        // search must return without throwing.
        Assert.Null(Record.Exception(() => Hl7LookupSearch.Search("pid.99999999999", UiStrings.Ie())));
    }

    [Fact]
    public void UnknownVersionFallsBackToTheDefaultAndIsNotSaved()
    {
        var saved = new List<string>();
        // An unknown version passed to the constructor falls back to DefaultVersion.
        var vm = new Hl7LookupViewModel("9.9", v => saved.Add(v));
        Assert.Equal(Hl7Reference.DefaultVersion, vm.Version);

        vm = NewLookup(saved);
        vm.SelectVersion("9.9");
        // An unknown version in SelectVersion leaves the current version unchanged, and neither
        // this nor the constructor fallback calls the save callback.
        Assert.Equal(UiStrings.Ie(), vm.Version);
        Assert.Empty(saved);

        vm.SelectVersion(Hl7Reference.Versions[0]);
        Assert.Equal(Hl7Reference.Versions[0], vm.Version);
        // Only a known version chosen through SelectVersion reaches the callback, and it does so
        // once.
        Assert.Equal(new[] { Hl7Reference.Versions[0] }, saved);
    }

    [Fact]
    public void ElementAbsentFromAVersionListsTheVersionsThatHaveIt()
    {
        var page = Hl7LookupPages.Build(Hl7LookupTarget.Segment("EVN"), Hl7Reference.Versions[0]);
        var missing = Assert.IsType<Hl7LookupMissingPage>(page);
        // EVN is missing from Versions[0] and Versions[1], so AvailableIn lists every version from
        // index 2 on, in order.
        Assert.Equal(Hl7Reference.Versions.Skip(2), missing.AvailableIn);

        Assert.IsType<Hl7LookupSegmentPage>(Hl7LookupPages.Build(Hl7LookupTarget.Segment("EVN"), Hl7Reference.Versions[2]));
    }

    [Fact]
    public void StructurePageShowsTheMessageTree()
    {
        var page = Assert.IsType<Hl7LookupStructurePage>(Hl7LookupPages.Build(Hl7LookupTarget.Structure("ADT_A01"), UiStrings.Ie()));
        // The tree keeps message order, MSH then EVN then PID, and marks all three as required.
        Assert.Equal(new[] { "MSH", "EVN", "PID" }, page.Tree.Select(n => n.Name.Text));
        Assert.All(page.Tree, n => Assert.True(n.Required));
    }

    [Fact]
    public void WithoutTheNHapiModelsFieldNamesComeFromTheBuiltInTables()
    {
        Assert.Equal("Patient Name", Hl7FieldNames.GetFieldName("PID", 5, "2.5.1"));
        // A field number with no name falls back to the "PID-99" label instead of failing.
        Assert.Equal("PID-99", Hl7FieldNames.GetFieldName("PID", 99, "2.5.1"));
    }
}
