/*
 * The request that reaches the AI proxy: one POST of the instructions, the user content, the model
 * and the token limit, authenticated like the planner-run claim. The reply's text blocks are joined
 * and returned; overloaded or rate-limited answers are retried up to MaxRetries times.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;

namespace WelviRo
{
    public sealed partial class AnthropicService
    {
        /// <summary>
        /// Builds the request body, then sends it through SendOnceAsync until a reply comes back, a
        /// failure cannot be retried, or MaxRetries attempts have run.
        /// </summary>
        private async Task<string> SendAiRequestAsync(string instructions, string userContent, string licenseKey, CancellationToken ct, int maxTokens, IProgress<SpecExtractionProgress> progress, string model)
        {
            // The body is serialized once, before the loop, so every attempt sends the same bytes.
            // A null model falls back to Haiku.
            string bodyJson = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["model"] = model ?? Haiku,
                ["max_tokens"] = maxTokens,
                ["system"] = instructions,
                ["messages"] = new[] { new Dictionary<string, string> { ["role"] = "user", ["content"] = userContent } },
            });
            // The loop has no exit condition of its own. It ends only by returning a reply or by
            // throwing.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Only RetryableServiceException is caught here. Any other exception leaves on
                    // the first attempt.
                    return await SendOnceAsync(bodyJson, licenseKey, ct);
                }
                catch (RetryableServiceException ex) when (ex.Retryable && attempt < MaxRetries)
                {
                    // The wait is reported with a zero value, so the caller can show why nothing
                    // is moving.
                    progress?.Report(new SpecExtractionProgress(ex.Message, 0, null));
                    // The back-off grows by one second per attempt: attempt 1 waits 1 s and
                    // attempt 2 waits 2 s. Cancelling ct during the wait throws instead of
                    // retrying.
                    await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
                }
                catch (RetryableServiceException ex)
                {
                    // Reached for a non-retryable failure or on the attempt that equals
                    // MaxRetries. Only the message is carried over.
                    throw new InvalidOperationException(ex.Message);
                }
            }
        }

        private async Task<string> SendOnceAsync(string bodyJson, string licenseKey, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ProxyUrl);
            request.Headers.Add("X-Proxy-Token", licenseKey);
            request.Headers.Add("X-WelviRo-Version", ForensicsClientVersion);
            request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, ct);
            // The body is read before the status check, so an error reply's text can feed both the
            // message and the error type.
            string json = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // A 429, any 5xx, or a body whose error type IsRetryableErrorType accepts is
                // marked retryable. For example, a 400 with a non-retryable type fails at once.
                int status = (int)response.StatusCode;
                throw new RetryableServiceException(ProxyErrorToMessage(json, response.StatusCode),
                    status == 429 || status >= 500 || IsRetryableErrorType(ErrorType(json)));
            }
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A successful status whose body still holds "error" is treated as a failure. Here
            // only the error type decides whether to retry.
            if (root.TryGetProperty("error", out _))
                throw new RetryableServiceException(ProxyErrorToMessage(json, response.StatusCode), IsRetryableErrorType(ErrorType(json)));
            var text = new StringBuilder();
            // Blocks without a string "text" are skipped. A missing content array gives an empty
            // reply.
            if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in content.EnumerateArray())
                {
                    if (block.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                        text.Append(t.GetString());
                }
            }
            string reply = text.ToString();
            // A reply cut off at the token limit is still returned: the parsers salvage its
            // readable prefix, and the log says where it stopped.
            if (root.TryGetProperty("stop_reason", out var stop) && stop.ValueKind == JsonValueKind.String && stop.GetString() == "max_tokens")
                AppLogger.Warn(DescribeTruncationPoint(reply));
            return reply;
        }

        /// <summary>The error type of an error body ({"error":{"type":…}}), or null.</summary>
        private static string ErrorType(string json)
        {
            // Error bodies need not be JSON, so a parse failure gives null instead of an
            // exception.
            try
            {
                using var document = JsonDocument.Parse(json);
                return document.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            }
            catch (JsonException) { return null; }
        }
    }
}
