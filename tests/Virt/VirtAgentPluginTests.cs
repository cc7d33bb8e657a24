/*
 * Runs the virt plugin's jobs through a real InitializeAsync and a FakeProcessRunner whose Answer
 * is set in the constructor. Each call first asks _fail for an override. A null falls through to a
 * switch on program and verb: domstate returns _state, or a missing-domain error when that is
 * null, domuuid returns the fixed Uuid, list returns two names, and anything else succeeds empty.
 * Tests set _state or _fail, call RunAsync by capability id, then check the recorded command
 * lines, stdin and files under the data folder. xUnit creates a fresh instance per test, so each
 * test gets its own folder and runner.
 */
using System.Text.Json;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Core.Processes;
using MelnoLia.Agent.Plugins.Virt;
using MelnoLia.Agent.Tests.Fakes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelnoLia.Agent.Tests.Virt;

/// <summary>
/// The virt jobs as the daemon runs them: VirtAgentPlugin.InitializeAsync over a temp data
/// folder, then its JobHandlers, with a fake runner that answers virsh, qemu-img, cloud-localds and rm.
/// </summary>
public sealed class VirtAgentPluginTests : IDisposable
{
    /// <summary>
    /// Returned by every domuuid call, so a create result's uuid can be compared against this
    /// constant.
    /// </summary>
    private const string Uuid = "1b4e28ba-2fa1-11d2-883f-0016d3cca427";
    private readonly string _data = Directory.CreateTempSubdirectory("virt-tests").FullName;
    private readonly FakeProcessRunner _runner = new();
    private readonly VirtAgentPlugin _plugin;
    /// <summary>
    /// Setting this to null makes domstate exit 1 with an error naming the domain, as if the domain
    /// did not exist.
    /// </summary>
    private string? _state = "running";
    /// <summary>
    /// Returns null by default, so every command falls through to the normal answers; tests replace
    /// it to fail chosen commands.
    /// </summary>
    private Func<ProcessRunRequest, ProcessRunResult?> _fail = _ => null;

    public VirtAgentPluginTests()
    {
        // Arguments are "-c", the connection URI, the verb and the name, so index 2 is the verb
        // and index 3 the domain; the trailing blank lines in the output mean handlers must trim
        // before using it.
        _runner.Answer = r => _fail(r) ?? (r.FileName, r.Arguments.ElementAtOrDefault(2)) switch
        {
            ("virsh", "domstate") => _state is null
                ? new(1, "", $"error: failed to get domain '{r.Arguments[3]}'\n", false)
                : new(0, _state + "\n\n", "", false),
            ("virsh", "domuuid") => new(0, Uuid + "\n\n", "", false),
            ("virsh", "list") => new(0, "vm1\nvm2\n\n", "", false),
            _ => new(0, "", "", false),
        };
        _plugin = new VirtAgentPlugin(NullLogger<VirtAgentPlugin>.Instance, _runner);
        var context = new PluginContext(new EventBus(), NullLogger.Instance, _data,
            new ConfigurationBuilder().Build(), new ServiceCollection().BuildServiceProvider());
        // The result is waited on synchronously because a test class constructor cannot be async.
        _plugin.InitializeAsync(context, CancellationToken.None).GetAwaiter().GetResult();
    }

    public void Dispose() => Directory.Delete(_data, recursive: true);

    /// <summary>
    /// Single throws when no handler, or more than one, carries the capability id, which catches
    /// duplicate registrations too.
    /// </summary>
    private Task<JobResult> RunAsync(string capability, string body) =>
        _plugin.JobHandlers.Single(h => h.CapabilityId == capability)
            .ExecuteAsync(new JobEnvelope(Guid.NewGuid(), capability, body, null), new Progress<string>(), CancellationToken.None);

    private static JsonElement BodyOf(JobResult result) => JsonDocument.Parse(result.Body).RootElement;

    /// <summary>
    /// The triple-dollar raw string keeps single braces as literal JSON and interpolates only
    /// inside triple braces; the default name holds an ampersand and the bridge an apostrophe so
    /// that XML escaping can be checked.
    /// </summary>
    private static string CreateBody(string name = "web&1", string ipMode = "static", string image = "debian-12", string handle = "web1-disk") =>
        $$$"""
        {"name":"{{{name}}}","memoryMib":2048,"vcpus":2,"diskGib":20,"imageOrTemplate":"{{{image}}}","storageHandle":"{{{handle}}}",
         "network":{"bridge":"br'0","ipMode":"{{{ipMode}}}","ipCidr":"192.0.2.5/24","gateway":"192.0.2.1","nameservers":["192.0.2.53"]},
         "cloudInit":{"sshAuthorizedKeys":["ssh-ed25519 AAAA op@panel"]}}
        """;

