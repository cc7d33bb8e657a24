using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>
/// The panel's break-glass public key (protocol v1). The key is the
/// AUTHORIZATION (fail-closed); the fingerprint inside the file is an integrity
/// check (corruption/stale file), not the authorization itself.
/// </summary>
public static class PinnedPanelKey
{
    private const int PublicKeyBytes = 32;

    /// <summary>
    /// JsonPropertyName fixes the exact names, and the default options match case-sensitively, so
    /// "PublicKey" in the file would not bind.
    /// </summary>
    private sealed class Pin
    {
        [JsonPropertyName("algorithm")] public string? Algorithm { get; set; }
        [JsonPropertyName("publicKey")] public string? PublicKey { get; set; }
        [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
    }

    /// <summary>
    /// Loads the pinned panel key. False (with <paramref name="reason"/>) when the
    /// file is missing, malformed, the algorithm unsupported, or the fingerprint
    /// does not match the key bytes — fail-closed.
    /// </summary>
    public static bool TryLoad(string path, out byte[]? publicKey, out string reason)
    {
        publicKey = null;

        if (!File.Exists(path))
        {
            reason = $"pinned break-glass key not found at {path}";
            return false;
        }

        try
        {
            using var stream = File.OpenRead(path);
            var pin = System.Text.Json.JsonSerializer.Deserialize<Pin>(stream);

            // A file holding the literal JSON null deserializes to null and is caught here.
            if (pin is null || string.IsNullOrEmpty(pin.PublicKey))
            {
                reason = "pin file empty or missing publicKey";
                return false;
            }
            // Ordinal comparison, so "ed25519" is rejected.
            if (!string.Equals(pin.Algorithm, "Ed25519", StringComparison.Ordinal))
            {
                reason = $"unsupported algorithm '{pin.Algorithm}'";
                return false;
            }

            // Invalid base64 throws FormatException, which the catch below turns into a reason.
            var key = Convert.FromBase64String(pin.PublicKey);
            if (key.Length != PublicKeyBytes)
            {
                reason = $"public key length {key.Length} is not the Ed25519 standard {PublicKeyBytes}";
                return false;
            }

            // The fingerprint is the lowercase hex SHA-256 of the 32 raw key bytes, 64 characters.
            // The comparison ignores case, so an uppercase fingerprint in the file still matches;
            // a missing one never does.
            var hex = Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
            if (!string.Equals(hex, pin.Fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"fingerprint mismatch: file declares {pin.Fingerprint}, key hashes to {hex}";
                return false;
            }

            // publicKey is set only here, so every false return leaves it null.
            publicKey = key;
            reason = "ok";
            return true;
        }
        catch (Exception ex) // I/O ou JSON malformado; falha fechada com motivo
        {
            reason = $"failed to read pin: {ex.Message}";
            return false;
        }
    }
}
