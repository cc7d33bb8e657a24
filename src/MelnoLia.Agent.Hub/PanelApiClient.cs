/*
 * Talks to the panel's REST API for one agent. It fetches detection rules, reports found services,
 * asks the panel to assign a plugin, and downloads plugin packages. Calls share only the injected
 * HttpClient, the agent id and one web-default JSON options instance, which gives camelCase names
 * and case-insensitive reads. Each request method catches exceptions inside its try block, logs a
 * warning and returns an empty list, false or null instead of throwing, so callers must check what
 * comes back.
 */
using MelnoLia.Agent.Core.HostDetection;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Client for communicating with the panel REST API for plugin management and detection reporting.
/// </summary>
public sealed class PanelApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<PanelApiClient> _logger;
    /// <summary>
    /// Sent as AgentId in detection reports and assignment requests, never in a header or URL.
    /// </summary>
    private readonly Guid _agentId;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public PanelApiClient(HttpClient httpClient, Guid agentId, ILogger<PanelApiClient> logger)
    {
        _httpClient = httpClient;
        _agentId = agentId;
        _logger = logger;
    }

    /// <summary>
    /// Fetches detection rules from the panel for the agent's version.
    /// </summary>
    public async Task<IReadOnlyList<AgentDetectionRule>> GetDetectionRulesAsync(string agentVersion, CancellationToken ct)
    {
        // The version is escaped so spaces or ampersands cannot break the query, e.g. "1.2 beta"
        // is sent as "1.2%20beta".
        var requestUri = $"/api/modules/plugins/detection-rules?agentVersion={Uri.EscapeDataString(agentVersion)}";

        try
        {
            // A non-success status, bad JSON or cancellation throws here and ends in the catch,
            // which returns an empty list.
            var response = await _httpClient.GetFromJsonAsync<AgentDetectionRule[]>(requestUri, JsonOptions, ct);
            // A null JSON body becomes an empty array, and disabled rules are dropped, so callers
            // only see rules with IsEnabled true.
            return (response ?? [])
                .Where(r => r.IsEnabled)
                .ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch detection rules from panel");
            return [];
        }
    }

    /// <summary>
    /// Reports detected services to the panel. Only entries with
    /// Detected=true are sent.
    ///
    /// Returns true if the panel accepted the report, false on any error or
    /// non-success status code.
    /// </summary>
    public async Task<bool> ReportDetectionsAsync(IReadOnlyList<DetectedService> detections, CancellationToken ct)
    {
        const string requestUri = "/api/modules/plugins/detected";

        // This runs before the try block, so two detections with the same PluginName make
        // ToDictionary throw ArgumentException straight to the caller; keys compare
        // case-sensitively.
        var report = new DetectionReportWire
        {
            AgentId = _agentId,
            Detections = detections.Where(d => d.Detected).ToDictionary(d => d.PluginName, d => new DetectedServiceWire(d.Detected, d.MatchMethod, d.MatchValue, d.Metadata))
        };

        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(report, JsonOptions), Encoding.UTF8, "application/json");
            
            using var response = await _httpClient.PostAsync(requestUri, content, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // The count is taken after filtering, e.g. five inputs with two detected log 2.
                _logger.LogInformation("Reported {Count} detected service(s) to panel", report.Detections.Count);
                return true;
            }

            var responseBody = await response.Content.ReadAsStringAsync(ct);
            _logger.LogWarning("Panel rejected detection report: {Status} - {Body}", response.StatusCode, responseBody);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to report detections to panel");
            return false;
        }
    }

    /// <summary>
    /// Requests the panel to assign a detected plugin to this agent.
    /// </summary>
    public async Task<PluginAssignmentWire?> RequestPluginAssignmentAsync(string pluginName, CancellationToken ct)
    {
        const string requestUri = "/api/modules/plugins/assign";
        
        // configuration is always sent as an empty JSON object.
        var request = new
        {
            agentId = _agentId,
            pluginName,
            configuration = new Dictionary<string, string>()
        };

        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json");
            
            using var response = await _httpClient.PostAsync(requestUri, content, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<PluginAssignmentResponseWire>(JsonOptions, ct);
                // A 2xx reply only counts when the body parses with Success true. A 2xx with
                // Success false or a null body falls through to the warning and returns null.
                // Success true with no Assignment returns null with no warning.
                if (result?.Success == true)
                {
                    _logger.LogInformation("Panel assigned plugin {PluginName} version {Version}", pluginName, result.Assignment?.Version);
                    return result.Assignment;
                }
            }

            var responseBody = await response.Content.ReadAsStringAsync(ct);
            _logger.LogWarning("Panel rejected plugin assignment request: {Status} - {Body}", response.StatusCode, responseBody);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to request plugin assignment from panel");
            return null;
        }
    }

    /// <summary>
    /// Downloads a plugin package from the panel.
    /// </summary>
    public async Task<byte[]?> DownloadPluginAsync(string downloadUrl, CancellationToken ct)
    {
        try
        {
            // A relative downloadUrl resolves against the client's BaseAddress, and the whole
            // package is held in memory. A non-success status throws HttpRequestException, which
            // becomes null.
            return await _httpClient.GetByteArrayAsync(downloadUrl, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download plugin from {Url}", downloadUrl);
            return null;
        }
    }

    public void Dispose()
    {
        // HttpClient is managed by DI
    }
}

/// <summary>Detection report sent to the panel API.</summary>
public sealed class DetectionReportWire
{
    public Guid AgentId { get; init; }
    /// <summary>
    /// Keyed by plugin name; the web options apply no naming policy to dictionary keys, so names go
    /// out as they are.
    /// </summary>
    public Dictionary<string, DetectedServiceWire> Detections { get; init; } = new();
}

/// <summary>Detected service report item.</summary>
public sealed class DetectedServiceWire
{
    /// <summary>
    /// In ReportDetectionsAsync, detected is always true, because undetected entries are filtered
    /// out before this runs.
    /// </summary>
    public DetectedServiceWire(bool detected, string matchMethod, string matchValue, Dictionary<string, string> metadata)
    {
        Detected = detected;
        MatchMethod = matchMethod;
        MatchValue = matchValue;
        Metadata = metadata;
    }

    public bool Detected { get; init; }
    public string MatchMethod { get; init; }
    public string MatchValue { get; init; }
    public Dictionary<string, string> Metadata { get; init; }
}

/// <summary>Response from panel plugin assignment request.</summary>
public sealed class PluginAssignmentResponseWire
{
    /// <summary>
    /// Decides whether Assignment is returned; Message is read but not used by
    /// RequestPluginAssignmentAsync.
    /// </summary>
    public bool Success { get; init; }
    public string? Message { get; init; }
    public PluginAssignmentWire? Assignment { get; init; }
}

/// <summary>Plugin assignment details from panel.</summary>
public sealed class PluginAssignmentWire
{
    /// <summary>
    /// Empty defaults keep missing JSON fields from becoming null.
    /// </summary>
    public string PluginName { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string Hash { get; init; } = string.Empty;
    public Dictionary<string, string> Configuration { get; init; } = new();
}