    [Fact]
    public void EveryAdvertisedCapabilityHasOneHandler_AndEveryQuotaValidates()
    {
        // Comparing both sorted lists shows that each advertised capability has a handler and no
        // handler exists without a capability.
        Assert.Equal(
            _plugin.Capabilities.Select(c => c.Id).Order(),
            _plugin.JobHandlers.Select(h => h.CapabilityId).Order());
        Assert.Equal(15, _plugin.JobHandlers.Count);
        foreach (var quota in _plugin.Quotas)
        {
            // Validate is expected to throw on a malformed quota, so finishing the loop means
            // every quota passed.
            QuotaDimensionValidator.Validate(quota);
        }
    }

    /// <summary>
    /// Static mode writes the address and gateway into network-config, and DHCP mode writes only
    /// the dhcp4 flag.
    /// </summary>
    [Theory]
    [InlineData("static", "dhcp4: false\n    addresses:\n      - 192.0.2.5/24\n    gateway4: 192.0.2.1\n")]
    [InlineData("dhcp", "dhcp4: true\n")]
    public async Task VmCreate_MakesOverlayAndSeed_DefinesStartsAndReportsTheDisk(string ipMode, string netConfig)
    {
        var result = await RunAsync("virt.vm.create", CreateBody(ipMode: ipMode));

        Assert.True(result.Success, result.ErrorMessage);
        // The disk path is built with a forward slash to match the handler's string, while the
        // seed folder uses Path.Combine.
        var disk = $"{_data}/disks/web1-disk.qcow2";
        var seed = Path.Combine(_data, "seeds", "web&1");
        Assert.Equal(new[]
        {
            $"qemu-img create -f qcow2 -b {_data}/base/debian-12.qcow2 -F qcow2 {disk} 20G",
            $"cloud-localds {seed}/seed.iso {seed}/user-data {seed}/meta-data --network-config {seed}/network-config",
            "virsh -c qemu:///system define /dev/stdin",
            "virsh -c qemu:///system start web&1",
            "virsh -c qemu:///system domuuid web&1",
        }, _runner.CommandLines);
        // Index 2 is the define call, whose standard input carries the domain XML.
        var xml = _runner.Calls[2].StandardInput!;
        Assert.Contains("<name>web&amp;1</name>", xml);
        // 2048 MiB times 1024 gives 2097152 KiB.
        Assert.Contains("<memory unit='KiB'>2097152</memory>", xml);
        Assert.Contains($"<source file='{disk}'/>", xml);
        // Command lines show the raw ampersand, but inside the XML the same seed path must appear
        // escaped.
        Assert.Contains($"<source file='{seed.Replace("&", "&amp;")}/seed.iso'/>", xml);
        // Attributes are single-quoted, so the apostrophe in the bridge name must become &apos;.
        Assert.Contains("<source bridge='br&apos;0'/>", xml);
        Assert.Contains(netConfig, File.ReadAllText(Path.Combine(seed, "network-config")));
        Assert.Contains("  - ssh-ed25519 AAAA op@panel\n", File.ReadAllText(Path.Combine(seed, "user-data")));

        var body = BodyOf(result);
        Assert.Equal(Uuid, body.GetProperty("uuid").GetString());
        // The address is the ipCidr with its "/24" prefix length removed.
        Assert.Equal("192.0.2.5", body.GetProperty("address").GetString());
        Assert.Equal("local", body.GetProperty("disk").GetProperty("providerName").GetString());
        Assert.Equal(disk, body.GetProperty("disk").GetProperty("resolvedPath").GetString());
    }

