using System.Text.Json.Serialization;

namespace MelnoLia.Agent.Plugins.ModuleLib;

/// <summary>
/// The self-update helper's request file: <c>{"version","requestId","requestedAt"}</c>. The
/// helper reads these exact camelCase names, and its result file echoes <c>requestId</c>.
/// </summary>
public sealed record UpdateRequest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("requestId")] Guid RequestId,
    [property: JsonPropertyName("requestedAt")] string RequestedAt);
