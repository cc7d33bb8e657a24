// Stands in for the control panel's key material: its CA (signs enrolment CSRs and the panel's
// HTTPS certificate), the enrolment token and the Ed25519 key that signs break-glass commands and
// module packages. All of it lives in the state dir and is reused on restart.
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace MelnoLia.Agent.Stubs.PanelStandIn;

/// <summary>The stand-in panel's CA (with key), HTTPS certificate, enrolment token and Ed25519 key.</summary>
public sealed class Pki(X509Certificate2 ca, X509Certificate2 server, string token, byte[] seed)
{
    private readonly Ed25519PrivateKeyParameters _signingKey = new(seed, 0);

    public X509Certificate2 Ca { get; } = ca;
    public X509Certificate2 ServerCertificate { get; } = server;
    public string EnrolmentToken { get; } = token;
    public string CaPem => Ca.ExportCertificatePem();

    /// <summary>The public key in PinnedPanelKey's pin shape (also the module signing-key answer).</summary>
    public object Pin
    {
        get
        {
            var key = _signingKey.GeneratePublicKey().GetEncoded();
            return new
            {
                algorithm = "Ed25519", publicKey = Convert.ToBase64String(key),
                fingerprint = StandInState.Hex(SHA256.HashData(key)),
            };
        }
    }

    /// <summary>Loads the material from <paramref name="dir"/>, creating what is missing.</summary>
    public static Pki LoadOrCreate(string dir)
    {
        Directory.CreateDirectory(dir);
        string P(string name) => Path.Combine(dir, name);

        if (!File.Exists(P("ca.pem")) || !File.Exists(P("ca.key")))
        {
            CreatePem(P("ca"), "CN=MelnoLia panel stand-in CA", req =>
            {
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            });
            File.Delete(P("server.pem")); // a new CA needs a new server certificate
        }
        var ca = X509Certificate2.CreateFromPemFile(P("ca.pem"), P("ca.key"));

        if (!File.Exists(P("server.pem")) || !File.Exists(P("server.key")))
            CreatePem(P("server"), "CN=localhost", req =>
            {
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                san.AddIpAddress(IPAddress.Loopback);
                san.AddIpAddress(IPAddress.IPv6Loopback);
                req.CertificateExtensions.Add(san.Build());
                return Issue(ca, req, "1.3.6.1.5.5.7.3.1", TimeSpan.FromDays(730));
            });
        // Through PKCS#12 so the TLS server gets a key it can use on every platform.
        using var pem = X509Certificate2.CreateFromPemFile(P("server.pem"), P("server.key"));
        var server = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), null);

        if (!File.Exists(P("enrol-token.txt")))
            File.WriteAllText(P("enrol-token.txt"), StandInState.Hex(RandomNumberGenerator.GetBytes(24)) + "\n");
        if (!File.Exists(P("panel-signing.key")))
            File.WriteAllText(P("panel-signing.key"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) + "\n");

        var pki = new Pki(ca, server, File.ReadAllText(P("enrol-token.txt")).Trim(),
            Convert.FromBase64String(File.ReadAllText(P("panel-signing.key")).Trim()));
        File.WriteAllText(P("break-glass-pubkey.json"), JsonSerializer.Serialize(pki.Pin) + "\n");
        return pki;
    }

    /// <summary>Signs an enrolment CSR (subject must be CN=agent); the agent id rides in the SAN as urn:uuid.</summary>
    public X509Certificate2 SignCsr(string csrPem, Guid agentId)
    {
        var req = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        if (req.SubjectName.Name != "CN=agent")
            throw new CryptographicException($"CSR subject must be CN=agent, not '{req.SubjectName.Name}'");
        req.CertificateExtensions.Clear();
        var san = new SubjectAlternativeNameBuilder();
        san.AddUri(new Uri($"urn:uuid:{agentId:D}"));
        req.CertificateExtensions.Add(san.Build());
        return Issue(Ca, req, "1.3.6.1.5.5.7.3.2", TimeSpan.FromDays(365));
    }

    /// <summary>True when <paramref name="cert"/> chains to this CA.</summary>
    public bool IssuedByCa(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }

    /// <summary>The agent id this CA wrote into the certificate's SAN, or null.</summary>
    public static Guid? AgentIdOf(X509Certificate2 cert)
    {
        if (cert.Extensions["2.5.29.17"] is not { } ext) return null;
        var names = new AsnReader(ext.RawData, AsnEncodingRules.DER).ReadSequence();
        var uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
        while (names.HasData)
        {
            if (!names.PeekTag().HasSameClassAndValue(uriTag)) { names.ReadEncodedValue(); continue; }
            var uri = names.ReadCharacterString(UniversalTagNumber.IA5String, uriTag);
            if (uri.StartsWith("urn:uuid:", StringComparison.Ordinal) && Guid.TryParse(uri[9..], out var id)) return id;
        }
        return null;
    }

    /// <summary>Ed25519 signature over <paramref name="message"/> with the panel key.</summary>
    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _signingKey);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    private static void CreatePem(string stem, string subject, Func<CertificateRequest, X509Certificate2> make)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = make(new CertificateRequest(subject, key, HashAlgorithmName.SHA256));
        File.WriteAllText(stem + ".pem", cert.ExportCertificatePem() + "\n");
        File.WriteAllText(stem + ".key", key.ExportPkcs8PrivateKeyPem() + "\n");
    }

    private static X509Certificate2 Issue(X509Certificate2 ca, CertificateRequest req, string ekuOid, TimeSpan lifetime)
    {
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(ekuOid)], false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var notAfter = DateTimeOffset.UtcNow + lifetime;
        return req.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter < ca.NotAfter ? notAfter : ca.NotAfter, serial);
    }
}