    /// <summary>
    /// Each case either climbs out of its root with ".." or asks to remove storage without
    /// describing a disk; validation must reject it before the runner sees any call.
    /// </summary>
    [Theory]
    [InlineData("virt.vm.create", """{"name":"../x","memoryMib":1,"vcpus":1,"diskGib":1,"imageOrTemplate":"i","storageHandle":"h","network":{"bridge":"br0"}}""")]
    [InlineData("virt.vm.create", """{"name":"x","memoryMib":1,"vcpus":1,"diskGib":1,"imageOrTemplate":"../../etc/i","storageHandle":"h","network":{"bridge":"br0"}}""")]
    [InlineData("virt.vm.create", """{"name":"x","memoryMib":1,"vcpus":1,"diskGib":1,"imageOrTemplate":"i","storageHandle":"../h","network":{"bridge":"br0"}}""")]
    [InlineData("virt.vm.delete", """{"name":"..","removeStorage":true,"disk":{"providerName":"local","storageHandle":"h","resolvedPath":"/x","isNetworkDisk":false}}""")]
    [InlineData("virt.vm.delete", """{"name":"x","removeStorage":true}""")]
    [InlineData("virt.ct.create", """{"name":"..","memoryMib":1,"vcpus":1,"network":{"bridge":"br0"}}""")]
    [InlineData("virt.ct.delete", """{"name":"..","removeStorage":true}""")]
    public async Task PathsOutsideTheirRoot_OrAMissingDisk_FailBeforeAnyCommandRuns(string capability, string body)
    {
        var result = await RunAsync(capability, body);

        Assert.False(result.Success);
        Assert.Empty(_runner.Calls);
    }

