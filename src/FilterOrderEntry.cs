/*
 * Immutable record tying a filter type to an order number, with Index defaulting to -1 when
 * omitted.
 */
namespace WelviRo
{
  public record FilterOrderEntry(string FilterType, int Order, int Index = -1);
}
