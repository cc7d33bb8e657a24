using System.Net;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Locally observed state of a single network interface.
/// </summary>
internal sealed record InterfaceSnapshot(
    string Name,
    string Mac,
    bool IsUp,
    string Type,
    long Speed,
    IReadOnlyList<(IPAddress Address, int PrefixLength)> Addresses,
    bool IsLoopback);
