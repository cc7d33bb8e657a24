/*
 * Records that plugins use to declare capabilities and classification claims, and to describe an
 * engine relay call and its reply.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Abstractions;

public sealed record class Capability(
    string Id,
    string Description,
    IReadOnlyDictionary<string, string>? Metadata = null)
    : ICapability
{
    /// <summary>
    /// Gives callers a non-null map: when no metadata was passed, a new empty dictionary is built
    /// on each read rather than a shared one.
    /// </summary>
    public IReadOnlyDictionary<string, string> EffectiveMetadata
        => Metadata ?? new Dictionary<string, string>();
}

/// <summary>Binds a verb onto a declared capability.</summary>
public sealed record class VerbBinding(string Verb, string CapabilityId);

/// <summary>Describes one classification contract this plugin claims to implement.</summary>
public sealed record class ClassificationClaim(
    string ClassificationId,
    string ContractVersion,
    IReadOnlyList<VerbBinding> VerbBindings) : IClassificationClaim;

public sealed record class EngineRelayRequest
{
    /// <summary>
    /// A request built with no settings relays a GET to an empty path with no query, body, headers
    /// or target.
    /// </summary>
    public string Method { get; init; } = "GET";
    public string Path { get; init; } = string.Empty;
    public string? Query { get; init; }
    public string? Body { get; init; }
    public Dictionary<string, string>? Headers { get; init; }
    public string? Target { get; init; }
}

public sealed record class EngineRelayResponse
{
    public int StatusCode { get; init; }
    public string? Body { get; init; }
    public Dictionary<string, string>? Headers { get; init; }
}
