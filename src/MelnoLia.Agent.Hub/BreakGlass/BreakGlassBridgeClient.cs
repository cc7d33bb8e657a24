/*
 * Talks to a local bridge daemon over HTTP and JSON: it reads the daemon's destination hash from
 * /identity, pulls received messages after a cursor from /inbox, and posts outbound payloads to
 * /send. Each method catches every exception, logs it at debug level and returns a neutral value,
 * so a poll loop can call them repeatedly without its own error handling. Failures give null, or
 * an empty list with the caller's cursor unchanged. Message bodies travel base64-encoded in JSON
 * in both directions and are converted here, so callers only see raw bytes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>
/// HTTP client against the co-located Reticulum bridge daemon (break-glass).
/// The agent treats the daemon as a dumb transport pipe: it reads the
/// daemon's identity, polls its inbox and hands it messages to send.
/// </summary>
public sealed class BreakGlassBridgeClient : IBreakGlassBridge
{
    /// <summary>
    /// Web defaults read property names case-insensitively; the DTOs below also pin their wire
    /// names with JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly ILogger<BreakGlassBridgeClient> _logger;

    public BreakGlassBridgeClient(string baseUrl, HttpClient http, ILogger<BreakGlassBridgeClient> logger)
    {
        // A base URL ending in '/' loses it here, so appending "/identity" yields exactly one
        // slash between host and path.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http;
        // Bound every call so a hung daemon can't stall the poll loop forever.
        if (_http.Timeout == Timeout.InfiniteTimeSpan || _http.Timeout > TimeSpan.FromSeconds(30))
        {
            // Worked cases: a 10 s timeout is kept as is, while a 60 s or infinite timeout is
            // lowered to 30 s.
            _http.Timeout = TimeSpan.FromSeconds(30);
        }
        _logger = logger;
    }

    public async Task<string?> GetIdentityAsync(CancellationToken ct)
    {
        try
        {
            var id = await _http.GetFromJsonAsync<IdentityDto>($"{_baseUrl}/identity", Json, ct)
                .ConfigureAwait(false);
            // Null when the daemon answers with JSON null or omits destinationHash.
            return id?.DestinationHash;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[breakglass] /identity failed");
            // Connection errors, timeouts, non-success statuses (GetFromJsonAsync throws for
            // these), bad JSON and even cancellation all end up here as null rather than an
            // exception.
            return null;
        }
    }

    public async Task<(IReadOnlyList<BridgeMessage> Messages, long Cursor)> GetInboxAsync(
        long since, CancellationToken ct)
    {
        try
        {
            var resp = await _http
                .GetFromJsonAsync<InboxDto>($"{_baseUrl}/inbox?since={since}", Json, ct)
                .ConfigureAwait(false);
            if (resp?.Messages is null)
            {
                // Handing back the caller's own cursor means the next poll asks for the same range
                // again.
                return ([], since);
            }
            var list = new List<BridgeMessage>(resp.Messages.Count);
            foreach (var m in resp.Messages)
            {
                byte[] content;
                try
                {
                    // A missing content field decodes to an empty byte array rather than being
                    // skipped.
                    content = Convert.FromBase64String(m.Content ?? "");
                }
                catch (FormatException)
                {
                    continue; // malformed entry — skip, advance past it
                }
                // Missing id or source become empty strings; Received is passed through as the
                // daemon sent it.
                list.Add(new BridgeMessage(m.Id ?? "", m.Source ?? "", content, m.Received));
            }
            // The daemon's cursor is returned even when entries were skipped, so malformed entries
            // are not fetched again.
            return (list, resp.Cursor);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[breakglass] /inbox failed");
            // Same fallback as an empty inbox: no messages, cursor unchanged.
            return ([], since);
        }
    }

    public async Task<string?> SendAsync(string destinationHex, byte[] content, CancellationToken ct)
    {
        try
        {
            var body = new SendDto
            {
                Destination = destinationHex,
                Content = Convert.ToBase64String(content),
            };
            using var resp = await _http
                .PostAsJsonAsync($"{_baseUrl}/send", body, Json, ct)
                .ConfigureAwait(false);
            // A non-success status returns null without reading the body.
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }
            var result = await resp.Content.ReadFromJsonAsync<SendResultDto>(Json, ct)
                .ConfigureAwait(false);
            // The daemon-assigned message id, or null if the reply carries none.
            return result?.Id;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[breakglass] /send failed");
            return null;
        }
    }

    // DTOs match the daemon's JSON shapes.
    private sealed class IdentityDto
    {
        [JsonPropertyName("destinationHash")]
        public string? DestinationHash { get; set; }
    }

    private sealed class InboxDto
    {
        [JsonPropertyName("messages")]
        public List<MsgDto>? Messages { get; set; }

        [JsonPropertyName("cursor")]
        public long Cursor { get; set; }
    }

    private sealed class MsgDto
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("source")] public string? Source { get; set; }
        [JsonPropertyName("content")] public string? Content { get; set; }
        /// <summary>
        /// Kept as the raw number the daemon sends; no unit or conversion is applied here.
        /// </summary>
        [JsonPropertyName("received")] public long Received { get; set; }
    }

    private sealed class SendDto
    {
        [JsonPropertyName("destination")]
        public string Destination { get; set; } = "";

        [JsonPropertyName("content")]
        public string Content { get; set; } = "";
    }

    private sealed class SendResultDto
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }
    }
}
