/*
 * Represents one trigger-event choice within a plan and raises change notifications so bound
 * controls follow the user's edits. Selection and the two connection names drive two computed
 * flags: connections become editable once the event is selected, and the interface name becomes
 * editable only when it is selected and both connection names are non-blank. Each setter that
 * feeds a flag also raises a notification for that flag, because computed properties cannot raise
 * their own.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelviRo;

/// <summary>
/// A trigger event selected for a plan, includes interface direction/connections/name.
/// </summary>
public sealed class PlanEventType : INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string PlanId { get; set; } = "";
    public string EventType { get; set; } = "";        // e.g. "ADT", "ORM", "ORU"
    public string DisplayName { get; set; }             // e.g. "Admit/Check-In"
    public List<string> TriggerEvents { get; set; } = new(); // e.g. ["ADT^A04", "ADT^A05"]

    // The names the planner database stores these under.
    public string EventCode { get => EventType; set => EventType = value; }
    public string? TriggerEvent
    {
        get => TriggerEvents.Count == 0 ? null : string.Join(",", TriggerEvents);
        set => TriggerEvents = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
    public string? Notes { get; set; }
    public bool Selected => IsSelected;

    /// <summary>The connections the event is sent on and received on (step 2 needs one of each).</summary>
    public IReadOnlyList<string> SendingPaths => string.IsNullOrWhiteSpace(OutboundConnectionName) ? Array.Empty<string>() : new[] { OutboundConnectionName };
    public IReadOnlyList<string> ReceivingPaths => string.IsNullOrWhiteSpace(InboundConnectionName) ? Array.Empty<string>() : new[] { InboundConnectionName };

    /// <summary>Sort order within a plan.</summary>
    public int SortOrder { get; set; }

    private bool _isSelected;

    /// <summary>Whether this event is checked in the event selection panel.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setters do not compare against the old value, so assigning the same value still
            // raises notifications and refreshes bindings.
            _isSelected = value;
            OnPropertyChanged();
            // Selection feeds both computed flags, so both are announced here; leaving either out
            // would leave its bound control stale.
            OnPropertyChanged(nameof(CanEditConnections));
            OnPropertyChanged(nameof(CanEditInterfaceName));
        }
    }

    /// <summary>
    /// New events default to Outbound, and direction feeds neither computed flag, so its setter
    /// notifies only for itself.
    /// </summary>
    private InterfaceDirection _direction = InterfaceDirection.Outbound;

    /// <summary>Whether this event is sent (Outbound) or received (Inbound).</summary>
    public InterfaceDirection Direction
    {
        get => _direction;
        set
        {
            _direction = value;
            OnPropertyChanged();
        }
    }

    private string _inboundConnectionName = "";

    /// <summary>Name of the inbound connection for this event.</summary>
    public string InboundConnectionName
    {
        get => _inboundConnectionName;
        set
        {
            _inboundConnectionName = value;
            OnPropertyChanged();
            // Connection names affect only the interface-name flag, not CanEditConnections.
            OnPropertyChanged(nameof(CanEditInterfaceName));
        }
    }

    private string _outboundConnectionName = "";

    /// <summary>Name of the outbound connection for this event.</summary>
    public string OutboundConnectionName
    {
        get => _outboundConnectionName;
        set
        {
            _outboundConnectionName = value;
            OnPropertyChanged();
            // Example: with the event selected, inbound "A" and outbound blank, the flag is false;
            // setting outbound to "B" makes it true, and this notification reports that.
            OnPropertyChanged(nameof(CanEditInterfaceName));
        }
    }

    private string _interfaceName = "";

    /// <summary>Interface name for this event.</summary>
    public string InterfaceName
    {
        get => _interfaceName;
        set
        {
            // The setter accepts a value even while CanEditInterfaceName is false; the flag only
            // informs the UI.
            _interfaceName = value;
            OnPropertyChanged();
        }
    }

    /// <summary>True when the user can edit connection names (event is selected).</summary>
    public bool CanEditConnections => IsSelected;

    /// <summary>True when the interface name field should be populated.</summary>
    public bool CanEditInterfaceName => IsSelected && !string.IsNullOrWhiteSpace(InboundConnectionName) && !string.IsNullOrWhiteSpace(OutboundConnectionName);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no argument, the caller's member name is used, so a bare call reports the property
    /// being set, while computed flags are named explicitly with nameof.
    /// </summary>
    void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
