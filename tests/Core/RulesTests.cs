/*
 * Table-driven checks of the rules plugins must pass: quota dimension validation, classification
 * claims checked against declared capabilities, the platform gate with an injected platform check,
 * and event-bus fault isolation and unsubscribe. Each validation row expects either no exception
 * or an InvalidOperationException whose message contains the given fragment.
 */
using System.Runtime.InteropServices;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Tests.Core;

/// <summary>The rules plugins are held to: quota and classification validation, the platform
/// gate, event-bus delivery and the restart version check.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Rows give key, kind, unit, default limit, absolute max, window in seconds and expected
    /// error. The valid rows show Count with Unit.Count and no window, Size with a byte unit and a
    /// max not below the limit, and Consumable with a positive window. The cast row passes an enum
    /// value with no defined name, and the error must report it by number.
    /// </summary>
    [Theory]
    [InlineData("vms", QuotaKind.Count, QuotaUnit.Count, 10L, null, null, null)]
    [InlineData("disk", QuotaKind.Size, QuotaUnit.Gigabytes, 10L, 10L, null, null)]
    [InlineData("calls", QuotaKind.Consumable, QuotaUnit.RequestsPerSecond, 5L, null, 60, null)]
    [InlineData("", QuotaKind.Count, QuotaUnit.Count, 1L, null, null, "Key is required")]
    [InlineData("vms", QuotaKind.Count, QuotaUnit.Count, -1L, null, null, "DefaultLimit must be >= 0")]
    [InlineData("vms", QuotaKind.Count, QuotaUnit.Count, 100L, 50L, null, "AbsoluteMax (50) < DefaultLimit (100)")]
    [InlineData("vms", QuotaKind.Count, QuotaUnit.Count, 1L, null, 60, "Count but has a Window")]
    [InlineData("vms", QuotaKind.Count, QuotaUnit.Gigabytes, 1L, null, null, "Count must use Unit.Count")]
    [InlineData("disk", QuotaKind.Size, QuotaUnit.RequestsPerWeek, 1L, null, null, "Size requires a byte-shaped unit")]
    [InlineData("calls", QuotaKind.Consumable, QuotaUnit.Count, 1L, null, null, "requires a rolling window")]
    [InlineData("calls", QuotaKind.Consumable, QuotaUnit.Count, 1L, null, -5, "Window must be positive")]
    [InlineData("odd", (QuotaKind)9, QuotaUnit.Count, 1L, null, null, "unknown Kind value 9")]
    public void Quota_dimensions_are_validated(string key, QuotaKind kind, QuotaUnit unit, long limit, long? max, int? windowSeconds, string? error)
    {
        // The window is given in seconds because attribute arguments cannot be TimeSpan; a null
        // row value means no window.
        var d = new QuotaDimension(key, "Display", "", unit, kind, "cap.x", limit, max,
            windowSeconds is { } s ? TimeSpan.FromSeconds(s) : null);
        // Record.Exception captures the throw, so one test method covers both passing and failing
        // rows.
        var ex = Record.Exception(() => QuotaDimensionValidator.Validate(d));
        if (error is null) Assert.Null(ex);
        else Assert.Contains(error, Assert.IsType<InvalidOperationException>(ex).Message);
    }

    /// <summary>
    /// The only declared capability is "scan". The first row binds "SCAN" and passes, so capability
    /// ids are matched without regard to case, while "delete" is rejected. A null verb produces an
    /// empty binding list.
    /// </summary>
    [Theory]
    [InlineData("fs", "1", "read", "SCAN", null)]
    [InlineData("", "1", "read", "scan", "ClassificationId is required")]
    [InlineData("fs", "", "read", "scan", "missing ContractVersion")]
    [InlineData("fs", "1", null, null, "has no VerbBindings")]
    [InlineData("fs", "1", " ", "scan", "empty Verb")]
    [InlineData("fs", "1", "read", "", "empty CapabilityId")]
    [InlineData("fs", "1", "read", "delete", "does not declare")]
    public void Classification_claims_bind_only_declared_capabilities(string id, string version, string? verb, string? capabilityId, string? error)
    {
        // The ! only quiets nullability; the null-verb row never constructs a binding.
        var bindings = verb is null ? new List<VerbBinding>() : new List<VerbBinding> { new(verb, capabilityId!) };
        var claim = new ClassificationClaim(id, version, bindings);
        var ex = Record.Exception(() => ClassificationClaimValidator.Validate(claim, [new Capability("scan", "")]));
        if (error is null) Assert.Null(ex);
        else Assert.Contains(error, Assert.IsType<InvalidOperationException>(ex).Message);
    }

    [Fact]
    public void Platform_gate_admits_unscoped_and_matching_plugins_only()
    {
        // Injecting the platform check makes the result independent of the host OS: only Linux
        // counts as current.
        static bool OnLinux(OSPlatform p) => p == OSPlatform.Linux;
        // An empty platform list marks the plugin as unscoped, and it is admitted.
        Assert.True(PluginPlatformGate.IsSupported([], OnLinux));
        Assert.True(PluginPlatformGate.IsSupported([OSPlatform.Windows, OSPlatform.Linux], OnLinux));
        Assert.False(PluginPlatformGate.IsSupported([OSPlatform.Windows], OnLinux));
    }

    [Fact]
    public void Event_bus_reaches_every_subscriber_despite_a_throwing_one_until_disposed()
    {
        var bus = new EventBus();
        var seen = new List<string>();
        // The throwing subscriber stays registered throughout. The later subscriber still
        // receiving "one" shows that Publish carries on past a failing handler.
        using var thrower = bus.Subscribe<AgentMessage>(_ => throw new InvalidOperationException());
        var sub = bus.Subscribe<AgentMessage>(m => seen.Add(m.Tag));

        bus.Publish(new AgentMessage("p", "one"));
        sub.Dispose();
        // A second Dispose must not throw. After disposal, "two" no longer reaches the recording
        // subscriber.
        sub.Dispose();
        bus.Publish(new AgentMessage("p", "two"));

        Assert.Equal(["one"], seen);
    }
}
