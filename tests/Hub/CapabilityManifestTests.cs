/*
 * Tests CapabilityManifestBuilder, which turns registered plugins plus detected and configured
 * host services into a JSON manifest, and ServiceVersionRefreshService, which fills a
 * ServiceVersionCache from plugins that report a service version. The first test reads back each
 * manifest section. The second expects an invalid quota or classification claim to make BuildJson
 * throw. The third runs the refresh service until it publishes CapabilitiesChangedMessage on the
 * EventBus, then checks the cached version in the manifest.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Config;
using MelnoLia.Agent.Core.HostDetection;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Hub;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class CapabilityManifestTests
{
    /// <summary>
    /// The constructor argument is what GetServiceVersionAsync reports; Version is the plugin's own
    /// and stays 2.0.0.
    /// </summary>
    private sealed class VersionedPlugin(string version) : IAgentPlugin, IServiceVersionProvider
    {
        public string Name => "svc";
        public string Version => "2.0.0";
        public IReadOnlyCollection<ICapability> Capabilities => [new Capability("svc.run", "run")];
        public IReadOnlyCollection<IJobHandler> JobHandlers => [];
        public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<ServiceVersionReport> GetServiceVersionAsync(CancellationToken ct) => Task.FromResult(new ServiceVersionReport("svcd", version));
    }

    [Fact]
    public void Manifest_carries_capabilities_quotas_classifications_and_services()
    {
        var registry = new PluginRegistry();
        registry.TryRegister(new FakePlugin
        {
            Name = "web",
            Capabilities = [new Capability("web.scan", "scan"), new Capability("web.fix", "fix")],
            Quotas =
            [
                new QuotaDimension("sites", "Sites", "site count", QuotaUnit.Count, QuotaKind.Count, "web.fix", 5, 10),
                new QuotaDimension("scans", "Scans", "scans a day", QuotaUnit.RequestsPerWeek, QuotaKind.Consumable, "web.scan", 3, Window: TimeSpan.FromDays(1)),
            ],
            Classifications = [new ClassificationClaim("vuln-scan", "1", [new VerbBinding("scan", "WEB.SCAN")])],
        });

        var json = new CapabilityManifestBuilder(registry).BuildJson(
            [new DetectedHostService("nginx", true, "nginx.service", false)],
            [new ConfiguredServiceRow("cache", "redis://127.0.0.1:6379", "the cache", " Redis ", true, false)]);

        var root = JsonDocument.Parse(json).RootElement;
        // Capabilities keep their registration order.
        Assert.Equal(["web.scan", "web.fix"], root.GetProperty("capabilities").EnumerateArray().Select(c => c.GetProperty("id").GetString()));
        // Index 1 is the scans quota; its enums are written in camel case.
        var quota = root.GetProperty("quotas")[1];
        Assert.Equal(("requestsPerWeek", "consumable", "1.00:00:00"),
            (quota.GetProperty("unit").GetString(), quota.GetProperty("kind").GetString(), quota.GetProperty("window").GetString()));
        var plugin = root.GetProperty("plugins")[0];
        // The plugin entry lists its quota ids in order and a hash prefixed with sha256:.
        Assert.Equal(["sites", "scans"], plugin.GetProperty("quotas").EnumerateArray().Select(q => q.GetString()));
        Assert.StartsWith("sha256:", plugin.GetProperty("hash").GetString());
        Assert.Equal("WEB.SCAN", root.GetProperty("classifications")[0].GetProperty("verbs")[0].GetProperty("capabilityId").GetString());
        Assert.Equal("nginx.service", root.GetProperty("detectedServices")[0].GetProperty("systemdUnit").GetString());
        var configured = root.GetProperty("configuredServices")[0];
        Assert.Equal(("cache", "127.0.0.1", 6379, "REDIS"),
            (configured.GetProperty("serviceType").GetString(), configured.GetProperty("ipAddress").GetString(),
             configured.GetProperty("port").GetInt32(), configured.GetProperty("protocol").GetString()));
    }

    [Theory]
    [InlineData("quota")]
    [InlineData("claim")]
    public void An_invalid_quota_or_claim_fails_the_whole_manifest(string broken)
    {
        var registry = new PluginRegistry();
        registry.TryRegister(new FakePlugin
        {
            Capabilities = [new Capability("a.run", "run")],
            Quotas = broken == "quota"
                ? [new QuotaDimension("n", "N", "n", QuotaUnit.Gigabytes, QuotaKind.Count, "a.run", 1)]
                : [],
            Classifications = broken == "claim"
                ? [new ClassificationClaim("c", "1", [new VerbBinding("v", "a.undeclared")])]
                : [],
        });

        // One bad entry makes the whole build throw instead of being left out of the manifest.
        Assert.Throws<InvalidOperationException>(() => new CapabilityManifestBuilder(registry).BuildJson());
    }

    [Fact]
    public async Task Service_version_refresh_announces_a_change_and_lands_in_the_manifest()
    {
        var registry = new PluginRegistry();
        registry.TryRegister(new VersionedPlugin("9.9"));
        var cache = new ServiceVersionCache(registry, NullLogger<ServiceVersionCache>.Instance);
        var bus = new EventBus();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the bus's
        // subscriber callback.
        var changed = new TaskCompletionSource<CapabilitiesChangedMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The discard keeps the subscription alive until the test ends.
        using var _ = bus.Subscribe<CapabilitiesChangedMessage>(m => changed.TrySetResult(m));
        using var service = new ServiceVersionRefreshService(cache, bus, NullLogger<ServiceVersionRefreshService>.Instance);

        await service.StartAsync(CancellationToken.None);
        // Bounded at ten seconds so a missing announcement fails the test instead of hanging it.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await service.StopAsync(CancellationToken.None);

        // The builder gets the cache, so the plugin entry carries serviceName and serviceVersion.
        var plugin = JsonDocument.Parse(new CapabilityManifestBuilder(registry, cache).BuildJson()).RootElement.GetProperty("plugins")[0];
        Assert.Equal(("svcd", "9.9"), (plugin.GetProperty("serviceName").GetString(), plugin.GetProperty("serviceVersion").GetString()));
    }
}
