/*
 * Describes one catalogue element as a positional record and derives two views from it: the child
 * components of its data type, and the combined list of value tables. Text output is written by
 * hand in the layout of a record's generated printing, with those two derived properties added at
 * the end.
 */
using System.Runtime.CompilerServices;
using System.Text;
using ApiPayloads;
namespace WelviRo;

#nullable enable

/// An HL7 element, on the Message, Segment, Composite, or Data Type level.
/// "Table" is the table of values that might go in this element.
public sealed record RefElement(Hl7ElementPath Path, string Name, string TypeCode, string TypeKey,
                                string? Table, char TableSource, RefField Field, RefComponent Component,
                                RefDataType PartOf, RefDataType Type,
                                IReadOnlyList<string>? OtherTables = null)
{
  /// <summary>
  /// The null-conditional access makes an element with a null Type, or a type with null Components,
  /// yield an empty list instead of throwing.
  /// </summary>
  public IReadOnlyList<RefComponent> Children => this.Type?.Components ?? Array.Empty<RefComponent>();
  /// The primary table, followed by any others.
  public IReadOnlyList<string> AllTables => TableHelpers.JoinTables(this.Table, this.OtherTables);

  public override string ToString()
  {
    StringBuilder sb = new();
    sb.Append($"{this.GetType().Name} {{ ");
    if (this.PrintMembers(sb))
      sb.Append(' ');
    sb.Append('}');
    return sb.ToString();
  }



  private bool PrintMembers(StringBuilder sb)
  {
    // Throws InsufficientExecutionStackException when the stack is nearly exhausted, since
    // appending the nested records calls their own ToString in turn.
    RuntimeHelpers.EnsureSufficientExecutionStack();
    sb.Append($"{nameof(this.Path)} = ");
    sb.Append(this.Path);
    sb.Append($", {nameof(this.Name)} = ");
    sb.Append(this.Name);
    sb.Append($", {nameof(this.TypeCode)} = ");
    sb.Append(this.TypeCode);
    sb.Append($", {nameof(this.TypeKey)} = ");
    sb.Append(this.TypeKey);
    sb.Append($", {nameof(this.Table)} = ");
    sb.Append(this.Table);
    sb.Append($", {nameof(this.TableSource)} = ");
    sb.Append(this.TableSource.ToString());
    sb.Append($", {nameof(this.Field)} = ");
    sb.Append(this.Field);
    sb.Append($", {nameof(this.Component)} = ");
    sb.Append(this.Component);
    sb.Append($", {nameof(this.PartOf)} = ");
    sb.Append(this.PartOf);
    sb.Append($", {nameof(this.Type)} = ");
    sb.Append(this.Type);
    sb.Append($", {nameof(this.OtherTables)} = ");
    // The list members go through StringBuilder.Append(object), which writes each list's own
    // ToString text; a null OtherTables writes nothing.
    sb.Append(this.OtherTables);
    sb.Append($", {nameof(this.Children)} = ");
    sb.Append(this.Children);
    sb.Append($", {nameof(this.AllTables)} = ");
    sb.Append(this.AllTables);
    return true;
  }
}
