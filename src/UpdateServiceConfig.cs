namespace WelviRo
{
    /// <summary>
    /// Where the update service (and the other online services) send their requests.
    /// The setting WELVIRO_SERVER_BASE (an environment variable, e.g. http://127.0.0.1:5123) points
    /// every service address at another host while keeping its path; unset, each address stays the
    /// one the code names.
    /// </summary>
    public static class UpdateServiceConfig
    {
        public const string ServerBaseVariable = "WELVIRO_SERVER_BASE";

        public static string GetUpdateCheckUrl() => ResolveAddress(UpdateService.DefaultUpdateUrl);

        public static string GetUserAgentPrefix() => "WelviRo/";

        /// <summary>
        /// The licence server's addresses (keys License.ActivationUrl and License.ReverifyUrl). The
        /// code names only the activation path; the host is the program's site.
        /// </summary>
        public static string GetLicenceUrl(string key) => ResolveAddress(key == "License.ReverifyUrl"
            ? "https://welviro.example/api/reverify-activation.php"
            : "https://welviro.example/api/check-activation.php");

        /// <summary>Moves <paramref name="url"/> to the host of the server-base setting, if one is set.</summary>
        public static string ResolveAddress(string url)
        {
            var serverBase = Environment.GetEnvironmentVariable(ServerBaseVariable);
            if (string.IsNullOrWhiteSpace(serverBase) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return url;
            return serverBase.TrimEnd('/') + uri.PathAndQuery;
        }
    }
}
