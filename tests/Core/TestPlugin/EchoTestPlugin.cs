using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Tests.Plugin;

/// <summary>
/// The smallest dynamic plugin: announces its initialise and shutdown on the event bus (so the
/// tests see the host ran them), and refuses to initialise when <c>EchoTest:FailInit</c> is true.
/// </summary>
public sealed class EchoTestPlugin : IAgentPlugin
{
    private IPluginContext? _context;

    public string Name => "echo-test";

    public string Version => "1.2.3";

    public IReadOnlyCollection<ICapability> Capabilities { get; } = [new Capability("echo.test", "Echo test capability")];

    public IReadOnlyCollection<IJobHandler> JobHandlers => [];

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken)
    {
        if (context.Configuration["EchoTest:FailInit"] == "true")
            throw new InvalidOperationException("init refused");
        _context = context;
        context.EventBus.Publish(new AgentMessage(Name, "initialised", context.DataDirectory));
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(CancellationToken cancellationToken)
    {
        _context?.EventBus.Publish(new AgentMessage(Name, "shutdown"));
        return Task.CompletedTask;
    }
}
