/*
 * Holds the data model for the lookup screens. An abstract page carries its target, version, a
 * kind string that picks the card to draw, a title and a subtitle, plus optional summary, facts
 * and sections set by object initializers. Each derived page adds the rows its kind needs.
 * Structure pages hold a tree of nodes whose expanded state raises change notifications, so a
 * bound tree follows when the page's ExpandAll walks every root.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace WelviRo;

// One row of a table's values: the concrete value, its display, and a definition and a status,
// the status with its tooltip.
public sealed record Hl7LookupValueRow(

    string Code,

    string Display,

    string Definition,

    string Status,

    string StatusToolTip);

// One row of an across-versions grid: the same element, described the way a given version declares it.
public sealed record Hl7LookupVersionRow(

    string Versions,

    string Name,

    string DataType,

    string Length,

    string Optionality,

    string Repeats,

    string Table);

// One node of a message-structure tree: a segment or a segment group, with its cardinality.
public sealed class Hl7LookupTreeNode : INotifyPropertyChanged
{
    private readonly Hl7LookupLink name;

    private readonly string description;

    private readonly bool isGroup;

    private readonly bool required;

    private readonly bool repeating;

    private readonly IReadOnlyList<Hl7LookupTreeNode> children;

    /// <summary>
    /// Nodes start expanded, so a newly built tree shows every level until someone collapses it.
    /// </summary>
    private bool isExpanded = true;

    /// <summary>
    /// Children must not be null, because ExpandAll enumerates them and HasGroups on the structure
    /// page counts them; a plain segment passes an empty list.
    /// </summary>
    public Hl7LookupTreeNode(Hl7LookupLink name, string description, bool isGroup, bool required, bool repeating, IReadOnlyList<Hl7LookupTreeNode> children)

    {

        this.name = name;

        this.description = description;

        this.isGroup = isGroup;

        this.required = required;

        this.repeating = repeating;

        this.children = children;

    }

    public Hl7LookupLink Name

        => name;



    public string Description

        => description;



    public bool IsGroup

        => isGroup;



    public bool Required

        => required;



    public bool Repeating

        => repeating;



    public IReadOnlyList<Hl7LookupTreeNode> Children

        => children;



    // HL7's own words for how many times a node may occur.
    public string Cardinality

        => Required

            ? (Repeating ? "Required, repeating" : "Required")

            : (Repeating ? "Optional, repeating" : "Optional");



    public bool IsExpanded

    {

        get => isExpanded;

        set

        {

            // Returning early means setting the current value raises no event, so ExpandAll(true)
            // on an already open tree sends no notifications.
            if (isExpanded == value)

            {

                return;

            }



            isExpanded = value;

            // The field is updated before the event is raised, so handlers that read IsExpanded
            // see the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));

        }

    }



    public event PropertyChangedEventHandler? PropertyChanged;



    /// <summary>
    /// Only groups change their own flag, but the walk descends into every child either way. For a
    /// group A holding segment PID and group B, ExpandAll(false) collapses A and B, and PID's flag
    /// stays true.
    /// </summary>
    public void ExpandAll(bool expanded)

    {

        if (IsGroup)

        {

            IsExpanded = expanded;

        }



        foreach (var child in Children)

        {

            child.ExpandAll(expanded);

        }

    }

}

// One rendered page. The kind names the card that is drawn; the rest is a handful of facts and a
// few sections of rows.
public abstract class Hl7LookupPage

{

    /// <summary>
    /// The title and subtitle slots carry whatever each derived page passes, such as a code, a
    /// path, a count text or a message.
    /// </summary>
    protected Hl7LookupPage(Hl7LookupTarget target, string version, string kind, string title, string subtitle)

    {

        Target = target;

        Version = version;

        Kind = kind;

        Title = title;

        Subtitle = subtitle;

    }



    public Hl7LookupTarget Target

        { get; }



    public string Version

        { get; }



    public string Kind

        { get; }



    public string Title

        { get; }



    public string Subtitle

        { get; }



    /// <summary>
    /// Summary has no default, so it stays null unless an initializer sets it, while Facts and
    /// Sections default to empty arrays.
    /// </summary>
    public string Summary

        { get; init; }



    public IReadOnlyList<Hl7LookupFact> Facts

        { get; init; } = [];



    public IReadOnlyList<Hl7LookupSection> Sections

        { get; init; } = [];

}

// The front door: the places worth starting and a few examples.
public sealed class Hl7LookupHomePage : Hl7LookupPage
{
    /// <summary>
    /// The target is always Home, and the title embeds the version: version 2.5.1 gives "HL7 lookup
    /// — 2.5.1".
    /// </summary>
    public Hl7LookupHomePage(string version, IReadOnlyList<Hl7LookupRow> browse, IReadOnlyList<Hl7LookupRow> examples)

        : base(Hl7LookupTarget.Home, version, "Home", $"HL7 lookup — {version}", "Good for everyday work: message types, segments, table values, quick examples, and reading the site.")

    {

        Browse = browse;

        Examples = examples;

    }



    public IReadOnlyList<Hl7LookupRow> Browse

        { get; }



    public IReadOnlyList<Hl7LookupRow> Examples

        { get; }

}

// A version's page for one kind of thing: every message type, segment, table, or data type it has.
public sealed class Hl7LookupIndexPage : Hl7LookupPage

{

    /// <summary>
    /// The count text fills the subtitle slot, and the kind is always "Index" whatever the target.
    /// </summary>
    public Hl7LookupIndexPage(Hl7LookupTarget target, string version, string title, string countText, IReadOnlyList<Hl7LookupRow> rows)

        : base(target, version, "Index", title, countText)

    {

        Rows = rows;

    }



    public IReadOnlyList<Hl7LookupRow> Rows

        { get; }

}

// Every place a name or a number turns up.
public sealed class Hl7LookupSearchPage : Hl7LookupPage
{
    /// <summary>
    /// The target's Key becomes the title, and results are expected in the inherited Sections.
    /// </summary>
    public Hl7LookupSearchPage(Hl7LookupTarget target, string version, string subtitle)

        : base(target, version, "Search", target.Key, subtitle)

    {

    }



    /// <summary>
    /// True exactly when no section was set, so an empty search leaves Sections at its default
    /// empty array.
    /// </summary>
    public bool NothingFound

        => Sections.Count == 0;

}

// A segment's fields for a version, with its across-versions grid.
public sealed class Hl7LookupSegmentPage : Hl7LookupPage
{
    public Hl7LookupSegmentPage(Hl7LookupTarget target, string version, string code, string name)

        : base(target, version, "Segment", code, name)

    {

    }



    public IReadOnlyList<Hl7LookupFieldRow> Fields { get; init; } = [];



    public IReadOnlyList<Hl7LookupVersionRow> AcrossVersions { get; init; } = [];

}

// A field or a component, with its components and its across-versions grid.
public sealed class Hl7LookupElementPage : Hl7LookupPage

{

    public Hl7LookupElementPage(Hl7LookupTarget target, string version, string kind, string path, string name)

        : base(target, version, kind, path, name)

    {

    }



    public IReadOnlyList<Hl7LookupComponentRow> Components { get; init; } = [];



    public IReadOnlyList<Hl7LookupVersionRow> AcrossVersions { get; init; } = [];



    /// <summary>
    /// Element pages serve both fields and components, and only the exact kind string "Field" makes
    /// this true.
    /// </summary>
    public bool IsField

        => Kind == "Field";

}

// A data type's components, with its across-versions grid.
public sealed class Hl7LookupDataTypePage : Hl7LookupPage

{

    public Hl7LookupDataTypePage(Hl7LookupTarget target, string version, string title, string name)

        : base(target, version, "Data type", title, name)

    {

    }



    public IReadOnlyList<Hl7LookupComponentRow> Components { get; init; } = [];



    public IReadOnlyList<Hl7LookupVersionRow> AcrossVersions { get; init; } = [];

}

// A table's values, with a definition and a status where the table defines them.
public sealed class Hl7LookupTablePage : Hl7LookupPage
{
    public Hl7LookupTablePage(Hl7LookupTarget target, string version, string number, string name)

        : base(target, version, "Table", number, name)

    {

    }



    public IReadOnlyList<Hl7LookupValueRow> Values { get; init; } = [];



    /// <summary>
    /// There is no default, so this stays null unless an initializer sets it.
    /// </summary>
    public string NoValuesText { get; init; }



    /// <summary>
    /// One row with a non-empty definition is enough. Three rows where only one has a definition
    /// still return true, and an empty Values list returns false.
    /// </summary>
    public bool HasDefinitions

        => Values.Any(c => !string.IsNullOrEmpty(c.Definition));



    public bool HasStatuses

        => Values.Any(c => !string.IsNullOrEmpty(c.Status));

}

// A message structure's segments and groups as one tree, with their cardinalities.
public sealed class Hl7LookupStructurePage : Hl7LookupPage

{

    public Hl7LookupStructurePage(Hl7LookupTarget target, string version, string kind, string title, string subtitle, IReadOnlyList<Hl7LookupTreeNode> tree)

        : base(target, version, kind, title, subtitle)

    {

        Tree = tree;

    }



    public IReadOnlyList<Hl7LookupTreeNode> Tree { get; }



    /// <summary>
    /// Only top-level nodes are checked, and a node counts if it is a group or has children. A flat
    /// list of segments returns false.
    /// </summary>
    public bool HasGroups

        => Tree.Any(n => n.IsGroup || n.Children.Count > 0);



    /// <summary>
    /// This is an exact string comparison. Any other kind, including a misspelt one, falls back to
    /// "Message structure".
    /// </summary>
    public string TreeTitle

        => Kind == "Application acknowledgment type" ? "Acknowledgment structure" : "Message structure";



    /// <summary>
    /// Each root handles its own subtree, so every group at any depth is reached.
    /// </summary>
    public void ExpandAll(bool expanded)

    {

        foreach (var node in Tree)

        {

            node.ExpandAll(expanded);

        }

    }

}

/// <summary>
/// Adds nothing beyond the base, so its content comes only from Summary, Facts and Sections set at
/// construction.
/// </summary>
public sealed class Hl7LookupMessageTypePage : Hl7LookupPage

{

    public Hl7LookupMessageTypePage(Hl7LookupTarget target, string version, string type, string name)

        : base(target, version, "Message type", type, name)

    {

    }

}

// Something a version does not declare, with the versions that do.
public sealed class Hl7LookupMissingPage : Hl7LookupPage
{
    /// <summary>
    /// The target's Label becomes the title and the message becomes the subtitle. AvailableIn lists
    /// the versions that do declare the target.
    /// </summary>
    public Hl7LookupMissingPage(Hl7LookupTarget target, string version, string message, IReadOnlyList<string> availableIn)

        : base(target, version, "Missing", target.Label, message)

    {

        AvailableIn = availableIn;

    }



    public IReadOnlyList<string> AvailableIn

        { get; }

}

// Nothing for the address at all.
public sealed class Hl7LookupErrorPage : Hl7LookupPage
{
    /// <summary>
    /// The title is fixed to "Not found", and the caller's message fills the subtitle.
    /// </summary>
    public Hl7LookupErrorPage(Hl7LookupTarget target, string version, string message)

        : base(target, version, "Error", "Not found", message)

    {

    }
}
