using Microsoft.AspNetCore.DataProtection;

namespace MelnoLia.Agent.Core.Security;

/// <summary>
/// Thin wrapper around ASP.NET Core Data Protection for encrypting opaque secrets
/// (SSH passwords, private keys) before they land on disk. Every call is scoped to
/// a purpose string so a ciphertext produced for one secret type
/// cannot be replayed against another by tampering with the storage layout.
/// </summary>
public sealed class CredentialProtector
{
    private readonly IDataProtectionProvider _provider;

    public CredentialProtector(IDataProtectionProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// Purposes are namespaced by the prefix. Ciphertext made for "ssh.password" only unprotects
    /// under that same purpose, and otherwise Unprotect throws.
    /// </summary>
    public string Protect(string purpose, string plaintext)
        => _provider.CreateProtector("MelnoLiaAgent." + purpose).Protect(plaintext);

    public string Unprotect(string purpose, string ciphertext)
        => _provider.CreateProtector("MelnoLiaAgent." + purpose).Unprotect(ciphertext);

    /// <summary>Attempts to unprotect, swallowing decrypt errors. Returns empty on failure.</summary>
    public bool TryUnprotect(string purpose, string ciphertext, out string plaintext)
    {
        // Failure covers a wrong purpose, tampered data or an unavailable key. Plaintext is then
        // empty, never null, so callers must check the return value.
        try
        {
            plaintext = Unprotect(purpose, ciphertext);
            return true;
        }
        catch
        {
            plaintext = string.Empty;
            return false;
        }
    }
}
