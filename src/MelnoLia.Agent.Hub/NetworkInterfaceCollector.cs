using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MelnoLia.Agent.Hub;

// Enumerates the host's network interfaces (LAN NICs, bonds, VLANs, tunnels) for the network-view upsert. Loopback is
// dropped; link-local IPv6 is dropped so SLAAC churn doesn't pollute the declared set; the interface owning the
// default-route address is flagged IsDefaultRoute.
internal static class NetworkInterfaceCollector
{
    // Snapshot the machine's interfaces and normalize into wire rows. defaultRouteAddress is the local address the
    // kernel routes default traffic through (null when unresolvable).
    public static IReadOnlyList<InterfaceWire> Collect(IPAddress? defaultRouteAddress)
    {
        var snapshots = new List<InterfaceSnapshot>();
        // Capture every interface, including ones that are operationally down, and let the Hub upsert decide whether
        // to insert or evict.
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            var addresses = new List<(IPAddress Address, int PrefixLength)>();
            foreach (var unicast in iface.GetIPProperties().UnicastAddresses)
            {
                var address = unicast.Address;
                var prefix = unicast.PrefixLength;
                addresses.Add((address, prefix));
            }

            var mac = FormatMacAddress(iface.GetPhysicalAddress());
            var isUp = iface.OperationalStatus == OperationalStatus.Up;
            var isLoopback = iface.NetworkInterfaceType == NetworkInterfaceType.Loopback;

            snapshots.Add(new InterfaceSnapshot(
                Name: iface.Name,
                Mac: mac,
                IsUp: isUp,
                Type: iface.NetworkInterfaceType.ToString(),
                Speed: iface.Speed,
                Addresses: addresses,
                IsLoopback: isLoopback));
        }

        return FromSnapshots(snapshots, defaultRouteAddress);
    }

    // Pure normalization (seam for tests): drop loopback/empty tunnels/link-local, uppercase MACs, mark the interface
    // owning the default-route address as the default route.
    internal static IReadOnlyList<InterfaceWire> FromSnapshots(IEnumerable<InterfaceSnapshot> snapshots, IPAddress? defaultRouteAddress)
    {
        var wires = new List<InterfaceWire>();
        foreach (var snapshot in snapshots)
        {
            // Drop only loopback and idle tunnels.
            if (snapshot.IsLoopback || (snapshot.Type == "Tunnel" && snapshot.Addresses.Count == 0)) continue;

            var addressWires = new List<AddressWire>();
            foreach (var (address, prefix) in snapshot.Addresses)
            {
                // Skip IPv6 link-local — SLAAC churn pollutes the per-interface set with non-routable entries.
                if (IsLinkLocalIpv6(address)) continue;
                // Any family other than InterNetwork is labelled IPv6.
                addressWires.Add(new AddressWire(address.ToString(), prefix, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "IPv4" : "IPv6"));
            }

            // Matched against the raw addresses, link-local included. An interface can therefore
            // be flagged even when the matching address is filtered out of its reported list.
            var isDefaultRoute = defaultRouteAddress is not null
                && snapshot.Addresses.Any(a => Equals(a.Address, defaultRouteAddress));

            wires.Add(new InterfaceWire(
                Name: snapshot.Name,
                MacAddress: string.IsNullOrEmpty(snapshot.Mac) ? null : snapshot.Mac.ToUpperInvariant(),
                IsUp: snapshot.IsUp,
                IsDefaultRoute: isDefaultRoute,
                InterfaceType: snapshot.Type,
                SpeedMbps: snapshot.Speed > 0 ? snapshot.Speed / 1_000_000 : null,
                Addresses: addressWires));
        }

        return wires;
    }

    // The convention every Hub page expects is uppercase colon-separated pairs.
    private static string? FormatMacAddress(PhysicalAddress mac)
    {
        var bytes = mac.GetAddressBytes();
        if (bytes.Length == 0) return null;

        // "X2" already emits uppercase hex digits. Six bytes produce 17 characters: six pairs
        // joined by five colons.
        return string.Join(":", bytes.Select(b => b.ToString("X2"))).ToUpperInvariant();
    }

    // fe80::/10 — IPv6 link-local prefix is the top 10 bits of the first hextet (0xFE80..0xFEBF), NOT a literal startswith
    // check (which would miss fe81..febf).
    private static bool IsLinkLocalIpv6(IPAddress address)
    {
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return false;
        var bytes = address.GetAddressBytes();
        // For example, FE 80 gives 0x80 & 0xC0 = 0x80, which matches. FE BF also matches. FE C0
        // gives 0xC0, which does not.
        return bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80;
    }
}

// Internal flat snapshot used by FromSnapshots so the seam stays free of NetworkInformation types — tests construct these
// directly.
internal sealed record InterfaceSnapshot(
    string Name,
    string? Mac,
    bool IsUp,
    string Type,
    long Speed,
    IReadOnlyList<(IPAddress Address, int PrefixLength)> Addresses,
    bool IsLoopback);

/// <summary>
/// Wire row sent to the Hub. MacAddress is null when the interface has no hardware address, and
/// SpeedMbps is null when the speed is unknown.
/// </summary>
public sealed record InterfaceWire(
    string Name,
    string? MacAddress,
    bool IsUp,
    bool IsDefaultRoute,
    string? InterfaceType,
    long? SpeedMbps,
    IReadOnlyList<AddressWire> Addresses);
