/*
 * Define the JSON shapes of a break-glass command and of the agent's reply, with each wire name
 * pinned explicitly. A command carries a nonce, an issue time and a signature. The reply echoes
 * the agent id and nonce next to its own signature. Signing and checking are not done in these
 * types.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>Payload of a signed break-glass command (carried in
/// <c>AgentEnvelopeV2.payload</c>).</summary>
public sealed class BreakGlassCommand
{
    [JsonPropertyName("agentId")]
    public Guid AgentId { get; set; }

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("args")]
    public string? Args { get; set; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = "";

    [JsonPropertyName("issuedAt")]
    public long IssuedAt { get; set; }

    /// <summary>
    /// Non-nullable strings default to "" when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("sig")]
    public string Sig { get; set; } = "";
}

/// <summary>Payload of an agent break-glass reply, reported as the command
/// instance's <c>resultJson</c>.</summary>
public sealed class BreakGlassReply
{
    [JsonPropertyName("agentId")]
    public Guid AgentId { get; set; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// Left as raw JSON; if the field is absent it stays a default JsonElement whose ValueKind is
    /// Undefined.
    /// </summary>
    [JsonPropertyName("result")]
    public JsonElement Result { get; set; }

    [JsonPropertyName("agentSig")]
    public string AgentSig { get; set; } = "";
}
