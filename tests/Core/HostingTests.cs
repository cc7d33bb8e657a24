/*
 * Covers DynamicPluginManager loading the test plugin assembly from temp module directories,
 * refusing duplicate plugin names, rolling back failed loads and unloading by module id. It also
 * covers plugin-type discovery and the restart scheduler's drain. NewManager wires a fresh
 * registry and an event bus, and a subscriber records every AgentMessage tag and
 * CapabilitiesChangedMessage reason in arrival order, so tests can assert the exact event
 * sequence. Environment variables set the data directory and the test plugin's constructor
 * behaviour. They are process-wide, so the failure theory clears its variable right after loading.
 */
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Plugins;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelnoLia.Agent.Tests.Core;

/// <summary>Dynamic plugin load/unload bookkeeping and the restart scheduler's drain.</summary>
public sealed class HostingTests
{
    /// <summary>
    /// The test plugin assembly sits in the test output folder and is copied into each module
    /// directory rather than loaded in place.
    /// </summary>
    private static readonly string PluginDll = Path.Combine(AppContext.BaseDirectory, "MelnoLia.Agent.Tests.Plugin.dll");

    private static (DynamicPluginManager Manager, PluginRegistry Registry, List<string> Seen) NewManager(bool failInit = false)
    {
        // Plugin data folders go under a temp data directory, never /var/lib.
        Environment.SetEnvironmentVariable("MELNOLIA_AGENT_DATA_DIR", Path.Combine(Path.GetTempPath(), "melnolia-tests-data"));
        var registry = new PluginRegistry();
        var bus = new EventBus();
        var seen = new List<string>();
        // A single list records both message kinds in arrival order, and the unload test's
        // sequence assertion depends on that.
        bus.Subscribe<AgentMessage>(m => seen.Add(m.Tag));
        bus.Subscribe<CapabilitiesChangedMessage>(m => seen.Add(m.Reason));
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["EchoTest:FailInit"] = failInit ? "true" : "false" })
            .Build();
        // An empty service provider is enough because the test plugins take nothing from DI.
        var manager = new DynamicPluginManager(new ServiceCollection().BuildServiceProvider(), registry, bus, config,
            NullLoggerFactory.Instance, NullLogger<DynamicPluginManager>.Instance);
        return (manager, registry, seen);
    }

    private static string ModuleDir(bool withPlugin = true)
    {
        var dir = Directory.CreateTempSubdirectory("melnolia-mod-").FullName;
        // With withPlugin false the directory stays empty, which is the "no candidate plugin dll"
        // case.
        if (withPlugin) File.Copy(PluginDll, Path.Combine(dir, Path.GetFileName(PluginDll)));
        return dir;
    }

    [Fact]
    public async Task Dynamic_plugin_loads_registers_and_unloads_by_module_id()
    {
        var (manager, registry, seen) = NewManager();

        var loaded = await manager.LoadFromDirectoryAsync(ModuleDir(), "mod-a", CancellationToken.None);
        Assert.True(loaded.Success, loaded.Error);
        // Only echo-test registers: ThrowingTestPlugin lists a single platform created as "NONE",
        // and the platform gate withholds it.
        Assert.Equal(["echo-test"], loaded.LoadedPluginNames);
        Assert.Equal("1.2.3", loaded.Versions!["echo-test"]);
        Assert.Equal(["echo.test"], registry.GetAllCapabilities().Select(c => c.Id));

        // The same plugin name from another module is refused and leaves the first in place.
        var duplicate = await manager.LoadFromDirectoryAsync(ModuleDir(), "mod-b", CancellationToken.None);
        Assert.False(duplicate.Success);
        Assert.Single(registry.Plugins);

        // UnloadAsync returns true only for a module id it still holds, so the second call returns
        // false.
        Assert.True(await manager.UnloadAsync("mod-a", CancellationToken.None));
        Assert.Empty(registry.Plugins);
        Assert.False(await manager.UnloadAsync("mod-a", CancellationToken.None));
        // Initialise comes before the load notice, and shutdown before the unload notice. The
        // refused mod-b load adds no entries, so the duplicate was rejected before its plugin
        // initialised.
        Assert.Equal(["initialised", "loaded mod-a", "shutdown", "unloaded mod-a"], seen);
    }

    [Theory]
    [InlineData("missing", "install directory not found")]
    [InlineData("empty", "no candidate plugin dll")]
    [InlineData("failinit", "no plugins from mod registered")]
    [InlineData("ctorthrows", "load of mod failed")]
    public async Task Dynamic_plugin_load_failures_register_nothing(string kind, string error)
    {
        var (manager, registry, seen) = NewManager(failInit: kind == "failinit");
        // missing points at a directory that is never created. Every other kind gets a module
        // directory, and only the empty kind leaves out the dll.
        var dir = kind == "missing" ? Path.Combine(Path.GetTempPath(), "melnolia-no-such-" + Guid.NewGuid()) : ModuleDir(kind != "empty");
        // The second plugin type's constructor throws after the first plugin initialised.
        Environment.SetEnvironmentVariable("MELNOLIA_TESTS_PLUGIN_CTOR_THROWS", kind == "ctorthrows" ? "1" : null);

        var result = await manager.LoadFromDirectoryAsync(dir, "mod", CancellationToken.None);
        // Cleared right after loading, because a leftover "1" would make ThrowingTestPlugin's
        // constructor throw for later loads in the same process.
        Environment.SetEnvironmentVariable("MELNOLIA_TESTS_PLUGIN_CTOR_THROWS", null);

        Assert.False(result.Success);
        Assert.Contains(error, result.Error);
        Assert.Empty(registry.Plugins);
        // A plugin rolled back after its init is shut down too.
        Assert.Equal(kind == "ctorthrows" ? ["initialised", "shutdown"] : [], seen);
    }

    [Fact]
    public void Plugin_dir_discovery_keeps_the_plugin_types_of_a_dll_with_a_type_that_cannot_load()
    {
        // The test assembly holds UnloadableLayout, whose misaligned object field makes type
        // scanning throw ReflectionTypeLoadException; discovery must still return the plugin types
        // that did load.
        var types = new PluginLoader(NullLogger.Instance).DiscoverPluginTypes(ModuleDir());

        Assert.Contains(types, t => t.Name == "EchoTestPlugin");
    }

    [Fact]
    public async Task Restart_waits_for_running_jobs_then_stops_the_host_once()
    {
        var lifetime = new FakeLifetime();
        var jobs = new FakeJobs { Count = 1 };
        // A 10 ms poll lets the scheduler re-check the job count often within the test's short
        // waits.
        var scheduler = new AgentRestartScheduler(lifetime, NullLogger<AgentRestartScheduler>.Instance, jobs,
            pollInterval: TimeSpan.FromMilliseconds(10));

        // The first request is accepted. A second request while one is pending returns false
        // instead of scheduling another restart.
        Assert.True(scheduler.RequestRestart("update"));
        Assert.False(scheduler.RequestRestart("again"));
        // With one job still counted, 100 ms covers roughly ten polls, and the host must still not
        // be stopped.
        await Task.Delay(100);
        Assert.False(lifetime.Stopped.Task.IsCompleted);

        // Dropping the count to zero lets a later poll stop the host; the five-second cap turns a
        // hang into a TimeoutException.
        jobs.Count = 0;
        await lifetime.Stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private sealed class FakeJobs : IActiveJobCounter
    {
        public int Count { get; set; }
    }

    private sealed class FakeLifetime : IHostApplicationLifetime
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await continuation off the thread that
        /// calls StopApplication.
        /// </summary>
        public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        /// <summary>
        /// TrySetResult tolerates repeated calls; the first call completes Stopped.
        /// </summary>
        public void StopApplication() => Stopped.TrySetResult();
    }
}
