/*
 * Holds one coded value table with its descriptive fields and value list, and prints them by hand
 * in the layout of a record's generated ToString.
 */
using System.Runtime.CompilerServices;
using System.Text;
namespace WelviRo;

#nullable enable

/// A set of values, possibly with indication of origin and comment.
public sealed record RefTable(string Number, string Name, string Type,
                              string Introduced, string WhereUsed, string Comment,
                              IReadOnlyList<RefTableValue> Values)
{
  public override string ToString()
  {
    StringBuilder sb = new();
    sb.Append($"{this.GetType().Name} {{ ");
    // PrintMembers always returns true, so a space always comes before the closing brace, giving
    // "RefTable { Number = ..., Values = ... }".
    if (this.PrintMembers(sb))
      sb.Append(' ');
    sb.Append('}');
    return sb.ToString();
  }



  private bool PrintMembers(StringBuilder sb)
  {
    RuntimeHelpers.EnsureSufficientExecutionStack();
    sb.Append($"{nameof(this.Number)} = ");
    sb.Append(this.Number);
    sb.Append($", {nameof(this.Name)} = ");
    sb.Append(this.Name);
    sb.Append($", {nameof(this.Type)} = ");
    sb.Append(this.Type);
    sb.Append($", {nameof(this.Introduced)} = ");
    sb.Append(this.Introduced);
    sb.Append($", {nameof(this.WhereUsed)} = ");
    sb.Append(this.WhereUsed);
    sb.Append($", {nameof(this.Comment)} = ");
    sb.Append(this.Comment);
    sb.Append($", {nameof(this.Values)} = ");
    // Values is appended as an object, so the output shows that list's own ToString text rather
    // than each entry.
    sb.Append(this.Values);
    return true;
  }
}
