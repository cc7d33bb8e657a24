/*
 * Exercises the admin socket end to end. InitializeAsync puts a stale regular file at a fresh temp
 * socket path, registers two fake plugins out of name order, starts the server and polls until a
 * connection succeeds. The theory runs the CLI program against that socket for each command and
 * checks its single JSON stdout line. The fact talks to the socket directly with newline-delimited
 * JSON and expects an error object with ok set to false. xUnit builds a new instance for every
 * test, so each test gets its own socket path and server, and DisposeAsync stops that server.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Admin;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Tests.Cli;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelnoLia.Agent.Tests.Core;

/// <summary>The admin socket hosted on a temp path (a stale file already there), answering the CLI's
/// four commands through the CLI program, and error lines for anything else.</summary>
public sealed class AdminSocketServerTests : IAsyncLifetime
{
    /// <summary>
    /// Each instance gets its own temp directory, but the run subfolder does not exist yet, so
    /// InitializeAsync must create it before writing the stale file.
    /// </summary>
    private readonly string _socket = Path.Combine(Directory.CreateTempSubdirectory("melnolia-admin-").FullName, "run", "admin.sock");
    private AdminSocketServer? _server;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_socket)!);
        // A plain file already occupies the socket path, so the probe loop below only succeeds
        // once the server has replaced it with a listening socket.
        await File.WriteAllTextAsync(_socket, "stale");
        var registry = new PluginRegistry();
        // zeta is registered before alpha while the expected replies list alpha first, so the
        // replies are ordered by name rather than by registration.
        registry.TryRegister(new FakePlugin("zeta", "2.0", "z.run"));
        registry.TryRegister(new FakePlugin("alpha", "1.0", "a.read", "a.write"));
        _server = new AdminSocketServer(registry, NullLogger<AdminSocketServer>.Instance);
        Environment.SetEnvironmentVariable("MELNOLIA_AGENT_ADMIN_SOCKET", _socket);
        await _server.StartAsync(CancellationToken.None);
        // The server binds on its own thread; wait until the stale file has become a live socket.
        for (var i = 0; ; i++)
        {
            try
            {
                using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                // A successful connect is the readiness signal; the probe is disposed at once
                // without sending anything.
                await probe.ConnectAsync(new UnixDomainSocketEndPoint(_socket));
                break;
            }
            catch (SocketException) when (i < 500)
            {
                // Retries every 10 ms. The filter stops catching when i reaches 500, so the 501st
                // failed connect escapes and setup fails after about five seconds instead of
                // hanging.
                await Task.Delay(10);
            }
        }
    }

    public async Task DisposeAsync() => await _server!.StopAsync(CancellationToken.None);

    /// <summary>
    /// Each expected text is matched as a substring of the one output line. ping and status check a
    /// fragment, while plugins and capabilities pin the whole reply, including alpha-then-zeta
    /// order.
    /// </summary>
    [Theory]
    [InlineData("ping", """{"ok":true""")]
    [InlineData("status", "\"pluginCount\":2,\"plugins\":[\"alpha\",\"zeta\"]")]
    [InlineData("plugins", """{"ok":true,"plugins":[{"name":"alpha","version":"1.0","capabilities":["a.read","a.write"]},{"name":"zeta","version":"2.0","capabilities":["z.run"]}]}""")]
    [InlineData("capabilities", """{"ok":true,"capabilities":["a.read","a.write","z.run"]}""")]
    public async Task Cli_commands_print_the_daemon_reply(string command, string expected)
    {
        var result = await CliProcess.RunAsync(_socket, command);

        Assert.Equal(0, result.ExitCode);
        // RemoveEmptyEntries drops the empty piece after the trailing newline, so exactly one
        // non-empty line must remain.
        var line = Assert.Single(result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Contains(expected, line);
        // Parsing the whole line proves it is complete JSON and not just text containing the
        // fragment; Dispose returns the document's pooled buffers.
        JsonDocument.Parse(line).Dispose();
    }

    [Fact]
    public async Task Anything_else_gets_an_error_line()
    {
        // Bypasses the CLI so it can send a command the CLI would never issue.
        using var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        await sock.ConnectAsync(new UnixDomainSocketEndPoint(_socket));
        // The stream owns the socket, and the writer and reader leave the stream open, so
        // disposing either one does not close it under the other.
        using var ns = new NetworkStream(sock, ownsSocket: true);
        // UTF8Encoding(false) writes no byte-order mark ahead of the JSON. AutoFlush sends the
        // line immediately, so the reply can arrive before ReadLineAsync waits.
        using var writer = new StreamWriter(ns, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(ns, Encoding.UTF8, leaveOpen: true);
        await writer.WriteLineAsync("""{"cmd":"reboot"}""");

        // A null line would mean the connection closed without a reply; the ! passes it on, and
        // Parse then throws.
        using var reply = JsonDocument.Parse((await reader.ReadLineAsync())!);

        Assert.False(reply.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("unknown command 'reboot'", reply.RootElement.GetProperty("error").GetString());
    }

    /// <summary>
    /// A minimal plugin that uses each capability id for both Capability arguments. Its job
    /// handlers and lifecycle are no-ops because these tests only read names, versions and
    /// capabilities.
    /// </summary>
    private sealed class FakePlugin(string name, string version, params string[] capabilities) : IAgentPlugin
    {
        public string Name => name;
        public string Version => version;
        /// <summary>
        /// Built once as an array, so every read of Capabilities returns the same collection.
        /// </summary>
        public IReadOnlyCollection<ICapability> Capabilities { get; } = capabilities.Select(c => new Capability(c, c)).ToArray();
        public IReadOnlyCollection<IJobHandler> JobHandlers => [];
        public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
