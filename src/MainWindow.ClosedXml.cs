/*
 * Plain data records pass between search, import and the results grid. MessageRow is fixed once
 * built, except for CustomFields, which raises PropertyChanged so bound views refresh. The records
 * carry sort choice, paged results, scan matches, import progress and value counts, and compute
 * nothing themselves beyond MessageSort.IsDefault.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;


namespace WelviRo;

/// <summary>
/// The primary constructor parameters share the property names and are copied into get-only
/// properties, so only CustomFields can change after construction.
/// </summary>
public sealed class MessageRow(long Id, int RowNumber, string File, long Offset,
                               string Msh7, string MsgType, string ControlId,
                               string PatientName, string PatientId, string MshRaw)
    : System.ComponentModel.INotifyPropertyChanged
{
    public long Id { get; } = Id;
    public int RowNumber { get; } = RowNumber;
    public string File { get; } = File;
    public long Offset { get; } = Offset;
    public string Msh7 { get; } = Msh7;
    public string MsgType { get; } = MsgType;
    public string ControlId { get; } = ControlId;
    public string PatientName { get; } = PatientName;
    public string PatientId { get; } = PatientId;
    public string MshRaw { get; } = MshRaw;

    // The row's message as MainWindow hands it to the structure comparison.
    public MessageRef Ref => new(Id, RowNumber);

    /// <summary>
    /// Returns a copy of this row with the given row number, keeping its custom fields.
    /// </summary>
    public MessageRow WithRowNumber(int rowNumber) =>
        new(Id, rowNumber, File, Offset, Msh7, MsgType, ControlId, PatientName, PatientId, MshRaw)
        {
            CustomFields = CustomFields
        };

    /// <summary>
    /// Starts null; WithRowNumber hands the same dictionary instance to the copy, so changing its
    /// contents in place shows in both rows.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string>? customFields;
    /// <summary>
    /// Custom field values for this row.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string>? CustomFields
    {
        get => customFields;
        set
        {
            // There is no equality check, so assigning the same dictionary again still notifies;
            // changing entries inside the dictionary raises nothing, so assign a new dictionary to
            // refresh the grid.
            customFields = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CustomFields)));
        }
    }

    /// <summary>
    /// With no handlers attached the null-conditional call in the setter does nothing.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Sort order for the search results grid. <see cref="Column"/> picks the field; <see cref="Descending"/>
/// flips ascending/descending.
/// </summary>
public sealed record MessageSort(MessageSortColumn Column, bool Descending)
{
    /// <summary>
    /// Original column ascending; IsDefault compares the two fields, so any instance with those
    /// values counts as default.
    /// </summary>
    public static readonly MessageSort Default = new(MessageSortColumn.Original, false);
    public bool IsDefault => Column == MessageSortColumn.Original && !Descending;
}

/// <summary>
/// One page of search results plus the total number of rows matching the filter.
/// </summary>
public sealed record SearchPageResult(List<MessageRow> Rows, long TotalMatches);

/// <summary>
/// Result of a filtered scan: the matching rows and their ids.
/// </summary>
public sealed record FilteredScanResult(List<MessageRow> Rows, List<long> MatchingIds);

/// <summary>
/// A snapshot of counters and labels; no ratio or percentage is derived here.
/// </summary>
public sealed record ImportProgress(int FileIndex,
                                    int FileCount,
                                    long ProcessedBytes,
                                    long TotalBytes,
                                    long MessagesImported,
                                    long TotalMessagesEstimated,
                                    string Stage = "",
                                    string? CurrentFileName = null,
                                    bool IsRunning = false);

/// <summary>
/// Count and Percent are stored as given; neither is computed from the other here.
/// </summary>
public sealed record UniqueValue(string Value, int Count, double Percent);
