/*
 * Records a message type and event and derives the key used to look up the message structure. Text
 * output is written by hand and includes that key.
 */
using System.Runtime.CompilerServices;
using System.Text;
namespace WelviRo;

#nullable enable

/// A message type and event that may occur in a transaction.
public sealed record RefEvent(string MessageType, string EventCode, string StructureId,
                              char Source, string Name)
{
  /// A key to look up the structure of a message, given a message type and
  /// event: the message type and event joined by a separator, or just the
  /// message type when there is no event.
  public string Key => this.EventCode.Length == 0 ? this.MessageType : this.MessageType + '_' + this.EventCode;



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
    // Throws InsufficientExecutionStackException when the stack is nearly exhausted, instead of
    // letting deep printing crash the process.
    RuntimeHelpers.EnsureSufficientExecutionStack();
    sb.Append($"{nameof(this.MessageType)} = ");
    sb.Append(this.MessageType);
    sb.Append($", {nameof(this.EventCode)} = ");
    sb.Append(this.EventCode);
    sb.Append($", {nameof(this.StructureId)} = ");
    sb.Append(this.StructureId);
    sb.Append($", {nameof(this.Source)} = ");
    sb.Append(this.Source.ToString());
    sb.Append($", {nameof(this.Name)} = ");
    sb.Append(this.Name);
    // Key is computed at this point: MessageType "ADT" with EventCode "A01" prints ADT_A01, and an
    // empty EventCode prints just ADT.
    sb.Append($", {nameof(this.Key)} = ");
    sb.Append(this.Key);
    return true;
  }
}
