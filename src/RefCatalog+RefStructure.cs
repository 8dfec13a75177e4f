/*
 * Models message structures as a tree of segments and segment groups. Each item carries its own
 * required and repeating flags, and a group holds its members in Children, which may nest further
 * groups. Text output is written by hand and adds the derived PlaceholderFor value.
 */
using System.Runtime.CompilerServices;
using System.Text;
namespace WelviRo;

#nullable enable

/// An HL7 structure with a nested list of segments (each optional or required,
/// maybe repeating), with some groups of segments possibly bracketed and
/// repeatable.
public sealed record RefStructure(string Id, IReadOnlyList<RefStructureItem> Items);



public sealed record RefStructureItem(string Name, bool IsGroup, bool Required,
                                      bool Repeating, IReadOnlyList<RefStructureItem> Children)
{
  /// <summary>
  /// Only non-group items are mapped, and only these three names give OBR; every other name, and
  /// every group, gives null. Matching is case-sensitive, so "Individual_Result" maps to OBR but
  /// "INDIVIDUAL_RESULT" does not.
  /// </summary>
  public string? PlaceholderFor =>
    this.IsGroup ? null
                 : this.Name switch
                   {
                     "SPECIMEN_NOTE" => "OBR",
                     "SPECIMEN_OBSERVATION" => "OBR",
                     "Individual_Result" => "OBR",
                     _ => null
                   };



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
    // Children holds further RefStructureItem records, so printing recurses down the tree, and
    // this check throws before a very deep tree exhausts the stack.
    RuntimeHelpers.EnsureSufficientExecutionStack();
    sb.Append($"{nameof(this.Name)} = ");
    sb.Append(this.Name);
    sb.Append($", {nameof(this.IsGroup)} = ");
    sb.Append(this.IsGroup.ToString());
    sb.Append($", {nameof(this.Required)} = ");
    sb.Append(this.Required.ToString());
    sb.Append($", {nameof(this.Repeating)} = ");
    sb.Append(this.Repeating.ToString());
    sb.Append($", {nameof(this.Children)} = ");
    sb.Append(this.Children);
    sb.Append($", {nameof(this.PlaceholderFor)} = ");
    sb.Append(this.PlaceholderFor);
    return true;
  }
}
