// Stand-in for the AI proxy the planner calls (the real one can't be had). Compiled into the tests
// only; it listens on 127.0.0.1 and the program reaches it through the WELVIRO_AI_PROXY setting.
// It answers the reachability probe, the per-plan/day run claim (the first claim of a plan on a
// date proceeds, later ones are told it was already called) and prompt requests: the reply lists
// the HL7 field tokens (SEG-N[.c[.s]]) and the message types (MSG^T99, each class with its
// trigger events) found in the request's own text, in the reply shape the program parses. A request without a licence token is refused.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Resources2;

namespace WelviRo.Stubs;

public sealed class AiProxyServer : IDisposable
{
    private static readonly Regex FieldToken = new(@"\b(?<seg>[A-Z][A-Z0-9]{2})-(?<f>\d+)(?:\.(?<c>\d+))?(?:\.(?<s>\d+))?", RegexOptions.Compiled);
    private static readonly Regex MessageType = new(@"\b(?<class>[A-Z][A-Z0-9]{2})\^(?<trigger>[A-Z0-9]{3})\b", RegexOptions.Compiled);

    private readonly HttpListener listener = new();
    private readonly HashSet<string> claimed = new(StringComparer.Ordinal);
    private readonly Task loop;

    /// <summary>The proxy base address, for the WELVIRO_AI_PROXY setting.</summary>
    public string BaseAddress { get; }

    public AiProxyServer()
    {
        var port = FreePort();
        BaseAddress = $"http://127.0.0.1:{port}/api";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        loop = Task.Run(ServeAsync);
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { await AnswerAsync(context); }
            catch (Exception ex) { await WriteAsync(context.Response, 500, new Dictionary<string, object> { ["error"] = ex.Message }); }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET")
        {
            await WriteAsync(context.Response, 200, new Dictionary<string, object> { ["ok"] = true });
            return;
        }
        if (string.IsNullOrEmpty(request.Headers["X-Proxy-Token"]))
        {
            await WriteAsync(context.Response, 401, new Dictionary<string, object> { ["error"] = "missing licence token" });
            return;
        }
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        using var body = JsonDocument.Parse(await reader.ReadToEndAsync());
        if (path.EndsWith("/planner-run.php", StringComparison.Ordinal))
            await WriteAsync(context.Response, 200, Claim(body.RootElement));
        else if (path.EndsWith("/ai-proxy.php", StringComparison.Ordinal))
            await WriteAsync(context.Response, 200, Prompt(body.RootElement));
        else
            await WriteAsync(context.Response, 404, new Dictionary<string, object> { ["error"] = "not found" });
    }

    private Dictionary<string, object> Claim(JsonElement body)
    {
        var planId = body.GetProperty(UiStrings.gY()).GetString() ?? "";
        var date = body.GetProperty("client_date").GetString() ?? "";
        bool first;
        lock (claimed) first = claimed.Add(planId + "|" + date);
        return new Dictionary<string, object> { ["ok"] = true, ["called"] = !first, [UiStrings.Bdp()] = planId };
    }

    private static Dictionary<string, object> Prompt(JsonElement body)
    {
        var text = new StringBuilder();
        foreach (var message in body.GetProperty("messages").EnumerateArray())
            text.Append(message.GetProperty("content").GetString());
        var fields = new List<Dictionary<string, object>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in FieldToken.Matches(text.ToString()))
        {
            if (!seen.Add(m.Value)) continue;
            var field = new Dictionary<string, object>
            {
                [UiStrings.gZ()] = m.Groups["seg"].Value,
                [UiStrings.gz()] = int.Parse(m.Groups["f"].Value),
            };
            if (m.Groups["c"].Success) field[UiStrings.HA()] = int.Parse(m.Groups["c"].Value);
            if (m.Groups["s"].Success) field[UiStrings.Ha()] = int.Parse(m.Groups["s"].Value);
            fields.Add(field);
        }
        var eventTypes = MessageType.Matches(text.ToString())
            .GroupBy(m => m.Groups["class"].Value)
            .Select(g => new Dictionary<string, object> { [UiStrings.aIE()] = g.Key, [UiStrings.aII()] = g.Select(m => m.Groups["trigger"].Value).Distinct().ToList() })
            .ToList();
        var reply = JsonSerializer.Serialize(new Dictionary<string, object> { [UiStrings.aIh()] = eventTypes, [UiStrings.ahz()] = fields });
        return new Dictionary<string, object>
        {
            ["content"] = new[] { new Dictionary<string, string> { ["type"] = "text", ["text"] = reply } },
            ["stop_reason"] = "end_turn",
        };
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose()
    {
        listener.Stop();
        listener.Close();
        try { loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
