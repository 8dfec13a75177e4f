namespace WelviRo;

/// <summary>
/// The column the message list is sorted on. Saved in the list state as the member name.
/// </summary>
public enum MessageSortColumn
{
    None,
    Original,
    Index,
    MsgType,
    ControlId,
    PatientName,
    PatientId,
    File,
    Timestamp
}
