/*
 * Shared test doubles for the hub tests: a configurable plugin, a delegate-backed job handler, a
 * settable clock and InMemoryHubPeer. InMemoryHubPeer registers itself as the HubConnection's
 * connection factory, so the client talks over in-memory pipes to ServeAsync. ServeAsync answers
 * the handshake, records each invocation with its arguments and acknowledges those that expect a
 * completion. Tests read the recorded calls through Calls and JobCompletedAsync.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Tests.Hub;

/// <summary>A plugin made of whatever the test hands it.</summary>
internal sealed class FakePlugin : IAgentPlugin
{
    public string Name { get; init; } = "fake";
    public string Version { get; init; } = "1.0.0";
    public IReadOnlyCollection<ICapability> Capabilities { get; init; } = [];
    public IReadOnlyCollection<IJobHandler> JobHandlers { get; init; } = [];
    public IReadOnlyCollection<IQuotaDimension> Quotas { get; init; } = [];
    public IReadOnlyCollection<IClassificationClaim> Classifications { get; init; } = [];
    public IReadOnlyCollection<IEngineRelayTarget> RelayTargets { get; init; } = [];
    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Runs the given delegate for every job and ignores the progress sink.
/// </summary>
internal sealed class FakeHandler(string capabilityId, Func<JobEnvelope, CancellationToken, Task<JobResult>> run) : IJobHandler
{
    public string CapabilityId => capabilityId;
    public Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
        => run(envelope, cancellationToken);
}

/// <summary>A settable clock.</summary>
internal sealed class ManualClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>
/// The hub end of a <see cref="HubConnection"/> whose transport is an in-memory pipe pair: it
/// answers the JSON-protocol handshake, completes every invocation and records it.
/// </summary>
internal sealed class InMemoryHubPeer : IConnectionFactory, IAsyncDisposable
{
    private sealed record Duplex(PipeReader Input, PipeWriter Output) : IDuplexPipe;

    /// <summary>
    /// Written by ServeAsync and read by test code on other threads, so every access locks the
    /// list.
    /// </summary>
    private readonly List<(string Target, JsonElement[] Args)> _calls = new();

    private InMemoryHubPeer()
    {
        var builder = new HubConnectionBuilder();
        builder.Services.AddSingleton<IConnectionFactory>(this);
        // An endpoint is registered for the builder; ConnectAsync ignores it, so nothing is
        // dialled.
        builder.Services.AddSingleton<EndPoint>(new IPEndPoint(IPAddress.Loopback, 0));
        Connection = builder.Build();
    }

    public HubConnection Connection { get; }

    /// <summary>
    /// Starting the connection runs the handshake against ServeAsync before the peer is returned.
    /// </summary>
    public static async Task<InMemoryHubPeer> StartAsync()
    {
        var peer = new InMemoryHubPeer();
        await peer.Connection.StartAsync();
        return peer;
    }

    public IReadOnlyList<(string Target, JsonElement[] Args)> Calls(string target)
    {
        // Returns a copy taken under the lock, so callers can enumerate while new calls arrive.
        lock (_calls) return _calls.Where(c => c.Target == target).ToList();
    }

    /// <summary>Waits for the job's JobCompletedAsync call and returns its (success, error).</summary>
    public async Task<(bool Success, string? Error)> JobCompletedAsync(Guid jobId)
    {
        // Polls every 10 ms for about ten seconds.
        for (var waited = 0; waited < 10_000; waited += 10)
        {
            var done = Calls("JobCompletedAsync").FirstOrDefault(c => c.Args[0].GetGuid() == jobId);
            // A default tuple has null Args, which marks "not found yet"; the arguments read are
            // job id, success flag and error text.
            if (done.Args is not null) return (done.Args[1].GetBoolean(), done.Args[2].GetString());
            await Task.Delay(10);
        }

        throw new TimeoutException($"no JobCompletedAsync for {jobId}");
    }

    public ValueTask<ConnectionContext> ConnectAsync(EndPoint endpoint, CancellationToken cancellationToken = default)
    {
        var toHub = new Pipe();
        var toClient = new Pipe();
        // The serving loop runs unawaited for the life of the connection.
        _ = ServeAsync(new Duplex(toHub.Reader, toClient.Writer));
        // The transport side reads what the hub writes and writes what the hub reads; the
        // application side is the hub's own pair.
        return ValueTask.FromResult<ConnectionContext>(new DefaultConnectionContext(
            Guid.NewGuid().ToString(), new Duplex(toClient.Reader, toHub.Writer), new Duplex(toHub.Reader, toClient.Writer)));
    }

    private async Task ServeAsync(Duplex hub)
    {
        var handshaken = false;
        while (true)
        {
            var read = await hub.Input.ReadAsync();
            var buffer = read.Buffer;
            // Messages in the SignalR JSON protocol end with the record separator 0x1e; a partial
            // message stays in the buffer for the next read.
            while (buffer.PositionOf((byte)0x1e) is { } end)
            {
                var message = buffer.Slice(0, end).ToArray();
                buffer = buffer.Slice(buffer.GetPosition(1, end));
                // The first message is the client's handshake request; {} is a handshake response
                // with no error.
                if (!handshaken)
                {
                    handshaken = true;
                    await WriteAsync(hub.Output, "{}");
                    continue;
                }

                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement;
                // Type 1 is an invocation; other message types, such as pings, are ignored.
                if (root.GetProperty("type").GetInt32() != 1) continue;
                lock (_calls)
                {
                    _calls.Add((root.GetProperty("target").GetString()!,
                        root.GetProperty("arguments").EnumerateArray().Select(a => a.Clone()).ToArray()));
                }

                // Only invocations that expect an answer carry an invocationId; they get a type 3
                // completion with no result.
                if (root.TryGetProperty("invocationId", out var id))
                {
                    await WriteAsync(hub.Output, $"{{\"type\":3,\"invocationId\":{id.GetRawText()}}}");
                }
            }

            // Marks complete messages consumed and the rest examined, so the next read waits for
            // more bytes.
            hub.Input.AdvanceTo(buffer.Start, buffer.End);
            // Ends when the client side of the pipe completes.
            if (read.IsCompleted) return;
        }
    }

    private static async Task WriteAsync(PipeWriter output, string json)
    {
        await output.WriteAsync(Encoding.UTF8.GetBytes(json + "\u001e"));
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
