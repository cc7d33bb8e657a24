/*
 * Registers the virt plugin with the agent. It reports a fixed name, Linux-only support, a fixed
 * capability catalogue and quota dimensions, and a handler list that stays empty until
 * InitializeAsync runs. InitializeAsync builds two virsh connections, one for the KVM URI and one
 * for the LXC URI, and creates the base, disks, seeds and ct directories under the plugin data
 * directory. It bundles these with the qcow2 storage and bridge network providers into one
 * VirtDeps that all fifteen handlers share. Every connection and provider shells out through the
 * same process runner, which is either injected or created in the constructor.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Linux agent plugin that owns the Virt capability family — KVM virtual machines
/// (<c>virt.vm.*</c>) and LXC system containers (<c>virt.ct.*</c>) — driven by libvirt
/// (<c>qemu:///system</c> for KVM, <c>lxc:///</c> for LXC). Guests attach a plain bridge interface;
/// VM disks are local qcow2 overlays, LXC containers bind-mount a rootfs.
/// </summary>
public sealed class VirtAgentPlugin : IAgentPlugin
{
    private readonly ILogger<VirtAgentPlugin> _logger;
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// The list is empty until InitializeAsync and is replaced as a whole, not appended to, so
    /// JobHandlers must be read after initialization.
    /// </summary>
    private IReadOnlyCollection<IJobHandler> _handlers = Array.Empty<IJobHandler>();

    public VirtAgentPlugin(ILogger<VirtAgentPlugin> logger, IProcessRunner? processRunner = null)
    {
        _logger = logger;
        // When no runner is supplied, a new ProcessRunner is created, so callers may pass their
        // own runner in its place.
        _processRunner = processRunner ?? new ProcessRunner();
    }

    public string Name => "virt";
    /// <summary>
    /// Computed on every read from the assembly of the runtime type, which gives "0.0.0" when no
    /// version metadata can be read.
    /// </summary>
    public string Version => MelnoLia.Agent.Plugins.Internal.PluginPackageVersion.Of(this);
    public IReadOnlyCollection<OSPlatform> SupportedPlatforms { get; } = new[] { OSPlatform.Linux };

    /// <summary>
    /// There are fifteen entries, grouped as seven virt.vm ids, seven virt.ct ids and one host
    /// probe, one for each handler built in InitializeAsync.
    /// </summary>
    public IReadOnlyCollection<ICapability> Capabilities { get; } = new ICapability[]
    {
        // KVM virtual machines (virt.vm.*).
        new Capability("virt.vm.create", "Create + start a KVM virtual machine from a cloud image via cloud-init."),
        new Capability("virt.vm.start", "Start a defined KVM virtual machine."),
        new Capability("virt.vm.stop", "Stop a KVM virtual machine (graceful shutdown or force destroy)."),
        new Capability("virt.vm.delete", "Destroy + undefine a KVM virtual machine and optionally remove its storage."),
        new Capability("virt.vm.status", "Report a KVM virtual machine's libvirt state."),
        new Capability("virt.vm.verify", "Verify a KVM virtual machine is running (fails otherwise)."),
        new Capability("virt.vm.migrate", "Live-migrate a KVM virtual machine to another node (not implemented in v1)."),

        // LXC system containers (virt.ct.*).
        new Capability("virt.ct.create", "Create + start an LXC system container from a template."),
        new Capability("virt.ct.start", "Start a defined LXC container."),
        new Capability("virt.ct.stop", "Stop an LXC container (graceful shutdown or force destroy)."),
        new Capability("virt.ct.delete", "Destroy + undefine an LXC container and optionally remove its rootfs."),
        new Capability("virt.ct.status", "Report an LXC container's libvirt state."),
        new Capability("virt.ct.verify", "Verify an LXC container is running (fails otherwise)."),
        new Capability("virt.ct.migrate", "Migrate an LXC container to another node (not implemented in v1)."),

        new Capability("virt.host.capabilities", "Probe host KVM/libvirt/bridge/pool capabilities (read-only)."),
    };

    public IReadOnlyCollection<IJobHandler> JobHandlers => _handlers;

    /// <summary>
    /// Each dimension names its unit, its kind, the capability it is charged against, and a closing
    /// number. Memory and disk are GiB sizes, and the other three are counts.
    /// </summary>
    public IReadOnlyCollection<IQuotaDimension> Quotas { get; } = new IQuotaDimension[]
    {
        // virt.vm.count — total virtual machines (virt.vm.create).
        new QuotaDimension("virt.vm.count", "Virtual machines", "Total KVM virtual machines the package may own at one time.",
            QuotaUnit.Count, QuotaKind.Count, "virt.vm.create", 10),
        // virt.vm.memory_gib — total RAM across owned VMs (virt.vm.create).
        new QuotaDimension("virt.vm.memory_gib", "VM memory", "Total RAM (GiB) across the package's running virtual machines.",
            QuotaUnit.Gigabytes, QuotaKind.Size, "virt.vm.create", 64),
        // virt.vm.vcpu_count — total vCPUs across owned VMs (virt.vm.create).
        new QuotaDimension("virt.vm.vcpu_count", "VM vCPUs", "Total vCPUs allocated across the package's virtual machines.",
            QuotaUnit.Count, QuotaKind.Count, "virt.vm.create", 32),
        // virt.ct.count — total containers (virt.ct.create).
        new QuotaDimension("virt.ct.count", "Containers", "Total LXC system containers the package may own at one time.",
            QuotaUnit.Count, QuotaKind.Count, "virt.ct.create", 20),
        // virt.storage.size_gib — total guest disk across owned VMs and containers (virt.vm.create).
        new QuotaDimension("virt.storage.size_gib", "Guest disk", "Total provisioned guest disk (GiB) across the package's VMs and containers.",
            QuotaUnit.Gigabytes, QuotaKind.Size, "virt.vm.create", 500),
    };

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken)
    {
        var vmConn = new VirshLibvirtConnection(_processRunner, "qemu:///system");
        var ctConn = new VirshLibvirtConnection(_processRunner, "lxc:///");

        // All plugin state lives under the agent-supplied data directory. Base images and overlays
        // feed LocalQcowStorageProvider, seeds hold cloud-init ISOs, and ct holds container roots.
        var dataDir = context.DataDirectory;
        var baseImageDir = Path.Combine(dataDir, "base");
        var diskDir = Path.Combine(dataDir, "disks");
        var seedDir = Path.Combine(dataDir, "seeds");
        var ctDir = Path.Combine(dataDir, "ct");
        // CreateDirectory does nothing when a directory already exists, so a repeated
        // initialization on the same host does not fail here.
        Directory.CreateDirectory(baseImageDir);
        Directory.CreateDirectory(diskDir);
        Directory.CreateDirectory(seedDir);
        Directory.CreateDirectory(ctDir);

        var storage = new LocalQcowStorageProvider(_processRunner, baseImageDir, diskDir);
        var network = new BridgeNetworkProvider();
        // The same storage instance is passed as the default provider and as the only entry in the
        // provider list.
        var deps = new VirtDeps(vmConn, ctConn, storage, network, new IGuestStorageProvider[] { storage }, _processRunner, seedDir, ctDir);

        _handlers = new IJobHandler[]
        {
            new VmCreateHandler(deps),
            new VmStartHandler(deps),
            new VmStopHandler(deps),
            new VmDeleteHandler(deps),
            new VmStatusHandler(deps),
            new VmVerifyHandler(deps),
            new VmMigrateHandler(deps),
            new CtCreateHandler(deps),
            new CtStartHandler(deps),
            new CtStopHandler(deps),
            new CtDeleteHandler(deps),
            new CtStatusHandler(deps),
            new CtVerifyHandler(deps),
            new CtMigrateHandler(deps),
            new HostCapabilitiesHandler(deps),
        };

        // Logs the resolved version and both connection URIs once the handlers are in place.
        _logger.LogInformation(
            "Virt plugin ready (v{Version}); vm-uri={VmUri}, ct-uri={CtUri}",
            Version, vmConn.ConnectUri, ctConn.ConnectUri);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is released on shutdown, and the handler list stays as it was built.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
