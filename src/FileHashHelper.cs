using System.Security.Cryptography;
using System.Text;

namespace WelviRo;

/// <summary>
/// Content hashes of message text (SHA-256 of the UTF-8 bytes, lower-case hex).
/// </summary>
public static class FileHashHelper
{
    public static string? ComputeHashFromString(string? text) =>
        text is null ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
