/*
 * Immutable record for one filter on a segment field position and value; all flags default to
 * false and Condition to null.
 */
namespace WelviRo
{
  public record FieldFilter(
    string Segment, int FieldIndex, int ComponentIndex, string Value,
    bool Exclude = false, int SubComponentIndex = 0, bool IncludeAny = false, FieldCondition? Condition = null,
    bool Exists = false, bool OnMessageType = false);
}
