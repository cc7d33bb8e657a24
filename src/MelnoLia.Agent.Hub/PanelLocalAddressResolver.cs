/*
 * Finds the local IP the host would use to reach the panel. It connects a UDP socket to the URL's
 * host and port and reads the local endpoint the OS chose. Invalid URLs and socket errors give
 * null.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MelnoLia.Agent.Hub;

public static class PanelLocalAddressResolver
{
    public static string? TryResolve(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri)
            || uri.HostNameType is UriHostNameType.Unknown or UriHostNameType.Basic)
        {
            return null;
        }

        try
        {
            using var probe = new Socket(SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no packet; it only picks a route and a local address.
            probe.Connect(uri.Host, uri.Port);
            if (probe.LocalEndPoint is not IPEndPoint local)
            {
                return null;
            }

            var ip = local.Address;
            return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString();
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
