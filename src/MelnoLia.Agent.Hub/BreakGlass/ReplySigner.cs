using System.IO;
using System.Security.Cryptography;

namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>
/// Signs the break-glass reply with the agent's mTLS private key (P-256).
/// </summary>
public sealed class ReplySigner
{
    private readonly string _keyPath;

    public ReplySigner(string keyPath) => _keyPath = keyPath;

    /// <summary>
    /// Base64 ECDSA-P256-SHA256 signature over the canonical reply bytes. Null when
    /// no key material is available (the reply then carries an empty AgentSig and
    /// the panel may choose to distrust it — fail-closed by construction).
    /// </summary>
    public string? SignBase64(byte[] message)
    {
        try
        {
            // The key file is read on every call, so a replaced key takes effect without a
            // restart.
            if (!File.Exists(_keyPath))
                return null;

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(File.ReadAllText(_keyPath));
            // The default .NET output is IEEE P1363 (r‖s, 64 bytes for P-256), not DER.
            return Convert.ToBase64String(ecdsa.SignData(message, HashAlgorithmName.SHA256));
        }
        catch // PEM inválido/ausente vira null (reply fica sem assinatura)
        {
            return null;
        }
    }
}
