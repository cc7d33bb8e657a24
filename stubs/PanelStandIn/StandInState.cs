// Stands in for the panel's database and the peers' storage, in memory only: a restart keeps the
// state dir's keys but forgets every agent, as a panel that lost its rows would.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MelnoLia.Agent.Core.HostDetection;

namespace MelnoLia.Agent.Stubs.PanelStandIn;

/// <summary>In-memory state of the stand-in panel and its peers.</summary>
public sealed class StandInState(Pki pki, string npmEmail, string npmPassword)
{
    public Pki Pki { get; } = pki;

    public ConcurrentDictionary<Guid, AgentRecord> Agents { get; } = new();

    public ConcurrentDictionary<Guid, JobRecord> Jobs { get; } = new();

    public AgentDetectionRule[] DetectionRules { get; set; } = [];

    public ConcurrentDictionary<(string Id, string Version), ModulePackage> Modules { get; } = new();

    public List<object> Notes { get; } = [];

    public MeshBridge Bridge { get; } = new();

    public NpmEngine Npm { get; } = new(npmEmail, npmPassword);

    /// <summary>The known, unrevoked agent that presented <paramref name="cert"/>, or null.</summary>
    public AgentRecord? AgentFor(X509Certificate2? cert) =>
        cert is null ? null : Agents.Values.FirstOrDefault(a => !a.Revoked && a.CertThumbprint == Thumbprint(cert));

    public static string Thumbprint(X509Certificate2 cert) => Hex(SHA256.HashData(cert.RawData));

    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}

/// <summary>One agent row: its identity, certificate and the last things it reported.</summary>
public sealed class AgentRecord(Guid id, X509Certificate2 certificate)
{
    public Guid Id { get; } = id;
    [JsonIgnore] public X509Certificate2 Certificate { get; set; } = certificate;
    public string CertThumbprint => StandInState.Thumbprint(Certificate);
    public string? Hostname { get; set; }
    public string? Platform { get; set; }
    public string? Version { get; set; }
    public Guid? ServerId { get; set; }
    public DateTimeOffset RegisteredAt { get; init; } = DateTimeOffset.UtcNow;
    public bool Revoked { get; set; }
    public string? ConnectionId { get; set; }
    public bool Connected => ConnectionId is not null;
    public JsonNode? Manifest { get; set; }
    public DateTimeOffset? ManifestAt { get; set; }
    public JsonObject? LastHeartbeat { get; set; }
    public JsonNode? Detections { get; set; }
    public JsonNode? NetworkReport { get; set; }
    public List<JsonNode?> UpdateResults { get; } = [];
}

/// <summary>One dispatched job and every report the agent sent for it.</summary>
public sealed class JobRecord
{
    public required Guid Id { get; init; }
    public required Guid AgentId { get; init; }
    public string? CapabilityId { get; init; }
    public JsonNode? Payload { get; init; }
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;
    public List<object> Logs { get; } = [];
    public List<object> Progress { get; } = [];
    public List<object> Steps { get; } = [];
    public object? Completed { get; set; }
}

/// <summary>A packed, signed module package.</summary>
public sealed record ModulePackage(string ModuleId, string Version, byte[] Bytes, string Sha256, string Signature)
{
    /// <summary>Where the panel serves it, relative to the panel URL.</summary>
    public string DownloadPath => $"/api/modules/packages/{Uri.EscapeDataString(ModuleId)}/{Uri.EscapeDataString(Version)}";
}

/// <summary>A mesh message: one inbox row or one sent row.</summary>
public sealed record MeshMessage(long Seq, string Id, string Peer, byte[] Content, long At);

/// <summary>The co-located mesh bridge daemon: its identity, inbox (with cursor) and sent log.</summary>
public sealed class MeshBridge
{
    private long _seq;

    public string Identity { get; } = StandInState.Hex(RandomNumberGenerator.GetBytes(16));

    /// <summary>The panel's mesh node, the source of every queued command.</summary>
    public string PanelNode { get; } = StandInState.Hex(RandomNumberGenerator.GetBytes(16));

    public List<MeshMessage> Inbox { get; } = [];
    public List<MeshMessage> Sent { get; } = [];

    public MeshMessage Add(List<MeshMessage> list, string prefix, string peer, byte[] content)
    {
        lock (this)
        {
            var seq = ++_seq;
            var m = new MeshMessage(seq, $"{prefix}-{seq}", peer, content, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            list.Add(m);
            return m;
        }
    }
}

/// <summary>The npm-net engine: proxy hosts, a config serial bumped on every change, login sessions.</summary>
public sealed class NpmEngine(string email, string password)
{
    private int _nextId;

    public string Email { get; } = email;
    public string Password { get; } = password;
    public string Instance { get; } = "npm-net-standin-" + StandInState.Hex(RandomNumberGenerator.GetBytes(4));
    public long ConfigSerial { get; set; }
    public SortedDictionary<int, JsonObject> Hosts { get; } = new();
    public HashSet<string> Tokens { get; } = [];

    public int NextId() => ++_nextId;
}
