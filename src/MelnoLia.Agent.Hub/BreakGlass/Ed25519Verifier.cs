using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>Ed25519 verification over raw bytes (interoperable with the panel's WebCrypto Ed25519).</summary>
public static class Ed25519Verifier
{
    private const int SignatureBytes = 64;
    private const int PublicKeyBytes = 32;

    /// <summary>
    /// True when <paramref name="signature"/> is a valid Ed25519 signature over
    /// <paramref name="message"/> for <paramref name="publicKey"/>. Any malformed input
    /// (wrong lengths included) verifies false — never throws.
    /// </summary>
    public static bool Verify(byte[] message, byte[] signature, byte[] publicKey)
    {
        if (message is null || signature is null || publicKey is null)
            return false;
        // 64 and 32 are the Ed25519 signature and public key sizes. Rejecting other lengths here
        // means short arrays return false before BouncyCastle sees them.
        if (signature.Length != SignatureBytes || publicKey.Length != PublicKeyBytes)
            return false;

        try
        {
            // The offset is 0, so exactly the 32 key bytes are read.
            var pub = new Ed25519PublicKeyParameters(publicKey, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(forSigning: false, pub);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch
        {   // Verify NUNCA lança; qualquer erro = assinatura inválida
            return false;
        }
    }
}
