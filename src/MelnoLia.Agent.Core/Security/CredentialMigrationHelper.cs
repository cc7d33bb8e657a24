using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Core.Security;

/// <summary>
/// One-time migrator from the legacy plaintext credentials JSON format to the
/// protected credentials store, in which passwords are encrypted.
///
/// <para>
/// The migrator writes the new file and returns its path. Once migrated, the
/// plaintext file is deleted. A failure to delete is logged but not fatal.
/// </para>
/// </summary>
public sealed class CredentialMigrationHelper
{
    /// <summary>Schema for records stored by the legacy JSON format.</summary>
    private sealed class LegacyEntry
    {
        public string Host { get; set; } = string.Empty;
        public string? Password { get; set; }
        public string? KeyPath { get; set; }
    }

    /// <summary>Protected form written to the new credentials file.</summary>
    public sealed class EncryptedEntry
    {
        public string Host { get; set; } = string.Empty;
        public string? EncryptedPassword { get; set; }
        public string? KeyPath { get; set; }
    }

    private readonly CredentialProtector _protector;
    private readonly ILogger<CredentialMigrationHelper> _logger;

    public CredentialMigrationHelper(CredentialProtector protector, ILogger<CredentialMigrationHelper> logger)
    {
        _protector = protector;
        _logger = logger;
    }

    /// <summary>Migrate the legacy file if present. Returns the path of the new
    /// protected file, or <c>null</c> if there was no legacy file or the migration
    /// failed.</summary>
    public string? Migrate(string legacyJsonPath, string newCredentialsPath)
    {
        if (!File.Exists(legacyJsonPath)) return null;

        try
        {
            // A file containing the JSON literal null is treated as an empty list. An empty
            // protected file is then written and the legacy file deleted.
            var legacy = JsonSerializer.Deserialize<List<LegacyEntry>>(File.ReadAllText(legacyJsonPath))
                         ?? new List<LegacyEntry>();

            // Null or empty passwords stay null rather than being encrypted. Readers must
            // unprotect with the same "ssh.password" purpose.
            var encrypted = legacy.Select(e => new EncryptedEntry
            {
                Host = e.Host,
                EncryptedPassword = string.IsNullOrEmpty(e.Password) ? null : _protector.Protect("ssh.password", e.Password),
                KeyPath = e.KeyPath
            }).ToList();

            // newCredentialsPath must include a directory part. A bare file name gives an empty
            // directory name, which makes CreateDirectory throw into the outer catch.
            Directory.CreateDirectory(Path.GetDirectoryName(newCredentialsPath)!);
            File.WriteAllText(newCredentialsPath,
                JsonSerializer.Serialize(encrypted, new JsonSerializerOptions { WriteIndented = true }));

            _logger.LogInformation(
                "Migrated {Count} legacy SSH credentials from {Legacy} to {New}",
                encrypted.Count, legacyJsonPath, newCredentialsPath);

            // Deletion comes only after the new file is written, so any earlier failure leaves the
            // legacy file intact. A failed delete still returns success, and a later call would
            // migrate again over the new file.
            try { File.Delete(legacyJsonPath); }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not remove legacy credential file"); }

            return newCredentialsPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Credential migration failed; legacy file left in place");
            return null;
        }
    }
}
