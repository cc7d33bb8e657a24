/*
 * Tests the SSH plugin through its own initialization and its exec handler on its own. The first
 * test points the data-folder environment variable at a temp folder and plants a plaintext legacy
 * credentials file. It then initializes the plugin so that it migrates that file, and runs the
 * plugin's single job handler against a closed loopback port. The second test drives
 * SshExecJobHandler over a real credential store and a fake executor, and checks which credentials
 * are chosen, the progress lines, encryption at rest and failure results.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Core.Security;
using MelnoLia.Agent.Plugins.Ssh;

namespace MelnoLia.Agent.Tests.Ssh;

public sealed class SshAgentPluginTests
{
    /// <summary>
    /// Ephemeral keys live only in memory, so anything this protector writes can be read back only
    /// by this same instance during the test run.
    /// </summary>
    private static readonly CredentialProtector Protector = new(new EphemeralDataProtectionProvider());

    /// <summary>
    /// Records the last request and replays Answer.Stdout through OnStdout before returning, so the
    /// handler's progress forwarding can be observed; Answer is mutable so that a later case can
    /// return a non-zero exit.
    /// </summary>
    private sealed class FakeSshExecutor : ISshExecutor
    {
        public SshExecRequest? Last;
        public SshExecResult Answer = new(0, "out", "");

        public Task<SshExecResult> ExecuteAsync(SshExecRequest request, CancellationToken cancellationToken)
        {
            Last = request;
            request.OnStdout?.Invoke(Answer.Stdout);
            return Task.FromResult(Answer);
        }
    }

    /// <summary>
    /// Collects reports synchronously, whereas Progress&lt;string&gt; posts them through a
    /// synchronization context or the thread pool, where a line could arrive after the assertion
    /// runs.
    /// </summary>
    private sealed class Lines : IProgress<string>
    {
        public List<string> All { get; } = new();
        public void Report(string value) => All.Add(value);
    }

    private static JobEnvelope Job(object body) => new(Guid.NewGuid(), "ssh.exec", JsonSerializer.Serialize(body), null);

    [Fact]
    public async Task Plugin_migrates_legacy_credentials_into_the_store_its_exec_job_reads()
    {
        var data = Directory.CreateTempSubdirectory("ssh-tests-").FullName;
        // The variable is process-wide, so its previous value is kept and put back once
        // initialization has read it.
        var before = Environment.GetEnvironmentVariable("MELNOLIA_AGENT_DATA_DIR");
        Environment.SetEnvironmentVariable("MELNOLIA_AGENT_DATA_DIR", data);
        var legacy = Path.Combine(AppContext.BaseDirectory, ".ixtezo", "ssh_credentials.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, """[{"Host":"127.0.0.1","Password":"pw"}]""");
        var plugin = new SshAgentPlugin(Protector, new CredentialMigrationHelper(Protector, NullLogger<CredentialMigrationHelper>.Instance),
            NullLogger<SshAgentPlugin>.Instance, NullLoggerFactory.Instance);
        await plugin.InitializeAsync(new PluginContext(new EventBus(), NullLogger.Instance, Path.Combine(data, "plugins", "ssh"),
            new ConfigurationBuilder().Build(), new ServiceCollection().BuildServiceProvider()), CancellationToken.None);
        Environment.SetEnvironmentVariable("MELNOLIA_AGENT_DATA_DIR", before);

        // Nothing listens on the port: the job gets as far as connecting only with the stored password.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the OS choose a free port, and stopping the listener straight away
        // leaves that port closed.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var handler = Assert.Single(plugin.JobHandlers);
        var result = await handler.ExecuteAsync(Job(new { host = "127.0.0.1", port, username = "u", command = "true" }), new Progress<string>(), CancellationToken.None);

        Assert.Equal("ssh.exec", handler.CapabilityId);
        // Migration deletes the legacy file once its entries are in the store.
        Assert.False(File.Exists(legacy));
        Assert.False(result.Success);
        Assert.Equal("Connection refused", result.ErrorMessage);
        Directory.Delete(data, recursive: true);
    }

    [Fact]
    public async Task Exec_uses_stored_credentials_unless_the_job_names_its_own_and_fails_on_nonzero_exit()
    {
        var dir = Directory.CreateTempSubdirectory("ssh-tests-").FullName;
        var store = new SshCredentialStore(Path.Combine(dir, "credentials.json"), Protector);
        store.Save(new SshCredential("box", "stored-pw", "/keys/box"));
        var executor = new FakeSshExecutor();
        var handler = new SshExecJobHandler(executor, store, NullLogger<SshExecJobHandler>.Instance);
        var progress = new Lines();

        // The host is upper-case while the stored entry is lower-case, and no port is given, yet
        // the stored credentials are found and the port falls back to 22.
        var ok = await handler.ExecuteAsync(Job(new { host = "BOX", username = "u", command = "uptime" }), progress, CancellationToken.None);
        Assert.True(ok.Success);
        Assert.Equal(("stored-pw", "/keys/box", 22), (executor.Last!.Password, executor.Last.PrivateKeyPath, executor.Last.Port));
        Assert.Equal("stdout:out", Assert.Single(progress.All));
        // Only the protected form of the password reaches disk.
        Assert.DoesNotContain("stored-pw", File.ReadAllText(Path.Combine(dir, "credentials.json")));

        executor.Answer = new SshExecResult(3, "", "boom");
        // A password in the job body takes the place of the stored one, and the explicit port is
        // passed through unchanged.
        var failed = await handler.ExecuteAsync(Job(new { host = "box", port = 2222, username = "u", command = "x", password = "own" }), progress, CancellationToken.None);
        Assert.Equal(("own", 2222), (executor.Last!.Password, executor.Last.Port));
        Assert.Equal("SSH exit 3", failed.ErrorMessage);
        Assert.Equal("""{"exitCode":3,"stdout":"","stderr":"boom"}""", failed.Body);

        // A store file cut short (a write interrupted) is not overwritten by the next save.
        var path = Path.Combine(dir, "credentials.json");
        File.WriteAllText(path, File.ReadAllText(path)[..20]);
        var cut = File.ReadAllText(path);
        // Save reads the existing file before writing it, so parsing the truncated JSON throws and
        // the damaged file stays as it was.
        Assert.ThrowsAny<JsonException>(() => store.Save(new SshCredential("other", "pw", null)));
        Assert.Equal(cut, File.ReadAllText(path));
        Directory.Delete(dir, recursive: true);
    }
}
