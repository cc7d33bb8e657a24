using System;
using System.Collections.Generic;

namespace MelnoLia.Agent.Abstractions;

/// <summary>
/// Inter-plugin pub/sub envelope. Source is the publishing plugin's <see cref="IAgentPlugin.Name"/>.
/// </summary>
public sealed record AgentMessage(string Source, string Tag, object? Data = null) : IAgentMessage;

/// <summary>
/// A single inbound request.
/// </summary>
public sealed record JobEnvelope(
    Guid JobId,
    string CapabilityId,
    string? Body,
    IReadOnlyDictionary<string, string>? Headers);
