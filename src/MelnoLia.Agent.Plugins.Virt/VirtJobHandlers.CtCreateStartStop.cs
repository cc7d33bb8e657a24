/*
 * Handlers that create, start and stop LXC containers through the LXC libvirt connection in
 * VirtDeps. Each one deserializes its own input type from the job envelope, calls the connection,
 * and returns a small JSON result. Failures from virsh reach the caller as exceptions thrown by
 * the connection. Create runs its steps in a fixed order: check and create the rootfs directory,
 * build the interface and domain XML, define, start, then look up the UUID.
 */
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Virt;

internal sealed class CtCreateHandler : VirtJobHandlerBase
{
    public CtCreateHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.ct.create";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<VmCreateInput>(envelope);

        // LXC container rootfs.
        var rootfsPath = Path.Combine(Deps.CtRootDir, input.Name, "rootfs");
        // The rootfs must resolve inside the container root. For example, with CtRootDir
        // "/data/ct" and Name "../x", the path resolves to "/data/x/rootfs", which lacks the
        // "/data/ct/" prefix, so the handler throws before creating any directory.
        var ctRoot = Path.GetFullPath(Deps.CtRootDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(rootfsPath).StartsWith(ctRoot, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Container rootfs path '{rootfsPath}' is outside '{Deps.CtRootDir}'.");
        }

        // Creates the rootfs directory if it is missing and leaves existing contents alone.
        Directory.CreateDirectory(rootfsPath);
        progress.Report("info:defining LXC container " + input.Name);

        var interfaceXml = Deps.Network.BuildInterfaceXml(input.Network);
        var ctXml = LxcConfigBuilder.Build(input, rootfsPath, interfaceXml);

        // The container is defined before it is started, because start refers to a domain that is
        // already defined.
        await Deps.CtConnection.DefineAsync(ctXml, progress, ct).ConfigureAwait(false);
        progress.Report("info:starting LXC container " + input.Name);
        await Deps.CtConnection.StartAsync(input.Name, progress, ct).ConfigureAwait(false);

        // The UUID may be null if the lookup fails, and the result still returns with a null uuid.
        var uuid = await Deps.CtConnection.GetDomainUuidAsync(input.Name, ct).ConfigureAwait(false);
        var address = VmCreateHandler.ExtractIp(input.Network.IpCidr);
        return Json(new { name = input.Name, uuid, address, nodeName = Environment.MachineName });
    }
}

internal sealed class CtStartHandler : VirtJobHandlerBase
{
    public CtStartHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.ct.start";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<NameInput>(envelope);
        await Deps.CtConnection.StartAsync(input.Name, progress, ct).ConfigureAwait(false);
        // started is always true here, because a failed start throws before this line.
        return Json(new { name = input.Name, started = true });
    }
}

internal sealed class CtStopHandler : VirtJobHandlerBase
{
    public CtStopHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.ct.stop";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<StopInput>(envelope);
        // Force uses destroy for an immediate stop, and otherwise a graceful shutdown request is
        // sent. stopped=true reports only that the chosen virsh call succeeded.
        if (input.Force)
        {
            await Deps.CtConnection.DestroyAsync(input.Name, progress, ct).ConfigureAwait(false);
        }
        else
        {
            await Deps.CtConnection.ShutdownAsync(input.Name, progress, ct).ConfigureAwait(false);
        }

        return Json(new { name = input.Name, stopped = true, force = input.Force });
    }
}
