/*
 * Tests EngineRelayHandler, which looks up a relay target by name among the registered plugins and
 * forwards the request to it. The theory covers a match written in a different case, an unknown
 * name and a target that throws.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Hub;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class EngineRelayHandlerTests
{
    /// <summary>
    /// Answers each request through the given delegate, which may throw to act as a failing engine.
    /// </summary>
    private sealed class Target(string name, Func<EngineRelayRequest, EngineRelayResponse> answer) : IEngineRelayTarget
    {
        public string Name => name;
        public Task<EngineRelayResponse> RelayAsync(EngineRelayRequest request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }

    [Theory]
    [InlineData("ENGINE", 201, "POST /api/x")]
    [InlineData("nowhere", 404, "no relay target 'nowhere'")]
    [InlineData("broken", 502, "relay target 'broken' failed")]
    public async Task Relays_to_the_named_target_and_fails_closed_otherwise(string? target, int status, string body)
    {
        var registry = new PluginRegistry();
        registry.TryRegister(new FakePlugin
        {
            RelayTargets =
            [
                new Target("engine", r => new EngineRelayResponse { StatusCode = 201, Body = $"{r.Method} {r.Path}" }),
                new Target("broken", _ => throw new HttpRequestException("engine down")),
            ],
        });
        var handler = new EngineRelayHandler(registry, NullLogger<EngineRelayHandler>.Instance);

        var response = await handler.RelayAsync(new EngineRelayRequest { Method = "POST", Path = "/api/x", Target = target }, CancellationToken.None);

        // Error responses carry JSON with an error field; the 201 body is the target's own text.
        var text = status >= 400 ? JsonDocument.Parse(response.Body!).RootElement.GetProperty("error").GetString() : response.Body;
        // The 502 message names the target but not the exception text, since the comparison is
        // exact.
        Assert.Equal((status, body), (response.StatusCode, text));
    }
}
