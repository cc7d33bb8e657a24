/*
 * Job handlers for LXC containers (delete, status, verify and migrate), each working on the
 * container connection from the shared VirtDeps. Each reads its body through the base class's
 * Deserialize, and the base turns a thrown error into a failed result. Delete destroys, then
 * undefines, then optionally removes the rootfs. Status and verify both read GetStateAsync and
 * treat a null state as a container that was not found.
 */
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Destroys the container when it runs, undefines it, and with <c>removeStorage</c> removes its
/// rootfs folder (within <c>CtRootDir</c>, as <see cref="CtCreateHandler"/> guards it).
/// </summary>
internal sealed class CtDeleteHandler : VirtJobHandlerBase
{
    private sealed record DeleteInput(string Name, bool RemoveStorage = false);

    public CtDeleteHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.ct.delete";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<DeleteInput>(envelope);
        // For CtRootDir /var/ct and Name web this is /var/ct/web/rootfs; a Name of ../x gives
        // /var/x/rootfs once resolved, which Within rejects.
        var rootfsPath = Path.Combine(Deps.CtRootDir, input.Name, "rootfs");
        if (input.RemoveStorage)
        {
            // The guard runs before destroy and undefine, so a bad path fails the job while the
            // container is still untouched; its return value is unused because rootfsPath stays as
            // built.
            Within(Deps.CtRootDir, rootfsPath, "Container rootfs");
        }

        // Only a running container is destroyed first; any other state, including null, goes
        // straight to undefine.
        if (await Deps.CtConnection.GetStateAsync(input.Name, ct).ConfigureAwait(false) == "running")
        {
            progress.Report("info:destroying LXC container " + input.Name);
            await Deps.CtConnection.DestroyAsync(input.Name, progress, ct).ConfigureAwait(false);
        }

        progress.Report("info:undefining LXC container " + input.Name);
        await Deps.CtConnection.UndefineAsync(input.Name, progress, ct).ConfigureAwait(false);

        // A missing folder is skipped, yet storageRemoved still echoes the request rather than
        // whether anything was deleted.
        if (input.RemoveStorage && Directory.Exists(rootfsPath))
        {
            progress.Report("info:removing rootfs " + rootfsPath);
            Directory.Delete(rootfsPath, recursive: true);
        }

        return Json(new { name = input.Name, deleted = true, storageRemoved = input.RemoveStorage });
    }
}

/// <summary>Reports an LXC container's libvirt state; an unknown container fails.</summary>
internal sealed class CtStatusHandler : VirtJobHandlerBase
{
    public CtStatusHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.ct.status";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<NameInput>(envelope);
        // An unknown container throws here, and the base class turns that into a failed result
        // with this message.
        var state = await Deps.CtConnection.GetStateAsync(input.Name, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Container '{input.Name}' not found on {Deps.CtConnection.ConnectUri}.");
        return Json(new { name = input.Name, state });
    }
}

/// <summary>Succeeds only while the LXC container is running.</summary>
internal sealed class CtVerifyHandler : VirtJobHandlerBase
{
    public CtVerifyHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.ct.verify";

    protected override async Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct)
    {
        var input = Deserialize<NameInput>(envelope);
        var state = await Deps.CtConnection.GetStateAsync(input.Name, ct).ConfigureAwait(false);
        // Any state other than exactly "running" fails, with a null state shown as "not found".
        return state == "running"
            ? Json(new { name = input.Name, state, running = true })
            : JobResult.Fail($"Container '{input.Name}' is not running (state: {state ?? "not found"}).");
    }
}

/// <summary>Container migration is not implemented in v1: always a failed result.</summary>
internal sealed class CtMigrateHandler : VirtJobHandlerBase
{
    public CtMigrateHandler(VirtDeps deps) : base(deps) { }

    public override string CapabilityId => "virt.ct.migrate";

    protected override Task<JobResult> ExecuteCoreAsync(
        JobEnvelope envelope, IProgress<string> progress, CancellationToken ct) =>
        Task.FromResult(JobResult.Fail("virt.ct.migrate is not implemented in v1."));
}
