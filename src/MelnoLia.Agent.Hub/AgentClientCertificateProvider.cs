using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Loads (and caches) the agent's client certificate + key from the paths
/// configured in <see cref="AgentHubOptions"/>.
/// </summary>
public sealed class AgentClientCertificateProvider : IDisposable
{
    private readonly IOptions<AgentHubOptions> _options;
    private readonly object _gate = new();
    private X509Certificate2? _cert;
    private bool _disposed;

    public AgentClientCertificateProvider(IOptions<AgentHubOptions> options) => _options = options;

    public X509Certificate2 GetClientCertificate()
    {
        // Only one thread loads the files, and Dispose cannot free the certificate mid-load.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Every caller gets this same shared instance, which the provider owns; a caller that
            // disposes it breaks later callers.
            if (_cert is not null) return _cert;

            var opts = _options.Value;
            // Nothing is cached on failure, so a later call retries once enrolment writes the
            // files.
            if (string.IsNullOrWhiteSpace(opts.CertPath) || !File.Exists(opts.CertPath))
                throw new AgentNotEnrolledException($"client certificate missing at '{opts.CertPath}'");
            if (string.IsNullOrWhiteSpace(opts.KeyPath) || !File.Exists(opts.KeyPath))
                throw new AgentNotEnrolledException($"client key missing at '{opts.KeyPath}'");

            using var pem = X509Certificate2.CreateFromPemFile(opts.CertPath, opts.KeyPath);
            // PEM → PFX round-trip is required: SslStream on .NET can't always consume the
            // raw cert + key separately.
            // Ephemeral keys keep the private key in process memory only.
            _cert = X509CertificateLoader.LoadPkcs12(
                pem.Export(X509ContentType.Pfx),
                password: null,
                keyStorageFlags: OperatingSystem.IsWindows()
                    ? X509KeyStorageFlags.DefaultKeySet
                    : X509KeyStorageFlags.EphemeralKeySet);
            return _cert;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Marked before freeing so later calls throw rather than reload a fresh certificate.
            _disposed = true;
            _cert?.Dispose();
            _cert = null;
        }
    }
}
