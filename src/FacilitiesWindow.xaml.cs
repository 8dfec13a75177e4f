/*
 * Two view models: EventSeries holds one plotted line's binned time and count pairs, and
 * FacilityChoice is an immutable record that tests facility keys against a filter. In
 * FacilityChoice, a non-null Keys list always decides the match, ordinally and case-sensitively,
 * even when Key is set; without Keys, a null Key matches every facility.
 */
namespace WelviRo;
using System.ComponentModel;
using System.Windows;

/// <summary>
/// One plotted line of message counts over time, either for a single event
/// type or for the aggregate of all messages.
/// </summary>
public class EventSeries : INotifyPropertyChanged
{
  private readonly bool _isAllMessages;
  /// <summary>
  /// Only assigning a new list raises PropertyChanged; adding to this list in place notifies no
  /// one.
  /// </summary>
  private List<(DateTime Time, int Count)> _data = [];
  private string _eventType = "All Messages";
  private string _colorHex = "#39FF14";
  /// <summary>
  /// Backing delegate for the explicitly implemented PropertyChanged event below.
  /// </summary>
  private PropertyChangedEventHandler? _propertyChanged;

  /// <summary>Event type this series represents ("All Messages" for the total line).</summary>
  public string EventType { get => _eventType; set => _eventType = value; }

  /// <summary>Hex color for the plotted line.</summary>
  public string ColorHex { get => _colorHex; set => _colorHex = value; }

  /// <summary>True for the aggregate "All Messages" line.</summary>
  public bool IsAllMessages { get => _isAllMessages; init => _isAllMessages = value; }

  /// <summary>Binned counts (time, message count).</summary>
  public List<(DateTime Time, int Count)> Data { get => _data; set { _data = value; OnPropertyChanged(); } }

  public event PropertyChangedEventHandler? PropertyChanged { add => _propertyChanged += value; remove => _propertyChanged -= value; }
  /// <summary>
  /// CallerMemberName fills in the calling property's name, so the Data setter raises "Data";
  /// EventType and ColorHex setters raise nothing.
  /// </summary>
  private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => _propertyChanged?.Invoke(this, new(name));
}

/// <summary>
/// A selectable source filter: a single facility, all sources, or a combined
/// group when it carries a <see cref="Keys"/> list.
/// </summary>
public sealed record FacilityChoice(string? Key, string Label, System.Collections.Generic.IReadOnlyList<string>? Keys = null)
{
  /// <summary>True for the synthetic "All Sources" row (no single or grouped key).</summary>
  public bool IsAll => Key == null && Keys == null;

  /// <summary>Whether a given facility key is part of this choice.</summary>
  public bool Includes(string facilityKey)
    => Keys != null ? Keys.Contains(facilityKey, System.StringComparer.Ordinal) : Key == null || Key == facilityKey;

  /// <summary>
  /// Returning Label lets controls without a template display the choice's text.
  /// </summary>
  public override string ToString() => Label;
}