    [Theory]
    [InlineData("virt.vm.start", """{"name":"g"}""", "virsh -c qemu:///system start g")]
    [InlineData("virt.vm.stop", """{"name":"g","force":true}""", "virsh -c qemu:///system destroy g")]
    [InlineData("virt.vm.stop", """{"name":"g"}""", "virsh -c qemu:///system shutdown g")]
    [InlineData("virt.ct.stop", """{"name":"g","force":true}""", "virsh -c lxc:/// destroy g")]
    public async Task StartAndStop_RunTheMatchingVirshVerb(string capability, string body, string command)
    {
        var result = await RunAsync(capability, body);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new[] { command }, _runner.CommandLines);
    }

    /// <summary>
    /// Status succeeds for any state domstate reports and fails only when domstate errors, while
    /// verify succeeds only for "running"; either way exactly one domstate call is made.
    /// </summary>
    [Theory]
    [InlineData("virt.vm.status", "shut off", true)]
    [InlineData("virt.vm.status", null, false)]
    [InlineData("virt.vm.verify", "running", true)]
    [InlineData("virt.vm.verify", "shut off", false)]
    [InlineData("virt.ct.status", "running", true)]
    [InlineData("virt.ct.verify", "paused", false)]
    public async Task StatusReportsTheLibvirtState_VerifyFailsUnlessRunning(string capability, string? state, bool success)
    {
        _state = state;

        var result = await RunAsync(capability, """{"name":"g"}""");

        Assert.Equal(success, result.Success);
        Assert.Equal($"virsh -c {(capability.StartsWith("virt.ct") ? "lxc:///" : "qemu:///system")} domstate g", Assert.Single(_runner.CommandLines));
        if (success)
        {
            Assert.Equal(state, BodyOf(result).GetProperty("state").GetString());
        }
    }

    /// <summary>
    /// Delete checks the state first and destroys only a running guest, then undefines it and
    /// removes the disk at its resolvedPath; the seed folder is removed in-process, since no
    /// command for it is expected.
    /// </summary>
    [Theory]
    [InlineData("running", true)]
    [InlineData("shut off", false)]
    public async Task VmDelete_DestroysWhenRunning_UndefinesAndRemovesDiskAndSeed(string state, bool destroys)
    {
        _state = state;
        var seed = Directory.CreateDirectory(Path.Combine(_data, "seeds", "g")).FullName;
        File.WriteAllText(Path.Combine(seed, "seed.iso"), "iso");

        var result = await RunAsync("virt.vm.delete",
            """{"name":"g","removeStorage":true,"disk":{"providerName":"local","storageHandle":"h","resolvedPath":"/srv/disks/h.qcow2","isNetworkDisk":false}}""");

        Assert.True(result.Success, result.ErrorMessage);
        var expected = new List<string> { "virsh -c qemu:///system domstate g" };
        if (destroys) expected.Add("virsh -c qemu:///system destroy g");
        expected.AddRange(new[] { "virsh -c qemu:///system undefine g --nvram", "rm -f /srv/disks/h.qcow2" });
        Assert.Equal(expected, _runner.CommandLines);
        Assert.False(Directory.Exists(seed));
    }

    [Fact]
    public async Task CtCreate_MakesTheRootfs_DefinesStartsAndReportsTheContainer()
    {
        // Container creation needs no image or seed: the rootfs folder is made in-process, and
        // only the lxc define, start and domuuid commands run.
        var result = await RunAsync("virt.ct.create",
            """{"name":"c1","memoryMib":512,"vcpus":1,"network":{"bridge":"br0","ipMode":"static","ipCidr":"192.0.2.7/24"}}""");

        Assert.True(result.Success, result.ErrorMessage);
        var rootfs = Path.Combine(_data, "ct", "c1", "rootfs");
        Assert.True(Directory.Exists(rootfs));
        Assert.Equal(new[]
        {
            "virsh -c lxc:/// define /dev/stdin", "virsh -c lxc:/// start c1", "virsh -c lxc:/// domuuid c1",
        }, _runner.CommandLines);
        Assert.Contains(rootfs, _runner.Calls[0].StandardInput);
        var body = BodyOf(result);
        Assert.Equal(("c1", Uuid, "192.0.2.7"), (body.GetProperty("name").GetString(),
            body.GetProperty("uuid").GetString(), body.GetProperty("address").GetString()));
    }

    [Fact]
    public async Task CtDelete_DestroysUndefinesAndRemovesTheRootfs()
    {
        // _state keeps its default "running", so delete is expected to destroy before undefining;
        // the rootfs is then removed in-process without an rm command.
        var rootfs = Directory.CreateDirectory(Path.Combine(_data, "ct", "c1", "rootfs")).FullName;
        File.WriteAllText(Path.Combine(rootfs, "init"), "x");

        var result = await RunAsync("virt.ct.delete", """{"name":"c1","removeStorage":true}""");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new[]
        {
            "virsh -c lxc:/// domstate c1", "virsh -c lxc:/// destroy c1", "virsh -c lxc:/// undefine c1 --nvram",
        }, _runner.CommandLines);
        Assert.False(Directory.Exists(rootfs));
    }

    [Theory]
    [InlineData("virt.vm.start", "virsh", """{"name":"g"}""")]
    [InlineData("virt.vm.create", "qemu-img", null)]
    [InlineData("virt.vm.create", "cloud-localds", null)]
    public async Task AFailingCommand_BecomesAFailedResultWithItsStderr(string capability, string file, string? body)
    {
        // The override fails only the named program, and the assertions require its stderr to
        // reach ErrorMessage and no define to follow a failed qemu-img or cloud-localds step.
        _fail = r => r.FileName == file ? new(1, "", "error: boom\n", false) : null;

        var result = await RunAsync(capability, body ?? CreateBody());

        Assert.False(result.Success);
        Assert.Contains("error: boom", result.ErrorMessage);
        Assert.DoesNotContain(_runner.CommandLines, c => c.Contains(" define "));
    }

    [Fact]
    public async Task HostCapabilities_ProbesBothUris_AndReportsAnUnreachableOne()
    {
        // Arguments[1] is the connection URI, so every lxc call fails while the qemu calls keep
        // their normal answers.
        _fail = r => r.Arguments[1] == "lxc:///" ? new(1, "", "error: failed to connect to the hypervisor\n", false) : null;

        var result = await RunAsync("virt.host.capabilities", "{}");

        Assert.True(result.Success, result.ErrorMessage);
        var body = BodyOf(result);
        Assert.True(body.GetProperty("vm").GetProperty("reachable").GetBoolean());
        Assert.Equal(new[] { "vm1", "vm2" }, body.GetProperty("vm").GetProperty("guests").EnumerateArray().Select(e => e.GetString()));
        Assert.False(body.GetProperty("ct").GetProperty("reachable").GetBoolean());
        Assert.Contains("failed to connect", body.GetProperty("ct").GetProperty("error").GetString());
        // "local" is the only storage provider reported.
        Assert.Equal("local", Assert.Single(body.GetProperty("storageProviders").EnumerateArray()).GetString());
        // Each URI is probed once with list, the qemu URI first, and a failure on the second does
        // not fail the whole job.
        Assert.Equal(new[] { "virsh -c qemu:///system list --all --name", "virsh -c lxc:/// list --all --name" }, _runner.CommandLines);
    }
}
