using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Posts the on-host network snapshot to the panel.
/// </summary>
public sealed class NetworkReportClient
{
    /// <summary>
    /// Web defaults write camelCase property names and read case-insensitively, so the response's
    /// publicIp binds to PublicIp.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly ILogger<NetworkReportClient> _logger;

    public NetworkReportClient(HttpClient http, ILogger<NetworkReportClient> logger)
    {
        _httpClient = http;
        _logger = logger;
    }

    /// <summary>
    /// Ships the local interface snapshot to the panel. Returns the
    /// public IP the panel observed for this agent (or null on failure
    /// or when the panel couldn't discover it).
    /// </summary>
    public async Task<string?> SendAsync(IReadOnlyList<InterfaceWire> interfaces, CancellationToken ct)
    {
        const string ConnectorPath = "/api/networkops/agents/me/network-report";

        // The @ prefix escapes the C# keyword so the JSON field is named "default". The projection
        // sets the wire field names independently of the InterfaceWire property names.
        var body = new
        {
            interfaces = interfaces.Select(i => new
            {
                name = i.Name,
                mac = i.MacAddress,
                up = i.IsUp,
                @default = i.IsDefaultRoute,
                ifType = i.InterfaceType,
                speedMbps = i.SpeedMbps,
                addresses = i.Addresses.Select(a => new
                {
                    address = a.Address,
                    prefixLength = a.PrefixLength,
                    family = a.Family
                })
            })
        };

        // Every failure, including cancellation through ct, is logged and returned as null, so
        // callers never see an exception from here.
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(body, JsonOptions),
                Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.PostAsync(ConnectorPath, content, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(ct);
                // Caps the logged body at 500 characters plus "...": a 2,000-character error page
                // logs as 503 characters.
                var errorTruncated = errorContent.Length > 500 ? errorContent[..500] + "..." : errorContent;
                _logger.LogWarning(
                    "Network report POST returned {Status}: {Body}",
                    response.StatusCode,
                    errorTruncated);
                return null;
            }

            // A JSON null body or a missing publicIp field also yields null.
            return (await response.Content.ReadFromJsonAsync<NetworkReportResponseWire>(JsonOptions, ct))?.PublicIp;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send network report to panel");
            return null;
        }
    }
}

/// <summary>
/// Panel response to a network report: the public address it attributed to this agent.
/// </summary>
internal sealed class NetworkReportResponseWire
{
    public string? PublicIp { get; init; }
}
