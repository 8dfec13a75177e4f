using System.IO;

namespace WelviRo.Exporters;

/// <summary>
/// One key for every spelling of a file's path: the full path without a trailing separator,
/// compared without regard to case as Windows does.
/// </summary>
public static class FileIdentityKey
{
    public static string From(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
}
