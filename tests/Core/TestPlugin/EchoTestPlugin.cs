using System.Runtime.InteropServices;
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

/// <summary>
/// A second plugin type, loaded after <see cref="EchoTestPlugin"/>: its constructor throws while
/// <c>MELNOLIA_TESTS_PLUGIN_CTOR_THROWS</c> is 1; otherwise the platform gate withholds it.
/// </summary>
public sealed class ThrowingTestPlugin : IAgentPlugin
{
    public ThrowingTestPlugin()
    {
        if (Environment.GetEnvironmentVariable("MELNOLIA_TESTS_PLUGIN_CTOR_THROWS") == "1")
            throw new InvalidOperationException("constructor refused");
    }

    public string Name => "throwing-test";

    public string Version => "1.0.0";

    public IReadOnlyCollection<OSPlatform> SupportedPlatforms => [OSPlatform.Create("NONE")];

    public IReadOnlyCollection<ICapability> Capabilities => [];

    public IReadOnlyCollection<IJobHandler> JobHandlers => [];

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>A type the runtime refuses to load (an object field off its alignment), so scanning
/// this assembly throws <see cref="System.Reflection.ReflectionTypeLoadException"/>.</summary>
[StructLayout(LayoutKind.Explicit)]
public struct UnloadableLayout
{
    [FieldOffset(1)] public object Misaligned;
}
