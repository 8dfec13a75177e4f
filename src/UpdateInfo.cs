namespace WelviRo
{
    /// <summary>
    /// The update manifest the update server returns (JSON): the offered version, where to
    /// download its installer, the installer's SHA-256 and the release notes.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string? Sha256 { get; set; }
        public string? ReleaseNotes { get; set; }
        public string? ReleaseDate { get; set; }

        /// <summary>The manifest version as a <see cref="System.Version"/>, or null when it can't be read ("v1.2.3" reads as 1.2.3).</summary>
        public Version? GetParsedVersion()
            => System.Version.TryParse(Version?.Trim().TrimStart('v', 'V'), out var v) ? v : null;
    }
}
