using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Creates a KVM guest: a qcow2 overlay through the storage provider, a NoCloud seed iso under
/// <c>&lt;SeedDir&gt;/&lt;name&gt;</c>, then define and start. The result carries the disk so that
/// <c>virt.vm.delete</c> can remove it through its provider.
/// </summary>
internal sealed class VmCreateHandler : VirtJobHandlerBase
{
    public VmCreateHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.vm.create";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<VmCreateInput>(envelope);
        var seedIsoPath = Path.Combine(SeedDirOf(Deps, input.Name), "seed.iso");

        progress.Report("info:creating disk for VM " + input.Name);
        var disk = await Deps.Storage.EnsureGuestDiskAsync(input, ct).ConfigureAwait(false);

        progress.Report("info:building cloud-init seed " + seedIsoPath);
        await Deps.VmConnection.BuildSeedIsoAsync(
            seedIsoPath,
            CloudInitBuilder.BuildMetaData(input),
            CloudInitBuilder.BuildUserData(input),
            Deps.Network.BuildCloudInitNetworkConfig(input),
            progress,
            ct).ConfigureAwait(false);

        var domainXml = DomainXmlBuilder.Build(input, disk, Deps.Network.BuildInterfaceXml(input.Network), seedIsoPath);
        progress.Report("info:defining VM " + input.Name);
        await Deps.VmConnection.DefineAsync(domainXml, progress, ct).ConfigureAwait(false);
        progress.Report("info:starting VM " + input.Name);
        await Deps.VmConnection.StartAsync(input.Name, progress, ct).ConfigureAwait(false);

        var uuid = await Deps.VmConnection.GetDomainUuidAsync(input.Name, ct).ConfigureAwait(false);
        var address = ExtractIp(input.Network.IpCidr);
        return Json(new { name = input.Name, uuid, address, nodeName = Environment.MachineName, disk });
    }

    /// <summary>The address part of "10.0.0.5/24"; null when no address was asked for (DHCP).</summary>
    public static string? ExtractIp(string? ipCidr)
    {
        if (string.IsNullOrWhiteSpace(ipCidr))
        {
            return null;
        }

        var slash = ipCidr.IndexOf('/');
        return (slash >= 0 ? ipCidr[..slash] : ipCidr).Trim();
    }

    /// <summary>
    /// The guest's seed folder, with the same within-root guard as the container rootfs: a name
    /// that leaves <c>SeedDir</c> (or is empty) throws.
    /// </summary>
    public static string SeedDirOf(VirtDeps deps, string name) =>
        Within(deps.SeedDir, Path.Combine(deps.SeedDir, name), "Seed");
}

/// <summary>Starts a defined KVM guest.</summary>
internal sealed class VmStartHandler : VirtJobHandlerBase
{
    public VmStartHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.vm.start";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<NameInput>(envelope);
        await Deps.VmConnection.StartAsync(input.Name, progress, ct).ConfigureAwait(false);
        return Json(new { name = input.Name, started = true });
    }
}

/// <summary>Stops a KVM guest: <c>force</c> destroys it, otherwise it is asked to shut down.</summary>
internal sealed class VmStopHandler : VirtJobHandlerBase
{
    public VmStopHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.vm.stop";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<StopInput>(envelope);
        if (input.Force)
        {
            await Deps.VmConnection.DestroyAsync(input.Name, progress, ct).ConfigureAwait(false);
        }
        else
        {
            await Deps.VmConnection.ShutdownAsync(input.Name, progress, ct).ConfigureAwait(false);
        }

        return Json(new { name = input.Name, stopped = true, force = input.Force });
    }
}

/// <summary>
/// Destroys the VM when it runs, undefines it, and with <c>removeStorage</c> removes the disk that
/// <c>virt.vm.create</c> reported (through the provider it names) and the guest's seed folder.
/// </summary>
internal sealed class VmDeleteHandler : VirtJobHandlerBase
{
    private sealed record DeleteInput(string Name, bool RemoveStorage = false, VolumeHandle? Disk = null);

    public VmDeleteHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.vm.delete";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<DeleteInput>(envelope);
        // Everything removeStorage needs is resolved before the guest is touched.
        string? seedDir = null;
        IGuestStorageProvider? provider = null;
        if (input.RemoveStorage)
        {
            seedDir = VmCreateHandler.SeedDirOf(Deps, input.Name);
            var disk = input.Disk ?? throw new InvalidOperationException("removeStorage needs the disk that virt.vm.create reported.");
            provider = Deps.StorageProviders.FirstOrDefault(p => p.Name == disk.ProviderName)
                ?? throw new InvalidOperationException($"Unknown storage provider '{disk.ProviderName}'.");
        }

        if (await Deps.VmConnection.GetStateAsync(input.Name, ct).ConfigureAwait(false) == "running")
        {
            progress.Report("info:destroying VM " + input.Name);
            await Deps.VmConnection.DestroyAsync(input.Name, progress, ct).ConfigureAwait(false);
        }

        progress.Report("info:undefining VM " + input.Name);
        await Deps.VmConnection.UndefineAsync(input.Name, progress, ct).ConfigureAwait(false);

        if (provider is not null)
        {
            progress.Report("info:removing disk " + input.Disk!.ResolvedPath);
            await provider.RemoveGuestDiskAsync(input.Disk, ct).ConfigureAwait(false);
            if (Directory.Exists(seedDir))
            {
                Directory.Delete(seedDir, recursive: true);
            }
        }

        return Json(new { name = input.Name, deleted = true, storageRemoved = input.RemoveStorage });
    }
}

/// <summary>Reports a KVM guest's libvirt state; an unknown guest fails.</summary>
internal sealed class VmStatusHandler : VirtJobHandlerBase
{
    public VmStatusHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.vm.status";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<NameInput>(envelope);
        var state = await Deps.VmConnection.GetStateAsync(input.Name, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"VM '{input.Name}' not found on {Deps.VmConnection.ConnectUri}.");
        return Json(new { name = input.Name, state });
    }
}

/// <summary>Succeeds only while the KVM guest is running.</summary>
internal sealed class VmVerifyHandler : VirtJobHandlerBase
{
    public VmVerifyHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.vm.verify";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<NameInput>(envelope);
        var state = await Deps.VmConnection.GetStateAsync(input.Name, ct).ConfigureAwait(false);
        return state == "running"
            ? Json(new { name = input.Name, state, running = true })
            : JobResult.Fail($"VM '{input.Name}' is not running (state: {state ?? "not found"}).");
    }
}

/// <summary>Live migration is not implemented in v1: always a failed result.</summary>
internal sealed class VmMigrateHandler : VirtJobHandlerBase
{
    public VmMigrateHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.vm.migrate";

    protected override Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct) =>
        Task.FromResult(JobResult.Fail("virt.vm.migrate is not implemented in v1."));
}
