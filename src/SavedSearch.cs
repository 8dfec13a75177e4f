using System;
using System.Collections.Generic;

namespace WelviRo;

/// <summary>
/// A named search that the user can save and later reload. The search itself
/// is a list of <see cref="SearchCriteria"/> groups joined by
/// <see cref="UseAndLogic"/>.
/// </summary>
public sealed class SavedSearch
{
    /// <summary>Stable identifier, a new GUID by default.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>User-facing label.</summary>
    public string Name { get; set; } = "Untitled";

    /// <summary>True for AND-join, false for OR-join across <see cref="Groups"/>.</summary>
    public bool UseAndLogic { get; set; } = true;

    /// <summary>Ordered list of <see cref="SearchCriteria"/> groups.</summary>
    public List<SearchCriteria> Groups { get; set; } = new();

    /// <summary>When the user saved this search.</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>When the user last loaded this search. <c>default</c> if never.</summary>
    public DateTime LastUsedAt { get; set; }

    /// <summary>Position in the saved list. Lower = nearer the top.</summary>
    public int SortOrder { get; set; }
}
