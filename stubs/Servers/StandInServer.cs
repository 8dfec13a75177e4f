// Stand-in for the program's online services (update, licence, usage telemetry, diagnostics),
// which can't be had. It listens on 127.0.0.1; the program reaches it through the
// WELVIRO_SERVER_BASE setting. The update manifest is computed from the installers in the folder
// it is given (version from the file name, SHA-256 of the bytes). Usage and diagnostics posts
// are accepted and recorded. The licence server always refuses.
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StandInServers;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _installerFolder;

    /// <summary>Every POST received: (path, body).</summary>
    public ConcurrentQueue<(string Path, string Body)> Posts { get; } = new();

    public string BaseAddress { get; }

    public StandInServer(string installerFolder, int port = 0)
    {
        _installerFolder = installerFolder;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseAddress = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(context); }
            catch { context.Response.StatusCode = 500; }
            finally { try { context.Response.Close(); } catch { } }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET" && path.StartsWith("/downloads/"))
        {
            var file = Path.Combine(_installerFolder, Path.GetFileName(Uri.UnescapeDataString(path)));
            if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
            var bytes = File.ReadAllBytes(file);
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            return;
        }
        if (request.HttpMethod == "GET" && path.EndsWith(".json"))
        {
            var manifest = BuildManifest();
            if (manifest is null) { context.Response.StatusCode = 404; return; }
            Reply(context, 200, manifest);
            return;
        }
        if (request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            Posts.Enqueue((path, body));
            if (path.Contains("usage") || path.Contains("diagnostics") || path.Contains("track-activity"))
                Reply(context, 200, new { success = true, received = body.Length });
            else
                Reply(context, 403, new { success = false, registered = false, error = "Refused by the stand-in licence server." });
            return;
        }
        context.Response.StatusCode = 404;
    }

    // The newest installer in the folder: its version comes from the file name
    // (e.g. Setup_2.4.1.exe), its hash from its bytes.
    private object? BuildManifest()
    {
        var newest = Directory.GetFiles(_installerFolder, "*.exe")
            .Select(f => (File: f, Match: Regex.Match(Path.GetFileNameWithoutExtension(f), @"\d+(\.\d+){1,3}")))
            .Where(x => x.Match.Success)
            .Select(x => (x.File, Version: Version.Parse(x.Match.Value)))
            .OrderByDescending(x => x.Version)
            .FirstOrDefault();
        if (newest.File is null) return null;
        return new
        {
            version = newest.Version.ToString(),
            downloadUrl = $"{BaseAddress}/downloads/{Uri.EscapeDataString(Path.GetFileName(newest.File))}",
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.File))),
            releaseDate = File.GetLastWriteTimeUtc(newest.File).ToString("yyyy-MM-dd"),
        };
    }

    private static void Reply(HttpListenerContext context, int status, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
