/*
 * Immutable record pairing a field, component and subcomponent position with a string value;
 * SubComponentIndex defaults to 0.
 */
namespace WelviRo
{
  public sealed record FieldCondition(int FieldIndex, int ComponentIndex, string Value, int SubComponentIndex = 0);
}
