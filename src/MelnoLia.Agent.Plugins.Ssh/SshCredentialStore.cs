/*
 * Keeps SSH credentials per host in one JSON file, with passwords encrypted through the
 * CredentialProtector under the "ssh.password" purpose. Every public call takes the instance's
 * lock, reads the whole file, and rewrites the whole file when it changes anything. Host names
 * match without regard to case, so at most one entry per host survives a save.
 */
using System.Text.Json;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Security;

namespace MelnoLia.Agent.Plugins.Ssh;

public sealed class SshCredentialStore
{
    private const string SchemaVersion = "1";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly CredentialProtector _protector;
    private readonly object _gate = new();

    public SshCredentialStore(string path, CredentialProtector protector)
    {
        _path = path;
        _protector = protector;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Seeds an empty document so later reads find a file.
        if (!File.Exists(_path)) Save(new Document());
    }

    public static string DefaultPath => Path.Combine(AgentPaths.DataDirectory, "ssh", "credentials.json");

    public IReadOnlyList<string> ListHosts()
    {
        // Host names come back in file order, with their stored casing.
        lock (_gate) return Load().Entries.Select(e => e.Host).ToList();
    }

    public SshCredential? Get(string host)
    {
        lock (_gate)
        {
            var entry = Load().Entries.FirstOrDefault(e => string.Equals(e.Host, host, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return null;
            string? pwd = null;
            if (!string.IsNullOrEmpty(entry.EncryptedPassword))
            {
                // If decryption fails, the password comes back null while the key path is still
                // returned.
                if (_protector.TryUnprotect("ssh.password", entry.EncryptedPassword, out var plain))
                    pwd = plain;
            }
            return new SshCredential(entry.Host, pwd, entry.KeyPath);
        }
    }

    public void Save(SshCredential credential)
    {
        // A blank host is rejected before the lock is taken or the file is touched.
        if (string.IsNullOrWhiteSpace(credential.Host)) throw new ArgumentException("Host cannot be empty", nameof(credential));
        lock (_gate)
        {
            var doc = Load(forUpdate: true);
            // The entry is removed and re-added rather than edited, so saving "Example.com" over
            // "example.com" keeps the new casing and moves the entry to the end.
            doc.Entries.RemoveAll(e => string.Equals(e.Host, credential.Host, StringComparison.OrdinalIgnoreCase));
            doc.Entries.Add(new Entry
            {
                Host = credential.Host,
                EncryptedPassword = string.IsNullOrEmpty(credential.Password)
                    ? null
                    : _protector.Protect("ssh.password", credential.Password!),
                KeyPath = credential.KeyPath
            });
            Save(doc);
        }
    }

    public bool Delete(string host)
    {
        lock (_gate)
        {
            var doc = Load(forUpdate: true);
            var removed = doc.Entries.RemoveAll(e => string.Equals(e.Host, host, StringComparison.OrdinalIgnoreCase));
            // Deleting an unknown host leaves the file untouched and returns false.
            if (removed > 0) Save(doc);
            return removed > 0;
        }
    }

    /// <summary>
    /// An unreadable or malformed file reads as empty, except for an update: that throws, so the
    /// save that follows cannot overwrite the other hosts' credentials.
    /// </summary>
    private Document Load(bool forUpdate = false)
    {
        try
        {
            var text = File.ReadAllText(_path);
            // CredentialMigrationHelper writes the migrated entries as a bare array.
            if (text.TrimStart().StartsWith('[')) return new Document { Entries = JsonSerializer.Deserialize<List<Entry>>(text) ?? new() };
            // A file that holds the JSON literal null gives an empty document.
            return JsonSerializer.Deserialize<Document>(text) ?? new Document();
        }
        catch (Exception ex) when (!forUpdate || ex is FileNotFoundException or DirectoryNotFoundException) { return new Document(); }
    }

    private void Save(Document doc)
    {
        // Every write stamps schema "1", so the first save turns a bare-array file into the object
        // form.
        doc.Schema = SchemaVersion;
        File.WriteAllText(_path, JsonSerializer.Serialize(doc, JsonOptions));
    }

    private sealed class Document
    {
        public string Schema { get; set; } = SchemaVersion;
        public List<Entry> Entries { get; set; } = new();
    }

    /// <summary>
    /// On-disk shape of one host; EncryptedPassword holds the protector's output.
    /// </summary>
    private sealed class Entry
    {
        public string Host { get; set; } = string.Empty;
        public string? EncryptedPassword { get; set; }
        public string? KeyPath { get; set; }
    }
}
