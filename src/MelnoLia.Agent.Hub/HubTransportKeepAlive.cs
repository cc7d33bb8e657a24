using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// TCP-level liveness for the agent's long-lived panel links. Per-socket keepalive lets a half-open idle
/// connection (source-NAT mapping expiry, stateful firewall eviction) be detected instead of lingering.
/// </summary>
internal static class HubTransportKeepAlive
{
    /// <summary>
    /// With these values an idle connection whose peer has gone silent is dropped after about 30 +
    /// 3 × 10 = 60 s.
    /// </summary>
    public static readonly TimeSpan Time = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    public const int RetryCount = 3;

    public static void Configure(Socket socket)
    {
        TrySet(socket, SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
        TrySet(socket, SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, (int)Time.TotalSeconds);
        TrySet(socket, SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, (int)Interval.TotalSeconds);
        TrySet(socket, SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, RetryCount);
    }

    // Knobs the kernel may not expose (ENOPROTOOPT on some container kernels, PlatformNotSupportedException
    // off Linux) degrade to defaults rather than killing the agent connection.
    private static void TrySet(Socket s, SocketOptionLevel level, SocketOptionName name, int value)
    {
        try { s.SetSocketOption(level, name, value); }
        catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException or ArgumentException or ObjectDisposedException) { }
    }

    /// <summary>
    /// SocketsHttpHandler connect callback — one TCP socket per (re)connect, retryable as a whole:
    /// a DNS answer that includes a just-rotated (unreachable) address is retried down the list rather
    /// than failing the connection outright. SSL stays hostname-validated (SNI = DnsEndPoint.Host)
    /// while the socket targets the resolved IP.
    /// </summary>
    internal static async ValueTask<Stream> ConnectAsync(DnsEndPoint endPoint, CancellationToken ct)
    {
        var addresses = await Dns.GetHostAddressesAsync(endPoint.Host, ct).ConfigureAwait(false);
        Exception? last = null;
        foreach (var ip in addresses)
        {
            var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                Configure(socket);
                await socket.ConnectAsync(new IPEndPoint(ip, endPoint.Port), ct).ConfigureAwait(false);
                // ownsSocket: true makes disposing the returned stream also close the socket.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                // Only cancellation of the caller's token stops the loop. Any other failure,
                // including a per-address error, moves on to the next resolved address.
                if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
                last = ex;
            }
        }
        // An empty DNS answer yields HostNotFound. Otherwise the error from the last address tried
        // is rethrown.
        throw last ?? new SocketException((int)SocketError.HostNotFound);
    }

    /// <summary>
    /// Build the keepalive+retry SocketsHttpHandler for the agent's HttpClient pool, preserving any
    /// inner HttpClientHandler settings (cookies/proxy/cert callback).
    /// </summary>
    public static HttpMessageHandler Wrap(HttpMessageHandler inner, X509Certificate2 clientCert)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (ctx, ct) => await ConnectAsync(ctx.DnsEndPoint, ct).ConfigureAwait(false),
            SslOptions = new SslClientAuthenticationOptions { ClientCertificates = new X509CertificateCollection { clientCert } },
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };
        // Only HttpClientHandler settings are carried over. Any other inner handler type
        // contributes nothing to the returned handler.
        if (inner is HttpClientHandler h)
        {
            handler.UseCookies = h.UseCookies;
            if (h.UseCookies) handler.CookieContainer = h.CookieContainer;
            if (h.Proxy is not null) handler.Proxy = h.Proxy;
            if (h.ServerCertificateCustomValidationCallback is { } cb)
                handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, chain, errors)
                    => cb(new HttpRequestMessage(), cert as X509Certificate2, chain, errors);
        }
        return handler;
    }
}
