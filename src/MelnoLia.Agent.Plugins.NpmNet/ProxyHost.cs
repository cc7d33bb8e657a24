using System.Text.Json.Serialization;

namespace MelnoLia.Agent.Plugins.NpmNet;

/// <summary>
/// A proxy host as <see cref="NpmNetApiClient"/> hands it to the job handlers: the engine id, the
/// domains it answers for, where it forwards to, and whether it is enabled.
/// </summary>
public sealed record ProxyHost(
    int Id,
    IReadOnlyList<string> DomainNames,
    string ForwardHost,
    int ForwardPort,
    bool Enabled);

/// <summary>
/// A proxy host as the npm-net engine sends it on <c>/api/proxyhosts</c> (snake_case JSON).
/// </summary>
public sealed record ProxyHostWire
{
    private readonly List<string> _domainNames = new();

    [JsonPropertyName("id")]
    public int Id { get; init; }

    /// <summary>Never null: a missing or JSON-null list reads as empty.</summary>
    [JsonPropertyName("domain_names")]
    public List<string> DomainNames
    {
        get => _domainNames;
        init => _domainNames = value ?? new();
    }

    [JsonPropertyName("forward_host")]
    public string? ForwardHost { get; init; }

    [JsonPropertyName("forward_port")]
    public int ForwardPort { get; init; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    public ProxyHost ToModel() =>
        new(Id, DomainNames.ToArray(), ForwardHost ?? string.Empty, ForwardPort, Enabled);
}
