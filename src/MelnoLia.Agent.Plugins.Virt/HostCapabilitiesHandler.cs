using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Read-only probe of the host: the KVM device, virsh on both URIs (with the guests each defines),
/// the host bridges and the storage providers.
/// </summary>
internal sealed class HostCapabilitiesHandler : VirtJobHandlerBase
{
    public HostCapabilitiesHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.host.capabilities";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var vm = await ProbeAsync(Deps.VmConnection, ct).ConfigureAwait(false);
        var lxc = await ProbeAsync(Deps.CtConnection, ct).ConfigureAwait(false);
        // A bridge is an interface with a "bridge" folder under /sys/class/net/<name>.
        var bridges = Directory.Exists("/sys/class/net")
            ? Directory.GetFileSystemEntries("/sys/class/net").Where(d => Directory.Exists(Path.Combine(d, "bridge"))).Select(Path.GetFileName).ToArray()
            : Array.Empty<string>();
        return Json(new
        {
            nodeName = Environment.MachineName,
            kvm = File.Exists("/dev/kvm"),
            vm,
            ct = lxc,
            bridges,
            storageProviders = Deps.StorageProviders.Select(p => p.Name).ToArray(),
        });
    }

    private static async Task<object> ProbeAsync(ILibvirtConnection connection, CancellationToken ct)
    {
        try
        {
            var guests = await connection.ListDefinedAsync(ct).ConfigureAwait(false);
            return new { uri = connection.ConnectUri, reachable = true, guests };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new { uri = connection.ConnectUri, reachable = false, error = ex.Message };
        }
    }
}
