namespace WelviRo;

/// <summary>
/// The part a CX/XCN component plays in telling identifiers apart. Stored as the member name.
/// </summary>
public enum CxXcnRole
{
    None,
    Discriminator,
    Repetition,
    DataValue,
    ContextOnly
}
