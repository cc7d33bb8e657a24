/*
 * Holds one SSH host's decrypted password and key path, both optional.
 */
namespace MelnoLia.Agent.Plugins.Ssh;

public sealed record SshCredential(string Host, string? Password, string? KeyPath);
