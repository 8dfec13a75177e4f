/*
 * Holds the state of a lookup pane: the search text, the grouped suggestion rows built from it, a
 * keyboard highlight, and a capped back/forward history. Each history entry pairs a target with
 * the version it is rendered against and an optional note. Typing runs a search against the
 * current version and rebuilds the rows and the highlight. Navigating closes the dropdown, then
 * records a new history entry or reuses the current one. Apply copies the entry's version and note
 * into the live state, and Rebuild rebuilds the page and raises change notifications. The
 * constructor seeds the history with Home, so index points at a valid entry before Current, Back,
 * Forward or SelectVersion read it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelviRo;

/// <summary>
/// The state behind the toolbar lookup: the page's parts, search box, suggestions, highlight, and history.
///
/// Each history entry carries the version its page is shown in. Going to an entry that has a different
/// version switches to that version, and going back or forward into it selects it again.
///
/// Single-threaded: every member is called from the toolbar's events, on the UI thread.
/// </summary>
public sealed class Hl7LookupViewModel : INotifyPropertyChanged
{
    /// <summary>Most entries shown per group in the dropdown, before the "show more" row takes over.</summary>
    internal const int MaxSuggestionsPerGroup = 5;

    /// <summary>How many pages back the arrows can reach; exploring long enough trims the oldest.</summary>
    internal const int MaxHistoryEntries = 100;

    /// <summary>
    /// Walked pages, oldest first; index points at the shown one, and SelectVersion rewrites that
    /// entry in place.
    /// </summary>
    private readonly List<HistoryEntry> hist = new();
    private readonly Action<string> saveVersion;

    /// <summary>
    /// Stays -1 only until the constructor's first Visit, which is why Navigate tests index &gt;= 0
    /// before reading hist.
    /// </summary>
    private int index = -1;
    /// <summary>
    /// The live version; Apply and SelectVersion keep it equal to the current history entry's
    /// version.
    /// </summary>
    private string version;
    private string? versionNote;
    private string query = "";
    /// <summary>
    /// The last search's results; NoMatchesText and OpenHighlighted read them, so they are
    /// refreshed whenever the query or the version changes.
    /// </summary>
    private Hl7LookupResults results = Hl7LookupResults.None;
    private IReadOnlyList<Hl7LookupSuggestion> suggestions = Array.Empty<Hl7LookupSuggestion>();
    private int highlight = -1;
    private bool open;
    private Hl7LookupPage page;

    /// <param name="rememberedVersion">The app setting as it was stored; anything that isn't a real
    /// version there falls back to the shipped default.</param>
    /// <param name="saveVersion">Writes the version to the app setting when the user picks one.</param>
    public Hl7LookupViewModel(string? rememberedVersion, Action<string> saveVersion)
    {
        this.saveVersion = saveVersion;
        // A null remembered value, or one FindVersionIndex doesn't find (a negative index), falls
        // back to the default version.
        version = rememberedVersion is not null && Hl7Reference.FindVersionIndex(rememberedVersion) >= 0
            ? rememberedVersion
            : Hl7Reference.DefaultVersion;
        // The page is built directly rather than through Apply, because no handler can be
        // listening yet; Visit only records the Home entry and sets index to 0.
        page = Hl7LookupPages.Build(Hl7LookupTarget.Home, version);
        Visit(new HistoryEntry(Hl7LookupTarget.Home, version, null));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Every version's reference, in order; what the pane's version picker lists.</summary>
    public IReadOnlyList<string> Versions => Hl7Reference.Versions;

    /// <summary>The version the shown page is rendered against.</summary>
    public string Version => version;

    /// <summary>The note under the picker when the current page is read on a version other than the one
    /// asked for; null otherwise.</summary>
    public string? VersionNote
    {
        get => versionNote;
        private set => Set(ref versionNote, value);
    }

    /// <summary>The shown page's parts, fixed when the page was built for its version.</summary>
    public Hl7LookupPage Page => page;

    /// <summary>Where the shown page goes.</summary>
    public Hl7LookupTarget Current => hist[index].Target;

    /// <summary>
    /// With three entries and index 1, both arrows are enabled; at index 0 only forward can be.
    /// </summary>
    public bool CanGoBack => index > 0;

    public bool CanGoForward => index < hist.Count - 1;

    /// <summary>Home · Segments · PID, for the current page.</summary>
    public IReadOnlyList<Hl7LookupLink> Breadcrumbs => BuildBreadcrumbs(Current);

    /// <summary>The search box's text. Always the user's own typing, whatever page is showing.</summary>
    public string Query
    {
        get => query;
        set
        {
            // Null becomes empty, so the equality check and the Trim calls below never see null.
            value ??= "";
            // Unchanged text returns early, so it neither searches again nor reopens a dismissed
            // dropdown.
            if (query == value) return;

            query = value;
            OnPropertyChanged(nameof(Query));
            // Rows and highlight are rebuilt before the dropdown opens, so it never shows the old
            // query's rows; a whitespace-only query leaves it closed.
            OnQueryChanged();
            // Typing takes over the dropdown whatever the user had dismissed it with.
            SuggestionsOpen = query.Trim().Length > 0;
        }
    }

    /// <summary>What the dropdown lists, in the order it shows them (headers included).</summary>
    public IReadOnlyList<Hl7LookupSuggestion> Suggestions
    {
        get => suggestions;
        private set => Set(ref suggestions, value);
    }

    /// <summary>Index into <see cref="Suggestions"/> of the highlighted row; -1 when there's nothing to
    /// highlight. Rows that can't be selected are stepped over.</summary>
    public int HighlightIndex
    {
        get => highlight;
        private set
        {
            if (Set(ref highlight, value))
            {
                OnPropertyChanged(nameof(Highlighted));
            }
        }
    }

    /// <summary>The highlighted suggestion, or null when nothing's highlighted.</summary>
    public Hl7LookupSuggestion? Highlighted
        => highlight >= 0 && highlight < suggestions.Count ? suggestions[highlight] : null;

    /// <summary>Whether the dropdown is up. Navigating closes it; typing, or focusing the box with a
    /// query in it, brings it back.</summary>
    public bool SuggestionsOpen
    {
        get => open;
        private set
        {
            if (Set(ref open, value))
            {
                OnPropertyChanged(nameof(NoMatchesText));
            }
        }
    }

    /// <summary>The dropdown's empty state: "No matches for 'wiring'"; null when it has something to show,
    /// or isn't open.</summary>
    public string? NoMatchesText =>
        !open || query.Trim().Length <= 0 || results.Count > 0 ? null : AppStrings.LookupNoMatches + query.Trim() + "'";

    /// <summary>
    /// Moves the highlight by <paramref name="delta"/> items, stepping over rows that can't be selected and
    /// stopping at either end; no-op when the dropdown is closed or empty.
    /// </summary>
    public void MoveHighlight(int delta)
    {
        // A zero delta, a closed dropdown or an empty list leaves the highlight untouched.
        if (!open || suggestions.Count == 0 || delta == 0) return;

        // Starts from the current highlight; from -1 a forward step lands on the first selectable
        // row, while a backward step runs off the start and leaves -1.
        var selectable = highlight;
        var step = Math.Sign(delta);
        for (var i = Math.Abs(delta); i > 0; i--)
        {
            // Each unit step skips unselectable rows. If a step would leave the list, the loop
            // stops at the last selectable row it reached, so a large delta clamps at the end
            // instead of wrapping.
            var next = selectable + step;
            while (next >= 0 && next < suggestions.Count && !suggestions[next].IsSelectable) next += step;
            if (next < 0 || next >= suggestions.Count) break;
            selectable = next;
        }
        HighlightIndex = selectable;
    }

    /// <summary>Opens the highlighted suggestion (with the dropdown open) or else the best match; returns
    /// whether there was anything to open.</summary>
    public bool OpenHighlighted()
    {
        if (open)
        {
            // While the dropdown is open, only the highlighted row counts; a highlight with no
            // target returns false rather than falling back to the best match.
            if (Highlighted is not { Target: { } target } sel) return false;
            Navigate(target, sel.OpensIn);
            return true;
        }

        // With the dropdown closed, Enter opens the last search's best match, in the version that
        // match opens in.
        var best = results.Best;
        if (best is null) return false;
        Navigate(best.Target, best.OpensIn);
        return true;
    }

    /// <summary>Puts the highlighted item's name in the box; returns whether it did (there is one, and the
    /// box wasn't already that).</summary>
    public bool CompleteHighlighted()
    {
        // Only Item rows complete, and the comparison is case-insensitive against the trimmed
        // query, so pressing the key again on the same name reports false.
        if (!open || Highlighted is not { Kind: Hl7LookupSuggestionKind.Item } sel ||
            string.Equals(query.Trim(), sel.Text, StringComparison.OrdinalIgnoreCase)) return false;

        // Going through the Query setter re-searches and reopens the dropdown, so the highlight
        // moves to the new best match.
        Query = sel.Text;
        return true;
    }

    /// <summary>Opens a clicked suggestion.</summary>
    public void Open(Hl7LookupSuggestion suggestion)
    {
        // Rows without a target do nothing when clicked.
        if (suggestion.Target is { } target) Navigate(target, suggestion.OpensIn);
    }

    /// <summary>The box lost focus.</summary>
    public void CloseSuggestions()
        => SuggestionsOpen = false;

    /// <summary>The box gained focus; reopens the dropdown where there's a query to show it for.</summary>
    public void ShowSuggestions()
    {
        if (query.Trim().Length > 0) SuggestionsOpen = true;
    }

    /// <summary>
    /// One step of Escape: the dropdown first, then the query; after that the caller closes the window.
    /// </summary>
    public Hl7LookupEscape Escape()
    {
        if (open)
        {
            SuggestionsOpen = false;
            return Hl7LookupEscape.ClosedSuggestions;
        }
        // Length is used untrimmed, so a whitespace-only query is still cleared before the window
        // is asked to close.
        if (query.Length > 0)
        {
            Query = "";
            return Hl7LookupEscape.ClearedSearch;
        }
        return Hl7LookupEscape.CloseWindow;
    }

    private void OnQueryChanged()
    {
        // Searches against the live version, so switching versions must call this again.
        results = Hl7LookupSearch.Search(query, version);

        var rows = new List<Hl7LookupSuggestion>();
        foreach (var g in results.Groups)
        {
            // Header rows carry no target, so Open ignores them and OpenHighlighted returns false
            // for them.
            rows.Add(new Hl7LookupSuggestion(Hl7LookupSuggestionKind.Header, g.Group, Hl7LookupPages.GroupLabel(g.Group), null, null, null, null, null, true));

            // With 8 hits in a group, only 5 rows are shown here and the truncated row below
            // reports all 8.
            foreach (var hit in g.Hits.Take(MaxSuggestionsPerGroup))
            {
                rows.Add(new Hl7LookupSuggestion(Hl7LookupSuggestionKind.Item, g.Group, hit.Id, hit.Name,
                    hit.Target, Hl7LookupPages.OtherNameText(hit), Hl7LookupPages.FormatVersionsText(hit.Versions), hit.OpensIn,
                    hit.InSelectedVersion)
                {
                    // The tooltip flags the cross-version route on the row itself, so the jump's reason
                    // doesn't wait on a click.
                    VersionsToolTip = hit.InSelectedVersion ? null : AppStrings.LookupInAlso + version + AppStrings.LookupRouteArrow + hit.OpensIn
                });
            }

            if (g.Hits.Count > MaxSuggestionsPerGroup)
            {
                // The "show more" row leads to the search page for the current query, not to a
                // single item.
                rows.Add(new Hl7LookupSuggestion(Hl7LookupSuggestionKind.Truncated, g.Group,
                    $"{AppStrings.LookupShowMorePrefix}{g.Hits.Count}{AppStrings.LookupShowMoreVersionsMid}{Hl7LookupPages.GroupCountLabel(g.Group, g.Hits.Count)}",
                    null,
                    Hl7LookupTarget.Search(query),
                    null,
                    null,
                    null,
                    true));
            }
        }

        // The rows are published before the highlight is set, so Highlighted indexes into the new
        // list.
        Suggestions = rows;

        var best = results.Best?.Target;
        // The best match is found by target among Item rows. If it was cut off by the per-group
        // cap it isn't found, and the first selectable row is highlighted instead.
        var bestRow = best is null ? -1 : rows.FindIndex(r =>
            r.Kind == Hl7LookupSuggestionKind.Item && r.Target == best);

        // No best match falls back to the first selectable row.
        HighlightIndex = bestRow >= 0 ? bestRow : rows.FindIndex(r => r.IsSelectable);
        // Raised explicitly because results changed, and NoMatchesText depends on it, while Set
        // only notifies for the property it assigns.
        OnPropertyChanged(nameof(NoMatchesText));
    }

    /// <summary>
    /// Sets the pane's version, re-searches against it, and stores it in the app setting.
    /// </summary>
    public void SelectVersion(string version)
    {
        // An unknown version changes nothing: no history edit, no re-search, no save.
        if (Hl7Reference.FindVersionIndex(version) < 0) return;

        // The picked version replaces the current entry's, and its note no longer applies.
        var e = hist[index];
        // Rewriting the current entry means Back and Forward later return to this page on the
        // picked version.
        hist[index] = e with { Version = version, Note = null };
        VersionNote = null;
        // The save below runs even when the version is unchanged.
        if (version != this.version) AdoptVersion(version);

        try
        {
            // A failing save is logged, not rethrown; the picked version stays in effect for this
            // session.
            saveVersion?.Invoke(version);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(AppStrings.LookupVersionNotStoredPrefix + version + AppStrings.LookupVersionNotStoredReason + AppLogger.Describe(ex));
        }
    }

    /// <summary>
    /// Opens <paramref name="target"/> for a message declaring <paramref name="declaredVersion"/>, on the
    /// version the reference resolves it to. The note under the picker says when that isn't the declared
    /// version, or when the message declared none. The page is shown again even when it is the current one.
    /// </summary>
    public void OpenOn(Hl7LookupTarget target, string? declaredVersion)
    {
        // With no declared version the note names the resolved one. A declared version equal to
        // the resolved one gets no note, and a different one gets a note naming both.
        var resolved = Hl7Reference.ResolveVersion(declaredVersion);
        var asked = declaredVersion?.Trim();
        // Say which version the page is read on when it isn't the declared one, or when there was none.
        var why = string.IsNullOrEmpty(asked) ? AppStrings.LookupVersionDeclared + resolved + '.'
            : asked == resolved ? null
            : string.Concat(asked, AppStrings.LookupReadOnLastPrefix, resolved, AppStrings.LookupReadOnLastSuffix);
        // pushIfCurrent makes an identical entry re-apply the page without adding a duplicate
        // history entry.
        Navigate(new HistoryEntry(target, resolved, why), pushIfCurrent: true);
    }

    /// <summary>
    /// Unlike Apply, this switches the version without touching history or the note; the caller has
    /// already updated the entry.
    /// </summary>
    private void AdoptVersion(string version)
    {
        this.version = version;
        OnPropertyChanged(nameof(Version));
        Rebuild();

        if (query.Trim().Length > 0) OnQueryChanged();
    }

    /// <summary>Goes to a toolbar link / breadcrumb / related link, and closes the dropdown.</summary>
    public void Navigate(Hl7LookupTarget target)
        => Navigate(target, null);

    /// <summary>
    /// Goes to <paramref name="target"/>, setting the version to <paramref name="opensIn"/> if it's a version
    /// the reference carries and differs from the shown one, with a note saying so.
    /// </summary>
    public void Navigate(Hl7LookupTarget target, string? opensIn)
    {
        // No second version to jump to (or it's the one on show): just go there.
        if (opensIn is null || opensIn == version || Hl7Reference.FindVersionIndex(opensIn) < 0)
        {
            Navigate(new HistoryEntry(target, version, null), pushIfCurrent: false);
        }
        else
        {
            // The note holds the target's label with the version left and the version entered, so
            // it shows while that entry is current.
            Navigate(new HistoryEntry(target, opensIn, $"{target.Label}{AppStrings.LookupReadJointly}{version}{AppStrings.LookupRouteArrow}{opensIn}{AppStrings.LookupReadJointlyMid}"), pushIfCurrent: false);
        }
    }

    private void Navigate(HistoryEntry entry, bool pushIfCurrent)
    {
        SuggestionsOpen = false;
        // Records compare by value, so "current" means the same target, version and note.
        var current = index >= 0 && hist[index] == entry;
        if (current && !pushIfCurrent) return;

        // Only a new entry is recorded; a re-shown current entry keeps its place.
        if (!current) Visit(entry);
        Apply(entry);
    }

    /// <summary>Steps back; the pane and its version return together, and the box keeps the query.</summary>
    public void Back()
    {
        if (!CanGoBack) return;
        // The index moves before Apply, because Rebuild reads Current from it.
        index--;
        SuggestionsOpen = false;
        Apply(hist[index]);
    }

    /// <summary>Steps forward.</summary>
    public void Forward()
    {
        if (!CanGoForward) return;
        index++;
        SuggestionsOpen = false;
        Apply(hist[index]);
    }

    private void Visit(HistoryEntry entry)
    {
        // Forward steps are dropped the moment you go somewhere new, as a browser does.
        if (index < hist.Count - 1) hist.RemoveRange(index + 1, hist.Count - index - 1);
        hist.Add(entry);
        // The 101st entry pushes out the oldest, leaving index at 99.
        if (hist.Count > MaxHistoryEntries) hist.RemoveAt(0);

        index = hist.Count - 1;
    }

    private void Apply(HistoryEntry entry)
    {
        // The note follows the entry every time, including back to null.
        VersionNote = entry.Note;
        if (entry.Version != version)
        {
            version = entry.Version;
            OnPropertyChanged(nameof(Version));

            // The query survives navigation, so its results are redone against the entry's
            // version.
            if (query.Trim().Length > 0) OnQueryChanged();
        }
        // Rebuild runs even when the version is unchanged, because the target usually isn't.
        Rebuild();
    }

    private void Rebuild()
    {
        // Reads Current, so index must already point at the entry being shown.
        page = Hl7LookupPages.Build(Current, version);
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
        OnPropertyChanged(nameof(Breadcrumbs));
    }

    /// <summary>
    /// Builds the crumbs from Home down to the target. For a segment element with a component and a
    /// sub-component, they run: segment index, segment, field, component, then the target itself.
    /// </summary>
    internal static IReadOnlyList<Hl7LookupLink> BuildBreadcrumbs(Hl7LookupTarget target)
    {
        var crumbs = new List<Hl7LookupLink>
        {
            new(AppStrings.LookupCrumbHome, Hl7LookupTarget.Home, null, null)
        };

        switch (target.Kind)
        {
            case Hl7LookupKind.Segment:
                Add(Hl7LookupTarget.SegmentIndex);
                Add(target);
                break;

            case Hl7LookupKind.Element:
                if (target.ElementPath is { } path)
                {
                    if (path.IsSegment)
                    {
                        Add(Hl7LookupTarget.SegmentIndex);
                        Add(Hl7LookupTarget.Segment(path.Root));
                        var fieldPath = Hl7ElementPath.ForField(path.Root, path.Field, 0, 0);
                        Add(Hl7LookupTarget.Element(fieldPath));
                        // With no sub-component, this component crumb is the page itself and
                        // becomes the unlinked last crumb.
                        if (path.Component > 0) AddElement(fieldPath.Child(path.Component));
                        if (path.SubComponent > 0) Add(target);
                    }
                    else
                    {
                        Add(Hl7LookupTarget.DataTypeIndex);
                        Add(Hl7LookupTarget.DataType(path.Root));
                        // Data-type paths drop the sub-component for the middle crumb and add the
                        // full target only when one exists.
                        AddElement(path with { SubComponent = 0 });
                        if (path.SubComponent > 0) Add(target);
                    }

                    void AddElement(Hl7ElementPath p)
                    {
                        Add(Hl7LookupTarget.Element(p));
                    }
                }
                else
                {
                    Add(target);
                }
                break;

            case Hl7LookupKind.DataType:
                Add(Hl7LookupTarget.DataTypeIndex);
                Add(target);
                break;

            case Hl7LookupKind.Table:
                Add(Hl7LookupTarget.TableIndex);
                Add(target);
                break;

            case Hl7LookupKind.Event:
                Add(Hl7LookupTarget.EventIndex);
                // When the event's second part is non-empty, a message-type crumb built from the
                // first part goes between the index and the event.
                if (target.EventParts.Item2.Length > 0) Add(Hl7LookupTarget.MessageType(target.EventParts.Item1));
                Add(target);
                break;

            case Hl7LookupKind.Structure:
            case Hl7LookupKind.MessageType:
                Add(Hl7LookupTarget.EventIndex);
                Add(target);
                break;

            case Hl7LookupKind.Home:
                break;

            default:
                Add(target);
                break;
        }

        // The last crumb is the page itself, so it's shown but isn't a link.
        crumbs[crumbs.Count - 1] = crumbs[crumbs.Count - 1] with { Target = null };
        return crumbs;

        void Add(Hl7LookupTarget t)
        {
            crumbs.Add(new Hl7LookupLink(t.Label, t, null, null));
        }
    }

    /// <summary>
    /// Returns whether the value changed, so setters raise dependent notifications only on a real
    /// change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>A page in the walked history.</summary>
    private sealed record HistoryEntry(Hl7LookupTarget Target, string Version, string? Note);
}
