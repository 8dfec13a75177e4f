/*
 * Lists the categories a ChangeItem can assign to one changelog change.
 */
namespace WelviRo
{
    /// <summary>
    /// The kind of a single change described by a changelog entry.
    /// </summary>
    public enum ChangeType
    {
        Feature,
        Enhancement,
        BugFix,
        Perf,
        Security,
        Docs,
    }
}
