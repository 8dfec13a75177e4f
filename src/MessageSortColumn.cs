namespace WelviRo;

/// <summary>
/// Column the message grid is sorted by (MessageSort.Column). Original and Index keep the import order;
/// None falls back to file and offset.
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
    Timestamp,
}
