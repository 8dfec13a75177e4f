/*
 * Turns a lookup target and a version string into a page model for the HL7 reference browser.
 * Build resolves the version, and DispatchPage sends the target's kind to one builder per page
 * type: home, index, search, segment, element, data type, table, event, structure or message type.
 * Each builder reads only the one Hl7RefVersion it is given. When the item is absent from that
 * version, the builder falls back to BuildMissingPage with the versions that do hold it. The
 * across-versions tables, FormatVersionRanges and Ranges all depend on the order of
 * Hl7Reference.Versions, so every range label is positional.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelviRo
{
    /// <summary>
    /// Builds a page of the lookup utility (<see cref="Hl7LookupTarget"/>) from the version-scoped
    /// indexes in <see cref="Hl7Reference"/>.
    /// </summary>
    public static class Hl7LookupPages
    {
        /// <summary>Rows shown in one section of a search; the rest are a count away.</summary>
        internal const int MaxHitsPerSection = 200;

        /// <summary>Shown wherever a field's optionality is reported.</summary>
        internal const string ModelScopeNote = "WelviRo's model records only whether a field is required or optional (not RE, C, B, W or X).";

        /// <summary>
        /// Builds the page for one target. Never throws — a failure becomes an error page.
        /// </summary>
        public static Hl7LookupPage Build(Hl7LookupTarget target, string version)
        {
            // Every failure path returns a page instead of throwing, so a caller can always show
            // something.
            try
            {
                // A failed lookup and a lookup that yields null are both treated as an unloadable
                // version; the load error is preferred, with a generic message naming the
                // requested version as the fallback.
                if (!Hl7Reference.TryGet(version, out var ver) || ver == null)
                    return new Hl7LookupErrorPage(target, version,
                        Hl7Reference.LoadError ?? "v" + version + " could not be loaded.");
                // Only this call can throw from here on; its exceptions are logged below and
                // turned into an error page.
                return DispatchPage(target, ver);
            }
            catch (Exception ex)
            {
                // The target label and version go into the log line, because the page only carries
                // the exception message.
                AppLogger.Error("Could not build lookup page for " + target.Label + " — " + version, ex);
                // The error page keeps the original target and version, so it describes the
                // address that was asked for.
                return new Hl7LookupErrorPage(target, version, ex.Message);
            }
        }

        // ── Dispatch ──────────────────────────────────────────────────────────

        internal static Hl7LookupPage DispatchPage(Hl7LookupTarget target, Hl7RefVersion ver) => target.Kind switch
        {
            Hl7LookupKind.Home => BuildHome(ver),

            Hl7LookupKind.Segments or Hl7LookupKind.DataTypes
                or Hl7LookupKind.Tables or Hl7LookupKind.Events => BuildIndex(target, ver),

            Hl7LookupKind.Search => BuildSearch(target, ver),

            Hl7LookupKind.Segment => BuildSegment(target, ver),
            Hl7LookupKind.Element => BuildElement(target, ver),
            Hl7LookupKind.DataType => BuildDataType(target, ver),
            Hl7LookupKind.Table => BuildTable(target, ver),
            Hl7LookupKind.Event => BuildEvent(target, ver),
            Hl7LookupKind.Structure => BuildStructure(target, ver),
            Hl7LookupKind.MessageType => BuildMessageType(target, ver),

            _ => BuildMissingPage(target, ver, Array.Empty<string>()),
        };

        // ── Home & indexes ────────────────────────────────────────────────────

        static Hl7LookupPage BuildHome(Hl7RefVersion ver)
        {
            // Counts come from the selected version, so the same four area links show different
            // totals per version.
            var areas = new List<Hl7LookupRow>
            {
                new(new Hl7LookupLink("Segments", Hl7LookupTarget.SegmentIndex),
                    FormatCount(ver.Segments.Count, "segment"), null, false),
                new(new Hl7LookupLink("Data types", Hl7LookupTarget.DataTypeIndex),
                    FormatCount(ver.DataTypes.Count, "data type"), null, false),
                new(new Hl7LookupLink("Tables", Hl7LookupTarget.TableIndex),
                    FormatCount(ver.Tables.Count, "table"), null, false),
                new(new Hl7LookupLink("Trigger events", Hl7LookupTarget.EventIndex),
                    FormatCount(ver.Events.Count, "trigger event"), null, false),
            };

            // Fixed example destinations that show each kind of deeper page; they are built the
            // same way in every version, so any of them may lead to a missing page in a version
            // that lacks it.
            var destinations = new List<Hl7LookupRow>
            {
                new(new Hl7LookupLink("A specific field", Hl7LookupTarget.Field("PID", 3)),
                    "every table that field can use, by version", null, false),
                new(new Hl7LookupLink("A specific component", Hl7LookupTarget.Element(Hl7ElementPath.ForField("PID", 3, 4))),
                    "the table it can use and the data type it is built from", null, false),
                new(new Hl7LookupLink("CX", Hl7LookupTarget.DataType("CX")),
                    "every segment and data type that uses it, by version", null, false),
                new(new Hl7LookupLink("A table", Hl7LookupTarget.Table("0004")),
                    "what a table contains, and where it is used", null, false),
                new(new Hl7LookupLink("A constructed message", Hl7LookupTarget.Event("ADT", "A01")),
                    "a constructed message and one level of its structure", null, false),
                new(new Hl7LookupLink("allergy", Hl7LookupTarget.Search("allergy")),
                    "e.g. \"security label\", \"vendor\" or \"coding system\" — matches names, never contents", null, false),
            };

            // The home page carries only the version string and two row lists; nothing here
            // depends on the target.
            return new Hl7LookupHomePage(ver.Version, areas, destinations);
        }

        /// <summary>
        /// Index pages for segments, data types and tables sort by code with ordinal comparison;
        /// trigger events keep the order of ver.Events.
        /// </summary>
        static Hl7LookupPage BuildIndex(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // Both locals are assigned in every switch arm, including the default arm that covers
            // Events.
            List<Hl7LookupRow> rows;
            string summary;
            switch (target.Kind)
            {
                // Ordinal sort puts digits before letters and upper case before lower case,
                // independent of the current culture.
                case Hl7LookupKind.Segments:
                    // A null segment name becomes an empty description, so each row always has
                    // text.
                    rows = ver.Segments.Values
                        .OrderBy(s => s.Code, StringComparer.Ordinal)
                        .Select(s => new Hl7LookupRow(new Hl7LookupLink(s.Code, Hl7LookupTarget.Segment(s.Code)),
                            s.Name ?? string.Empty, null, false))
                        .ToList();
                    // The summary counts rows, which equals the number of segments held in this
                    // version; 1 gives "1 segment", 142 gives "142 segments".
                    summary = FormatCount(rows.Count, "segment");
                    break;

                // The kind word ("Generic", "primitive" or "–") goes in the row's third column.
                case Hl7LookupKind.DataTypes:
                    rows = ver.DataTypes.Values
                        .OrderBy(d => d.Key, StringComparer.Ordinal)
                        .Select(d => new Hl7LookupRow(new Hl7LookupLink(d.Key, Hl7LookupTarget.DataType(d.Key)),
                            d.Name ?? string.Empty, DataTypeKindWord(d), false))
                        .ToList();
                    summary = FormatCount(rows.Count, "data type");
                    break;

                // Tables sort by their number string, not numerically; zero-padded numbers still
                // sort as numbers would.
                case Hl7LookupKind.Tables:
                    // An empty table type is passed as null, so the row shows no detail text
                    // instead of a blank.
                    rows = ver.Tables.Values
                        .OrderBy(t => t.Number, StringComparer.Ordinal)
                        .Select(t => new Hl7LookupRow(new Hl7LookupLink(t.Number, Hl7LookupTarget.Table(t.Number)),
                            t.Name, t.Type.Length > 0 ? t.Type : null, false))
                        .ToList();
                    summary = FormatCount(rows.Count, "table");
                    break;

                // Reached for Hl7LookupKind.Events, the only other kind DispatchPage sends here.
                default:
                    // Each event links by message type and event code, and its structure id fills
                    // the third column.
                    rows = ver.Events.Select(e => new Hl7LookupRow(
                        new Hl7LookupLink(e.Key, Hl7LookupTarget.Event(e.MessageType, e.EventCode)),
                        e.Name ?? string.Empty, e.StructureId, false)).ToList();
                    summary = FormatCount(rows.Count, "trigger event");
                    break;
            }
            // The target's label doubles as the page title.
            return new Hl7LookupIndexPage(target, ver.Version, target.Label, summary, rows);
        }

        // ── Search ────────────────────────────────────────────────────────────

        static Hl7LookupPage BuildSearch(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // The search itself happens elsewhere; this method only formats its grouped hits into
            // sections.
            var results = Hl7LookupSearch.Search(target.Key, ver);

            // One section per result group, in the order the search returned them.
            var sections = results.Groups.Select(g =>
            {
                // At most MaxHitsPerSection rows are built per group; the remaining hits are only
                // counted.
                var rows = g.Hits.Take(MaxHitsPerSection).Select(h => HitRow(h, ver)).ToList();
                // The note appears only when the cap is exceeded; for example, 350 segment hits
                // give 200 rows and "Showing the first 200 of 350 segments — refine the search to
                // narrow this list."
                string? more = g.Hits.Count <= MaxHitsPerSection ? null
                    : "Showing the first " + MaxHitsPerSection.ToString("N0", CultureInfo.InvariantCulture)
                      + " of " + g.Hits.Count.ToString("N0", CultureInfo.InvariantCulture) + ' '
                      + GroupCountLabel(g.Group, g.Hits.Count) + " — refine the search to narrow this list.";
                // A null "more" note tells the page the section is complete.
                return new Hl7LookupSection(GroupLabel(g.Group), rows, more);
            }).ToList();

            // A zero total gets an explanation that this is a name search; otherwise the text
            // reads like "1,204 matches.", using the irregular plural.
            string summary = results.Count == 0
                ? "Nothing named '" + target.Key + "'. This is a name search: it matches the text on the designations, \n" +
                  "never the contents of tables or the details of data types."
                : FormatCount(results.Count, "match", "matches") + ".";
            // Sections are set by initializer after construction; the summary goes through the
            // constructor.
            return new Hl7LookupSearchPage(target, ver.Version, summary) { Sections = sections };
        }

        /// <summary>
        /// Builds one search-result row; a hit outside the selected version still links, but to the
        /// version in which it can be opened.
        /// </summary>
        static Hl7LookupRow HitRow(Hl7LookupHit hit, Hl7RefVersion ver)
        {
            // For an out-of-version hit, the link carries both a note and the version to open in;
            // in-version hits carry neither.
            var link = new Hl7LookupLink(hit.Id, hit.Target,
                hit.InSelectedVersion ? null : "Not in v" + ver.Version + " — opens in v" + hit.OpensIn,
                hit.InSelectedVersion ? null : hit.OpensIn);
            // OtherNameText returns null when the hit has no alternative name, which decides the
            // detail format below.
            string other = OtherNameText(hit);
            // Gives "every version held" when the hit's version list is as long as the full list,
            // and ranges otherwise.
            string versions = FormatVersionsText(hit.Versions);
            // The final flag is true exactly when the hit is not in the selected version.
            return new Hl7LookupRow(link, hit.Name ?? string.Empty,
                other != null ? versions + "; " + other : versions, !hit.InSelectedVersion);
        }

        // ── Segment ───────────────────────────────────────────────────────────

        static Hl7LookupPage BuildSegment(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // The segment code is looked up exactly as given in the target key; on a miss, the
            // page lists the versions holding it.
            if (!ver.Segments.TryGetValue(target.Key, out var seg))
                return BuildMissingPage(target, ver, Hl7Reference.VersionsWithSegment(target.Key));

            // Lists the message structures containing this segment in the selected version.
            var usedBy = ver.Usage.StructuresWithSegment(seg.Code)
                .Select(s =>
                {
                    // The events that use each structure become the row's description, joined as
                    // "ADT^A01, ADT^A04" style keys, or empty when none use it.
                    var events = ver.Usage.EventsUsingStructure(s);
                    return new Hl7LookupRow(new Hl7LookupLink(s, Hl7LookupTarget.Structure(s)),
                        events.Count == 0 ? string.Empty : string.Join(", ", events.Select(e => e.Key)), null, false);
                })
                .ToList();

            // With no structures, the page gets no "Used in" section rather than an empty one.
            var sections = usedBy.Count == 0
                ? Array.Empty<Hl7LookupSection>()
                : new[] { new Hl7LookupSection("Used in " + FormatCount(usedBy.Count, "structure"), usedBy, null) };

            // Field rows come in the segment's own field order.
            return new Hl7LookupSegmentPage(target, ver.Version, seg.Code, seg.Name)
            {
                Summary = seg.Summary,
                Fields = seg.Fields.Select(f => BuildFieldRow(f, ver)).ToList(),
                Facts = new[]
                {
                    new Hl7LookupFact("In the standard", new Hl7LookupLink(FormatVersionRanges(Hl7Reference.VersionsWithSegment(seg.Code)), null), null),
                },
                Sections = sections,
                AcrossVersions = AcrossVersions(seg.Code),
            };
        }

        /// <summary>
        /// Maps one segment field to its table row; lengths of 0 or below show "–" and say this
        /// version defines no length.
        /// </summary>
        static Hl7LookupFieldRow BuildFieldRow(RefField f, Hl7RefVersion ver) => new(
            new Hl7LookupLink(f.Path, Hl7LookupTarget.Field(f.Segment, f.Index)),
            f.Name,
            TypeLink(f.TypeCode, f.TypeKey, ver),
            f.Length > 0 ? f.Length.ToString("N0", CultureInfo.InvariantCulture) : "–",
            f.Length > 0 ? "up to " + ApiPayloads.Pluralizer.FormatWithCount(f.Length, "character", null) : "v" + ver.Version + " defines no length",
            f.Required ? "R" : "O",
            (f.Required ? "Must be present." : "May be omitted.") + ModelScopeNote,
            RepeatsWord(f.MaxRepetitions),
            RepeatsDetail(f.MaxRepetitions),
            TableLinks(f.AllTables, f.TableSource, ver),
            f.Summary);

        // ── Element ───────────────────────────────────────────────────────────

        static Hl7LookupPage BuildElement(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // Element targets carry a parsed path; a target without one cannot be resolved in any
            // version, so the missing page names none.
            var path = target.ElementPath;
            if (path == null)
                return BuildMissingPage(target, ver, Array.Empty<string>());

            // The path is resolved against the selected version only; the fallback search finds
            // the versions where the same path resolves.
            var element = ver.ResolveElement(path);
            if (element == null)
                return BuildMissingPage(target, ver, Hl7LookupSearch.VersionsWithElement(path));

            // Depth 1 is a field and depth 2 a component; any deeper path is labelled generically.
            string typeNoun = path.Depth switch { 1 => "Field", 2 => "Component", _ => "Element" };
            // Type always comes first; its detail is the data type's name when the element's type
            // is known.
            var facts = new List<Hl7LookupFact>
            {
                new("Type", TypeLink(element.TypeCode, element.TypeKey, ver), element.Type?.Name),
            };

            // Required, repetition and length facts apply only to a field itself, meaning no
            // component is set and field data is present.
            if (element.Component == null && element.Field is { } fieldFacts)
            {
                // The scope note goes into the link's hover text, because the model keeps only R
                // or O.
                facts.Add(new Hl7LookupFact("Required", new Hl7LookupLink(fieldFacts.Required ? "Required (R)" : "Optional (O)", null, ModelScopeNote), null));
                facts.Add(new Hl7LookupFact("Repetitions", new Hl7LookupLink(RepeatsDetail(fieldFacts.MaxRepetitions)), null));
                facts.Add(new Hl7LookupFact("Length", new Hl7LookupLink(fieldFacts.Length <= 0 ? "–" : fieldFacts.Length.ToString("N0", CultureInfo.InvariantCulture)), null));
            }

            // TableLinks keeps one link per key in the same order, so tables[t] and
            // element.AllTables[t] refer to the same table.
            var tables = TableLinks(element.AllTables, element.TableSource, ver);
            // Only the first table fact gets a label ("Table" or "Tables"); the rest get an empty
            // label and read as a continuation.
            for (int t = 0; t < tables.Count; t++)
                facts.Add(new Hl7LookupFact(t == 0
                    ? (tables.Count == 1 ? "Table" : "Tables")
                    : string.Empty, tables[t], ver.GetTable(element.AllTables[t])?.Name));

            // "Part of" is shown for components and sub-components whose containing data type is
            // known.
            if (path.Depth > 1 && element.PartOf != null)
            {
                // When the path has a parent, the fact links to that parent element; otherwise it
                // links to the containing data type directly.
                var parent = path.Parent;
                var parentLink = parent != null ? new Hl7LookupLink(parent.ToString(), Hl7LookupTarget.Element(parent))
                    : new Hl7LookupLink(element.PartOf.Key, Hl7LookupTarget.DataType(element.PartOf.Key));
                // A sub-component index wins over a component index; for example, a path with
                // component 4 and no sub-component gives "component 4".
                int n = path.SubComponent > 0 ? path.SubComponent : path.Component;
                string within = (path.SubComponent > 0 ? "sub-component" : "component") + " " + n;
                // The data type key is added to the detail only when the link text does not
                // already show it, so "CX" is never repeated.
                facts.Add(new Hl7LookupFact("Part of", parentLink,
                    parentLink.Text == element.PartOf.Key ? within : within + " of " + element.PartOf.Key));
            }
            // Paths rooted in a segment also link back to that segment and show its name if this
            // version has it.
            if (path.IsSegment)
                facts.Add(new Hl7LookupFact("Segment", new Hl7LookupLink(path.Root, Hl7LookupTarget.Segment(path.Root)),
                    ver.Segments.GetValueOrDefault(path.Root)?.Name));

            // Child rows are built for every child, but pages at depth 3 or deeper discard them
            // below.
            var children = element.Children.Select(c =>
            {
                // Child paths extend this path by the child's index, so a field's child becomes a
                // component path.
                var childPath = path.Child(c.Index);
                var link = new Hl7LookupLink(childPath.ToString(), Hl7LookupTarget.Element(childPath));
                // At field level of a segment path, a component may have its own table linked
                // through the field; this depends on element.Field being set for such paths.
                string? componentTable = path.IsSegment && path.Component == 0
                    && element.Field!.ComponentTables.TryGetValue(c.Index, out var linked) ? linked : null;
                // A field-linked table replaces the component's own tables and is marked with
                // source 'T', which adds the "linked, one table per component" note.
                return componentTable == null
                    ? BuildComponentRow(link, c, c.AllTables, c.TableSource, ver)
                    : BuildComponentRow(link, c, new[] { componentTable }, 'T', ver);
            }).ToList();

            // Only fields get a summary; component pages show none, even when the field data is
            // present.
            return new Hl7LookupElementPage(target, ver.Version, typeNoun, path.ToString(), element.Name)
            {
                Summary = element.Component == null ? element.Field?.Summary : null,
                Facts = facts,
                Components = path.Depth >= 3 ? Array.Empty<Hl7LookupComponentRow>() : children,
                AcrossVersions = ElementAcrossVersions(path),
            };
        }

        // ── Data type ─────────────────────────────────────────────────────────

        static Hl7LookupPage BuildDataType(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // FindDataType is used rather than a plain dictionary lookup on the key, so its
            // matching rules decide what counts as found.
            var dt = ver.FindDataType(target.Key);
            // On a miss, the page lists the versions whose data type index holds this key.
            if (dt == null)
                return BuildMissingPage(target, ver, Hl7Reference.VersionsWithDataType(target.Key));

            // The kind fact reuses the index page's wording: "Generic", "primitive" or "–".
            var facts = new List<Hl7LookupFact>
            {
                new("Kind", new Hl7LookupLink(DataTypeKindWord(dt)), null),
            };
            // A data type can be indexed under a key that differs from the code sent in messages;
            // the extra fact appears only then.
            if (dt.Key != dt.Code)
                facts.Add(new Hl7LookupFact("Data type code", new Hl7LookupLink(dt.Code),
                    "Sent as " + dt.Code + " in messages; indexed as " + dt.Key + "."));
            // The version ranges are computed from the key, matching the across-versions table
            // below.
            facts.Add(new Hl7LookupFact("In the standard", new Hl7LookupLink(FormatVersionRanges(Hl7Reference.VersionsWithDataType(dt.Key))), null));

            // Fields whose type is this data type, in the selected version, linked to their field
            // pages.
            var usedInFields = ver.Usage.FieldsOfType(dt.Key)
                .Select(f => new Hl7LookupRow(new Hl7LookupLink(f.Path, Hl7LookupTarget.Field(f.Segment, f.Index)), f.Name, null, false))
                .ToList();
            // Components of other data types that are built from this type; each row links to that
            // component's path under its parent type.
            var usedInComponents = ver.Usage.ComponentsOfType(dt.Key)
                .Select(c =>
                {
                    // ForType builds a path rooted in the parent data type, not in a segment.
                    var path = Hl7ElementPath.ForType(c.ParentKey, c.Index);
                    return new Hl7LookupRow(new Hl7LookupLink(path.ToString(), Hl7LookupTarget.Element(path)), c.Name, null, false);
                })
                .ToList();

            // Sections are added only when they have rows, so a type used nowhere shows no usage
            // sections.
            var sections = new List<Hl7LookupSection>();
            if (usedInFields.Count > 0)
                sections.Add(new Hl7LookupSection("Used in " + FormatCount(usedInFields.Count, "field"), usedInFields, null));
            if (usedInComponents.Count > 0)
                sections.Add(new Hl7LookupSection("Used in " + FormatCount(usedInComponents.Count, "component") + " of other data types",
                    usedInComponents, null));

            // The component list below uses the same path scheme as the usage rows, rooted at this
            // type's key.
            return new Hl7LookupDataTypePage(target, ver.Version, dt.Key, dt.Name)
            {
                Summary = dt.Summary,
                Facts = facts,
                Components = dt.Components.Select(c =>
                {
                    // The component index becomes the path position, so component 2 of a type
                    // links to that type's second component path.
                    var path = Hl7ElementPath.ForType(dt.Key, c.Index);
                    // The component's own tables are used here, because no field-level link
                    // applies inside a data type.
                    return BuildComponentRow(new Hl7LookupLink(path.ToString(), Hl7LookupTarget.Element(path)), c, c.AllTables, c.TableSource, ver);
                }).ToList(),
                Sections = sections,
                AcrossVersions = DataTypeAcrossVersions(dt.Key),
            };
        }

        /// <summary>
        /// Shared row builder for components on data type and element pages; the table list is
        /// passed in so an element page can substitute a field-linked table.
        /// </summary>
        static Hl7LookupComponentRow BuildComponentRow(Hl7LookupLink link, RefComponent c, IReadOnlyList<string> tables, char tableSource, Hl7RefVersion ver)
        {
            // A component with no type key shows "–", and the note separates withdrawn components
            // from components this type never defines.
            var type = c.TypeKey.Length > 0 ? TypeLink(c.TypeCode, c.TypeKey, ver)
                : c.Withdrawn ? new Hl7LookupLink("–", null, "was withdrawn in v" + ver.Version + ".")
                : new Hl7LookupLink("–", null, "not defined in this data type");
            // The table source character passes through to TableLinks, where 'T' adds the
            // linked-table note.
            return new Hl7LookupComponentRow(link, c.Name, type, TableLinks(tables, tableSource, ver));
        }

        // ── Table ─────────────────────────────────────────────────────────────

        static Hl7LookupPage BuildTable(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // GetTable resolves the key in the selected version; on a miss, the page lists the
            // versions with that table.
            var table = ver.GetTable(target.Key);
            if (table == null)
                return BuildMissingPage(target, ver, Hl7Reference.VersionsWithTable(target.Key));

            // Each fact below appears only when the table carries that data, so the list can be
            // empty.
            var facts = new List<Hl7LookupFact>();
            if (table.Type.Length > 0)
                facts.Add(new Hl7LookupFact("Type", new Hl7LookupLink(table.Type), null));
            // The version is shown with a "v" prefix, exactly as stored.
            if (table.Introduced != null)
                facts.Add(new Hl7LookupFact("First published", new Hl7LookupLink("v" + table.Introduced), null));
            // This text is shown as given; the detail notes that it comes from the source release.
            if (table.WhereUsed != null)
                facts.Add(new Hl7LookupFact("Where used", new Hl7LookupLink(table.WhereUsed), "from the source release"));

            // Each table use is either on a segment field, optionally at a component index, or on
            // a component of a data type; rows link to the matching element path.
            var usedBy = ver.Usage.TableUses(table.Number)
                .Select(u => new Hl7LookupRow(new Hl7LookupLink(u.Path, u.Field != null
                        ? Hl7LookupTarget.Element(Hl7ElementPath.ForField(u.Field.Segment, u.Field.Index, u.ComponentIndex))
                        : Hl7LookupTarget.Element(Hl7ElementPath.ForType(u.Component!.ParentKey, u.Component.Index))),
                    u.Field != null && u.ComponentIndex == 0 ? u.Field.Name : u.Component?.Name ?? TypeNameOf(ver, u) ?? string.Empty,
                    null, false))
                .ToList();

            // Values keep the table's own order; status and note come from the helpers below.
            return new Hl7LookupTablePage(target, ver.Version, table.Number, table.Name)
            {
                Facts = facts,
                Values = table.Values.Select(v => new Hl7LookupValueRow(v.Code, v.Display, v.Definition, ValueStatus(v), ValueNote(v))).ToList(),
                NoValuesText = table.Values.Count == 0
                    ? (table.Type.Length == 0
                        ? "WelviRo has no values for this table."
                        : "This table is defined outside HL7 (its type is listed above) and HL7 does not maintain a list of its values.")
                    : null,
                Sections = usedBy.Count == 0
                    ? Array.Empty<Hl7LookupSection>()
                    : new[] { new Hl7LookupSection("Used in HL7 v" + ver.Version + " — "
                        + FormatCount(usedBy.Count, "field, component or sub-component", "fields, components or sub-components"), usedBy, null) },
            };
        }

        /// <summary>
        /// Finds a display name for a field-based table use by resolving its full path, used when
        /// the use row itself carries no component name.
        /// </summary>
        static string? TypeNameOf(Hl7RefVersion ver, RefTableUse u)
        {
            // Uses on data type components have no field, so there is no field path to resolve.
            if (u.Field == null) return null;
            // A ComponentIndex of 0 resolves to the field itself; a positive index resolves to
            // that component of the field.
            var el = ver.ResolveElement(Hl7ElementPath.ForField(u.Field.Segment, u.Field.Index, u.ComponentIndex));
            // Null when the path does not resolve in this version; the caller then falls back to
            // an empty string.
            return el?.Name;
        }

        /// <summary>An undeclared status is shown exactly as written rather than presumed to mean anything.</summary>
        static string ValueStatus(RefTableValue v) => v.Status switch
        {
            Hl7LookupPath.TableValueActive => v.DeprecatedIn != null ? "deprecated in v" + v.DeprecatedIn : string.Empty,
            Hl7LookupPath.TableValueWarning => v.DeprecatedIn != null ? "deprecated in v" + v.DeprecatedIn : "warning",
            Hl7LookupPath.TableValueDeprecated => v.DeprecatedIn != null ? "deprecated as of v" + v.DeprecatedIn : "deprecated",
            _ => v.Status,
        };

        /// <summary>
        /// Known statuses pass their comment through unchanged; any other status is quoted in the
        /// note, followed by the comment if there is one.
        /// </summary>
        static string? ValueNote(RefTableValue v) => v.Status switch
        {
            Hl7LookupPath.TableValueActive or Hl7LookupPath.TableValueWarning or Hl7LookupPath.TableValueDeprecated => v.Comment,
            _ => "Unrecognised status: \"" + v.Status + "\"." + (v.Comment != null ? " " + v.Comment : string.Empty),
        };

        // ── Event & structure ─────────────────────────────────────────────────

        static Hl7LookupPage BuildEvent(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // The event target holds a message type and an event code as separate parts, and both
            // are needed for the lookup.
            var (messageType, eventCode) = target.EventParts;
            // Both parts must match in the selected version; on a miss, the page lists the
            // versions holding this pair.
            var ev = ver.GetEvent(messageType, eventCode);
            if (ev == null)
                return BuildMissingPage(target, ver, Hl7Reference.VersionsWithEvent(messageType, eventCode));

            // The message type name may be absent; the fact then shows the code alone.
            var name = ver.MessageTypeNames.GetValueOrDefault(ev.MessageType);
            // The structure detail depends on the event's source character: 'C' and 'D' get a
            // note, and any other value gets none.
            var facts = new List<Hl7LookupFact>
            {
                new("Message type", new Hl7LookupLink(ev.MessageType, Hl7LookupTarget.MessageType(ev.MessageType)), name),
                new("Structure", new Hl7LookupLink(ev.StructureId, Hl7LookupTarget.Structure(ev.StructureId)),
                    ev.Source switch { 'C' => "named by the HL7 Publishing Service", 'D' => "v" + ver.Version + " definition", _ => null }),
            };

            // Other events that share this event's structure, excluding the event itself by key.
            var otherEvents = ver.Usage.EventsUsingStructure(ev.StructureId)
                .Where(e => e.Key != ev.Key)
                .Select(e => new Hl7LookupRow(new Hl7LookupLink(e.Key, Hl7LookupTarget.Event(e.MessageType, e.EventCode)),
                    e.Name ?? string.Empty, null, false))
                .ToList();

            // The structure id may not be found in this version; the page then shows an empty tree
            // rather than failing.
            var structure = ver.Structures.GetValueOrDefault(ev.StructureId);
            // Event pages reuse the structure page type, titled by the event key and name, with
            // one level of the tree built by BuildTree.
            return new Hl7LookupStructurePage(target, ver.Version, "A constructed message", ev.Key, ev.Name,
                structure == null ? Array.Empty<Hl7LookupTreeNode>() : BuildTree(structure.Items, ver))
            {
                Facts = facts,
                Sections = otherEvents.Count == 0
                    ? Array.Empty<Hl7LookupSection>()
                    : new[] { new Hl7LookupSection(FormatCount(otherEvents.Count, "other event using", "other events using") + ' ' + ev.StructureId,
                        otherEvents, null) },
            };
        }

        /// <summary>
        /// Shows a message structure's tree and the trigger events that use it.
        /// </summary>
        static Hl7LookupPage BuildStructure(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // FindStructure is used instead of the Structures dictionary, so its matching rules
            // decide what counts as found.
            var structure = ver.FindStructure(target.Key);
            if (structure == null)
                return BuildMissingPage(target, ver, Hl7Reference.VersionsWithStructure(target.Key));

            // The rows list every event in this version whose structure is this one.
            var usedBy = ver.Usage.EventsUsingStructure(structure.Id)
                .Select(e => new Hl7LookupRow(new Hl7LookupLink(e.Key, Hl7LookupTarget.Event(e.MessageType, e.EventCode)),
                    e.Name ?? string.Empty, null, false))
                .ToList();

            // Structures have no name of their own, so the subtitle is null.
            return new Hl7LookupStructurePage(target, ver.Version, "A message structure", structure.Id, null,
                BuildTree(structure.Items, ver))
            {
                Sections = usedBy.Count == 0
                    ? Array.Empty<Hl7LookupSection>()
                    : new[] { new Hl7LookupSection("Used by " + FormatCount(usedBy.Count, "trigger event"), usedBy, null) },
            };
        }

        /// <summary>
        /// A message type page lists the events under one message type; the type counts as present
        /// only if at least one event uses it.
        /// </summary>
        static Hl7LookupPage BuildMessageType(Hl7LookupTarget target, Hl7RefVersion ver)
        {
            // Events keep their order from ver.Events; each row's detail is the event's structure
            // id.
            var events = ver.Events
                .Where(e => e.MessageType == target.Key)
                .Select(e => new Hl7LookupRow(new Hl7LookupLink(e.Key, Hl7LookupTarget.Event(e.MessageType, e.EventCode)),
                    e.Name ?? string.Empty, e.StructureId, false))
                .ToList();
            // The name is optional; a missing entry leaves it null and the page shows the code
            // alone.
            ver.MessageTypeNames.TryGetValue(target.Key, out var name);

            // With no events here, every held version that loads is checked for an event of this
            // type to build the "held in" list.
            if (events.Count == 0)
            {
                // The list keeps the order of Hl7Reference.Versions, which FormatVersionRanges
                // relies on.
                var heldIn = Hl7Reference.Versions
                    .Where(v => Hl7Reference.TryGet(v, out var r) && r!.Events.Any(e => e.MessageType == target.Key))
                    .ToList();
                return BuildMissingPage(target, ver, heldIn);
            }

            // A single section holds all events, headed by their count, such as "12 trigger
            // events".
            return new Hl7LookupMessageTypePage(target, ver.Version, target.Key, name)
            {
                Sections = new[] { new Hl7LookupSection(FormatCount(events.Count, "trigger event"), events, null) },
            };
        }

        /// <summary>
        /// Converts one level of structure items into tree nodes in their original order; groups
        /// recurse through BuildTreeNode.
        /// </summary>
        static IReadOnlyList<Hl7LookupTreeNode> BuildTree(IEnumerable<RefStructureItem> items, Hl7RefVersion ver)
            => items.Select(item => BuildTreeNode(item, ver)).ToList();

        /// <summary>
        /// Groups recurse into their children; placeholders and segments are leaves with no
        /// children.
        /// </summary>
        static Hl7LookupTreeNode BuildTreeNode(RefStructureItem item, Hl7RefVersion ver)
        {
            // Group nodes have no link target, and their required and repeating flags come from
            // the item.
            if (item.IsGroup)
                return new Hl7LookupTreeNode(new Hl7LookupLink(item.Name), null, true, item.Required, item.Repeating,
                    BuildTree(item.Children, ver));

            // A placeholder item stands for segments that are not named in the structure; its text
            // becomes the node's detail.
            string? placeholder = item.PlaceholderFor;
            // The name "Hxx" is shown as "any segment"; other placeholder names are shown
            // unchanged.
            if (placeholder != null)
                return new Hl7LookupTreeNode(new Hl7LookupLink(item.Name == "Hxx" ? "any segment" : item.Name), placeholder, false,
                    item.Required, item.Repeating, Array.Empty<Hl7LookupTreeNode>());

            // Segments link only when this version defines them, and the segment's name becomes
            // the detail.
            var seg = ver.Segments.GetValueOrDefault(item.Name);
            return new Hl7LookupTreeNode(new Hl7LookupLink(item.Name, seg != null ? Hl7LookupTarget.Segment(item.Name) : null),
                seg?.Name, false, item.Required, item.Repeating, Array.Empty<Hl7LookupTreeNode>());
        }

        /// <summary>
        /// Builds a page for an address this version does not hold, naming the versions that do.
        /// </summary>
        internal static Hl7LookupPage BuildMissingPage(Hl7LookupTarget target, Hl7RefVersion ver, IReadOnlyList<string> heldIn)
        {
            // With versions listed, the message names them as ranges; an empty list says no held
            // version has the item.
            string message = heldIn.Count > 0
                ? target.Label + " is not in HL7 v" + ver.Version + " — it is in " + FormatVersionRanges(heldIn) + "."
                : target.Label + " is not in HL7 v" + ver.Version + ", or in any other version held.";
            // The held-in list is kept on the page as well as in the message.
            return new Hl7LookupMissingPage(target, ver.Version, message, heldIn);
        }

        // ── Across versions ───────────────────────────────────────────────────

        static IReadOnlyList<Hl7LookupVersionRow> AcrossVersions(string code)
        {
            // Each held version that has the segment is keyed by its field-count text; a version
            // without it yields null and breaks the run.
            var ranges = Ranges(Hl7Reference.Versions, v => Hl7Reference.TryGet(v, out var r) && r!.Segments.TryGetValue(code, out var s)
                ? SelfKeyed(FormatCount(s.Fields.Count, "field")) : default((string, string)?));
            // A single run means the item looks the same wherever it exists without a gap, so no
            // across-versions table is shown.
            return ranges.Count <= 1 ? Array.Empty<Hl7LookupVersionRow>()
                : ranges.Select(r => new Hl7LookupVersionRow(r.Version, r.Value, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)).ToList();
        }

        /// <summary>
        /// Builds the across-versions rows for one element path: name, type, length, required flag,
        /// repetitions and tables per run of versions.
        /// </summary>
        static IReadOnlyList<Hl7LookupVersionRow> ElementAcrossVersions(Hl7ElementPath path)
        {
            // Each version gets a grouping key and a display value; versions where the path does
            // not resolve yield null and split the runs.
            var ranges = Ranges(Hl7Reference.Versions, v =>
            {
                // A version that fails to load counts as one that lacks the element.
                if (!Hl7Reference.TryGet(v, out var r)) return default((string, string)?);
                var el = r!.ResolveElement(path);
                if (el == null) return default((string, string)?);
                // Length, required flag and repetitions are filled only for a field itself; for
                // components these columns stay empty.
                var field = el.Component == null ? el.Field : null;
                // Five tab-separated columns: type code ("–" if none), length, R or O,
                // repetitions, and comma-joined table keys.
                string value = string.Join("\t", [
                    el.TypeCode.Length > 0 ? el.TypeCode : "–",
                    field == null ? string.Empty : field.Length > 0 ? field.Length.ToString("N0", CultureInfo.InvariantCulture) : "–",
                    field == null ? string.Empty : field.Required ? "R" : "O",
                    field == null ? string.Empty : RepeatsWord(field.MaxRepetitions),
                    string.Join(", ", el.AllTables)]);
                // The key uses a normalized name, so names differing only in case or punctuation
                // stay in one run; the value keeps the real name, with the last version's spelling
                // shown.
                return (GroupKey(el.Name) + "\t" + value, el.Name + "\t" + value);
            });
            return ranges.Count <= 1 ? Array.Empty<Hl7LookupVersionRow>()
                : ranges.Select(r =>
                {
                    // Splitting the display value gives six parts: the name and then the five
                    // columns built above.
                    var parts = r.Value.Split('\t');
                    // Each part fills one column of the version row in the order they were joined.
                    return new Hl7LookupVersionRow(r.Version, parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);
                }).ToList();
        }

        /// <summary>
        /// Data types are keyed by component count for composite types and by "primitive"
        /// otherwise; a change in either gives a new row.
        /// </summary>
        static IReadOnlyList<Hl7LookupVersionRow> DataTypeAcrossVersions(string key)
        {
            // The dictionary lookup by key matches the index used by FindDataType's callers for
            // version ranges.
            var ranges = Ranges(Hl7Reference.Versions, v => Hl7Reference.TryGet(v, out var r) && r!.DataTypes.TryGetValue(key, out var d)
                ? SelfKeyed(d.IsComposite ? FormatCount(d.Components.Count, "component") : "primitive") : default((string, string)?));
            // As with segments, one unbroken run means no across-versions table.
            return ranges.Count <= 1 ? Array.Empty<Hl7LookupVersionRow>()
                : ranges.Select(r => new Hl7LookupVersionRow(r.Version, r.Value, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)).ToList();
        }

        /// <summary>Runs of consecutive versions with the same key collapse to one row labelled with their range.</summary>
        static List<(string Version, string Value)> Ranges(IReadOnlyList<string> versions, Func<string, (string Key, string Value)?> valueOf)
        {
            // Each entry pairs a range label with the value of the last version in its run.
            var result = new List<(string, string)>();
            (string Key, string Value)? prev = null;
            // The start index of the current run; it is only read when prev is non-null, which is
            // after it has been set.
            int start = -1;
            // The loop runs one step past the end, so the final run is flushed using a null
            // current value.
            for (int i = 0; i <= versions.Count; i++)
            {
                // Example with versions A to E and keys X, X, Y, missing, Y: the rows are "A to
                // B", "C" and "E"; the gap at D splits the two Y runs.
                var cur = i < versions.Count ? valueOf(versions[i]) : default((string Key, string Value)?);
                // A matching key extends the run without moving start; prev is updated so the run
                // reports its latest value.
                if (cur != null && prev != null && cur.Value.Key == prev.Value.Key)
                {
                    // Keeping the newest tuple means the displayed value is the one from the run's
                    // last version.
                    prev = cur;
                    continue;
                }
                // A run ends when the key changes or a version lacks the item; only non-null runs
                // are emitted.
                if (prev != null)
                    result.Add((Range(versions, start, i - 1), prev.Value.Value));
                // A null cur starts no run, so absent versions never produce rows.
                prev = cur;
                start = i;
            }
            // An empty list means no version held the item; the callers treat zero or one row
            // alike.
            return result;
        }

        /// <summary>
        /// Used where the displayed text is also what decides whether two versions match.
        /// </summary>
        static (string Key, string Value) SelfKeyed(string v)
            => (v, v);

        // ── Link & search helpers ─────────────────────────────────────────────

        static string GroupKey(string? s)
            => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>
        /// Builds the type cell: "ANY" wins over everything, an empty key shows "–", and otherwise
        /// the code is linked when this version defines the type.
        /// </summary>
        static Hl7LookupLink TypeLink(string code, string key, Hl7RefVersion ver)
        {
            // Either the key or the code being "ANY" is enough to treat the element as untyped.
            if (key == "ANY" || code == "ANY")
                return new Hl7LookupLink("ANY", null, "may hold any data type");
            // An empty key with a non-ANY code still shows "–", with the reason in the hover text.
            if (key.Length == 0)
                return new Hl7LookupLink("–", null, "not defined in the location this segment occurs in");

            // The key, not the code, is what the DataTypes index is keyed by.
            var dt = ver.DataTypes.GetValueOrDefault(key);
            // Text prefers the sent code; when key and code differ, the hover text adds the key in
            // parentheses after the type's name.
            return new Hl7LookupLink(code.Length > 0 ? code : key,
                dt != null ? Hl7LookupTarget.DataType(key) : null,
                dt == null ? null : key != code ? dt.Name + " (" + key + ")" : dt.Name);
        }

        /// <summary>
        /// One link per table key, in the given order; callers rely on that order matching the key
        /// list.
        /// </summary>
        static IReadOnlyList<Hl7LookupLink> TableLinks(IReadOnlyList<string> keys, char source, Hl7RefVersion ver)
        {
            // Every key links to its table page, even if this version lacks the table; only the
            // hover name then comes out null.
            return keys.Select(k =>
            {
                // The name stays null for tables missing from this version, unless the linked note
                // is added.
                string? name = ver.GetTable(k)?.Name;
                // Source 'T' appends the note, joined with " · " when a name exists; for example,
                // a table with no name shows only the note.
                if (source == 'T') name = (name != null ? name + " · " : string.Empty) + "linked, one table per component";
                // The table key itself is the visible link text.
                return new Hl7LookupLink(k, Hl7LookupTarget.Table(k), name);
            }).ToList();
        }

        /// <summary>
        /// int.MaxValue marks unlimited repetition; 1 shows "–" and any other limit is printed, so
        /// 5 gives "5".
        /// </summary>
        static string RepeatsWord(int max) => max switch
        {
            1 => "–",
            int.MaxValue => "Repeating",
            _ => max.ToString("N0", CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Long forms of the same three cases, used for hover text and the element page's
        /// Repetitions fact.
        /// </summary>
        static string RepeatsDetail(int max) => max switch
        {
            1 => "Occurs no more than once; there is no ~ in the field.",
            int.MaxValue => "Repeats without limit.",
            _ => "Up to " + max.ToString("N0", CultureInfo.InvariantCulture) + " times",
        };

        /// <summary>
        /// Only 'G' and 'P' have words; any other kind character shows "–".
        /// </summary>
        static string DataTypeKindWord(RefDataType d) => d.Kind switch
        {
            'G' => "Generic",
            'P' => "primitive",
            _ => "–",
        };

        /// <summary>
        /// Section titles for search groups; the default arm covers trigger events and any group
        /// not listed.
        /// </summary>
        internal static string GroupLabel(Hl7LookupGroup g) => g switch
        {
            Hl7LookupGroup.Segments => "Segments",
            Hl7LookupGroup.DataTypes => "Data types",
            Hl7LookupGroup.Tables => "Tables",
            Hl7LookupGroup.Fields => "Fields, components and sub-components",
            _ => "Trigger events",
        };

        /// <summary>
        /// Plural-aware nouns for the "Showing the first" note; 1 gives the singular and any other
        /// count the plural.
        /// </summary>
        internal static string GroupCountLabel(Hl7LookupGroup g, int count) => g switch
        {
            Hl7LookupGroup.Segments => count == 1 ? "segment" : "segments",
            Hl7LookupGroup.DataTypes => count == 1 ? "data type" : "data types",
            Hl7LookupGroup.Tables => count == 1 ? "table" : "tables",
            Hl7LookupGroup.Fields => count == 1 ? "field" : "fields",
            _ => count == 1 ? "trigger event" : "trigger events",
        };

        /// <summary>Singular/plural of <paramref name="noun"/>: pass <paramref name="plural"/> only
        /// where adding an 's' would be wrong, e.g. "dependency"/"dependencies".</summary>
        internal static string FormatCount(int count, string noun, string? plural = null)
            => count.ToString("N0", CultureInfo.InvariantCulture) + ' ' + (count == 1 ? noun : plural ?? noun + "s");

        /// <summary>
        /// Compares counts only: a list as long as the full version list reads as "every version
        /// held".
        /// </summary>
        internal static string FormatVersionsText(IReadOnlyList<string> versions)
        {
            // Otherwise the versions are collapsed into positional ranges.
            if (versions.Count == Hl7Reference.Versions.Count) return "every version held";
            return FormatVersionRanges(versions);
        }

        /// <summary>
        /// Null when the hit has no other name, which lets HitRow omit the "; " suffix; a missing
        /// version list formats as "no version".
        /// </summary>
        internal static string? OtherNameText(Hl7LookupHit hit)
            => hit.OtherName != null ? "Elsewhere in the standard: " + hit.OtherName + " — " + FormatVersionRanges(hit.OtherNameVersions ?? Array.Empty<string>()) : null;

        /// <summary>Collapses consecutive versions into ranges by their position in the version list
        /// alone — never from the number.</summary>
        internal static string FormatVersionRanges(IReadOnlyList<string> versions)
        {
            // Only an empty input gives "no version"; input whose entries are all unknown yields
            // an empty string.
            if (versions.Count == 0) return "no version";
            // The full, ordered version list; range boundaries come from positions in it, never
            // from parsing version numbers.
            var ordered = Hl7Reference.Versions;
            // Unknown versions are dropped and the rest sorted by position; with held versions A
            // to E, input D, A, B gives positions 0, 1, 3.
            var positions = versions.Select(v => ordered.ToList().IndexOf(v)).Where(i => i >= 0).OrderBy(i => i).ToList();
            // Collects one text piece per run of adjacent positions.
            var parts = new List<string>();
            // i marks the first position of the current run.
            int i = 0;
            // Each pass consumes one run, so the loop ends after the last one.
            while (i < positions.Count)
            {
                // j advances while the next position is exactly one more, so positions 0, 1, 3
                // form the runs 0 to 1 and 3.
                int j = i;
                while (j + 1 < positions.Count && positions[j + 1] == positions[j] + 1) j++;
                // With versions A to E, those runs read "A to B" and "D".
                parts.Add(Range(ordered, positions[i], positions[j]));
                // The next run starts right after the last consecutive position.
                i = j + 1;
            }
            // Pieces are comma-joined, giving "A to B, D" for the example above.
            return string.Join(", ", parts);
        }

        /// <summary>
        /// One version prints alone; two or more print as "first to last", so ends are inclusive.
        /// </summary>
        static string Range(IReadOnlyList<string> ordered, int from, int to)
            => from == to ? ordered[from] : ordered[from] + " to " + ordered[to];
    }
}
