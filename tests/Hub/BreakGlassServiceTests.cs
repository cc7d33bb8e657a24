/*
 * Tests BreakGlassService, which polls a message bridge for signed commands, checks them against
 * the panel's Ed25519 public key and this agent's id, runs them and sends a signed reply to the
 * sender. Enqueue builds each command with BouncyCastle and signs its canonical bytes.
 * ProcessOnceAsync runs a single poll, while the last test uses the StartAsync/StopAsync loop.
 * Side effects are counted through the delegates passed to the constructor.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MelnoLia.Agent.Hub.BreakGlass;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class BreakGlassServiceTests
{
    private sealed class FakeBridge : IBreakGlassBridge
    {
        public Queue<BridgeMessage> Inbox { get; } = new();
        public List<(string Destination, BreakGlassReply Reply)> Sent { get; } = new();
        /// <summary>How many polls time out (as an HTTP client timeout does) before one answers.</summary>
        public int TimeoutsLeft { get; set; }
        /// <summary>
        /// Advanced by the number of messages handed out, so each batch returns a larger cursor.
        /// </summary>
        private long _cursor;

        public Task<string?> GetIdentityAsync(CancellationToken ct) => Task.FromResult<string?>("node");

        public Task<(IReadOnlyList<BridgeMessage> Messages, long Cursor)> GetInboxAsync(long since, CancellationToken ct)
        {
            // Post-decrement: with TimeoutsLeft at 1 the first poll throws and later polls return
            // the inbox.
            if (TimeoutsLeft-- > 0) throw new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout");
            // The inbox is drained, so each message reaches only one poll.
            var batch = Inbox.ToList();
            Inbox.Clear();
            _cursor += batch.Count;
            return Task.FromResult<(IReadOnlyList<BridgeMessage>, long)>((batch, _cursor));
        }

        public Task<string?> SendAsync(string destinationHex, byte[] content, CancellationToken ct)
        {
            // Replies are decoded back into BreakGlassReply so tests can assert on its fields; the
            // returned message id is fixed.
            Sent.Add((destinationHex, JsonSerializer.Deserialize<BreakGlassReply>(content)!));
            return Task.FromResult<string?>("msg-1");
        }
    }

    private sealed class FakeDiagnostics : IBreakGlassDiagnostics
    {
        public BreakGlassStatus CollectStatus() => new(true, "last error", 42, "1.2.3", AgentId);
        public IReadOnlyList<string> CollectLogTail(int maxLines) => ["tail line"];
    }

    private static readonly Guid AgentId = Guid.NewGuid();
    /// <summary>
    /// A fresh key for each test instance; its public half goes to the service, so only commands
    /// signed with it should verify.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _panelKey = new(new SecureRandom());
    private readonly FakeBridge _bridge = new();
    private readonly BreakGlassService _service;
    private int _forced;
    private int _restarts;

    public BreakGlassServiceTests()
    {
        _service = new BreakGlassService(
            Options.Create(new BreakGlassOptions { Enabled = true, PollIntervalSeconds = 1 }),
            _bridge,
            new FakeDiagnostics(),
            _panelKey.GeneratePublicKey().GetEncoded(),
            AgentId,
            isHubConnected: () => true,
            forceReconnectAsync: _ => { _forced++; return Task.CompletedTask; },
            requestRestart: () => _restarts++,
            replySign: bytes => "agent-sig:" + bytes.Length,
            clock: TimeProvider.System,
            logger: NullLogger<BreakGlassService>.Instance);
    }

    private void Enqueue(string command, Guid? agentId = null, long? issuedAt = null, string nonce = "n-1", bool forge = false)
    {
        var cmd = new BreakGlassCommand
        {
            AgentId = agentId ?? AgentId,
            Command = command,
            Nonce = nonce,
            IssuedAt = issuedAt ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        var signer = new Ed25519Signer();
        // forge signs with a newly generated key the service has never seen, keeping the command
        // otherwise valid.
        signer.Init(true, forge ? new Ed25519PrivateKeyParameters(new SecureRandom()) : _panelKey);
        // The signature covers the canonical bytes from BreakGlassEnvelope, and Sig is set only
        // after it is computed.
        var bytes = BreakGlassEnvelope.CommandCanonicalBytes(cmd);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        cmd.Sig = Convert.ToBase64String(signer.GenerateSignature());
        // The second field is the sender; replies are expected to go back to it, as the first
        // theory asserts.
        _bridge.Inbox.Enqueue(new BridgeMessage("m", "!mesh-op", JsonSerializer.SerializeToUtf8Bytes(cmd), 0));
    }

    [Theory]
    [InlineData("status", "hubConnected", "true")]
    [InlineData("diagnostics", "logTail", "[\"tail line\"]")]
    [InlineData("force-reconnect", "reconnecting", "true")]
    [InlineData("restart", "restarting", "true")]
    [InlineData("reboot", "error", "unknown command 'reboot'")]
    public async Task A_signed_command_runs_and_gets_a_signed_reply(string command, string field, string value)
    {
        Enqueue(command);

        await _service.ProcessOnceAsync(CancellationToken.None);

        var (destination, reply) = Assert.Single(_bridge.Sent);
        // Ok is true even for the unknown command, whose problem is reported in the result's error
        // field.
        Assert.Equal(("!mesh-op", AgentId, "n-1", true), (destination, reply.AgentId, reply.Nonce, reply.Ok));
        var result = reply.Result.GetProperty(field);
        // String values are compared as text and others as raw JSON, e.g. the log tail as ["tail
        // line"].
        Assert.Equal(value, result.ValueKind == JsonValueKind.String ? result.GetString() : result.GetRawText());
        Assert.StartsWith("agent-sig:", reply.AgentSig);
        // Only force-reconnect and restart may call their delegates, once each.
        Assert.Equal((command == "force-reconnect" ? 1 : 0, command == "restart" ? 1 : 0), (_forced, _restarts));
    }

    [Theory]
    [InlineData("forged")]
    [InlineData("other-agent")]
    [InlineData("stale")]
    [InlineData("replay")]
    public async Task Unauthentic_foreign_stale_or_replayed_commands_are_dropped(string fault)
    {
        Enqueue("restart",
            agentId: fault == "other-agent" ? Guid.NewGuid() : null,
            issuedAt: fault == "stale" ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600 : null,
            forge: fault == "forged");
        // replay queues a second command with the same nonce n-1 in the same batch; only the first
        // may run.
        if (fault == "replay") Enqueue("restart");

        await _service.ProcessOnceAsync(CancellationToken.None);

        var expected = fault == "replay" ? 1 : 0;
        // Dropped commands get no reply at all, not an error reply.
        Assert.Equal((expected, expected), (_restarts, _bridge.Sent.Count));
    }

    [Fact]
    public async Task A_timed_out_poll_does_not_end_the_listening_loop()
    {
        // The first poll throws the way an HttpClient timeout does; the loop has to keep going to
        // pick up the queued status command on a later poll.
        _bridge.TimeoutsLeft = 1;
        Enqueue("status");

        await _service.StartAsync(CancellationToken.None);
        // Waits up to five seconds in 50 ms steps; with a one second poll interval the retry
        // normally lands well inside that.
        for (var waited = 0; waited < 5000 && _bridge.Sent.Count == 0; waited += 50) await Task.Delay(50);
        await _service.StopAsync(CancellationToken.None);

        Assert.Equal("n-1", Assert.Single(_bridge.Sent).Reply.Nonce);
    }
}
