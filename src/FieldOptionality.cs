namespace WelviRo;

/// <summary>
/// Whether a specification requires a field.
/// </summary>
public enum FieldOptionality
{
    Required,
    Optional,
    Conditional,
    RequiredButEmpty
}
