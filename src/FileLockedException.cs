/*
 * An IOException for export files held open by another process. Its message is built from the file
 * name and the locking-process list before the base constructor runs, and the path and list stay
 * on the exception for callers.
 */
using System.IO;

namespace WelviRo;

/// <summary>
/// Thrown when a CSV, PDF, or other export file cannot be overwritten because
/// another process holds the file or write handle open. The exception carries
/// the list of <see cref="FileLockHelper.LockingProcess"/> so the caller can
/// surface a friendly message that names the offending process (Excel, etc.)
/// instead of leaking the raw OS exception text.
/// </summary>
public class FileLockedException : IOException
{
    public string FilePath { get; }
    public List<FileLockHelper.LockingProcess> LockingProcesses { get; }

    public FileLockedException(string filePath, List<FileLockHelper.LockingProcess> lockingProcesses)
        : base(BuildMessage(filePath, lockingProcesses))
    {
        FilePath = filePath;
        LockingProcesses = lockingProcesses;
    }

    private static string BuildMessage(string filePath, List<FileLockHelper.LockingProcess> lockingProcesses)
    {
        // An empty list still yields a usable message that names no program.
        if (lockingProcesses.Count == 0)
        {
            return "\"" + Path.GetFileName(filePath) + "\" is open in another program. Close it and try again.";
        }

        if (lockingProcesses.Count == 1)
        {
            return "\"" + Path.GetFileName(filePath) + "\" is open in " + lockingProcesses[0] + ". Close it and try again.";
        }

        // Each process is turned into text through its ToString, and the names are joined with
        // commas, giving for example "a.pdf" is open in X, Y.
        var names = string.Join(", ", lockingProcesses.Select(p => p.ToString()));
        return "\"" + Path.GetFileName(filePath) + "\" is open in " + names;
    }
}
