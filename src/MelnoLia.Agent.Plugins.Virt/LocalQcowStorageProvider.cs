using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Local/copy-on-write qcow2 guest disks. Each guest gets its own writable layer
/// (<c>qemu-img create -f qcow2 -b &lt;baseImage.qcow2&gt; -F qcow2 &lt;overlay.qcow2&gt; &lt;N&gt;G</c>)
/// so two guests cloned from the same base image don't collide. Whole-volume semantics: each guest
/// owns its own overlay; the base image in <c>&lt;DataDirectory&gt;/base</c> is shared and left intact.
/// </summary>
internal sealed class LocalQcowStorageProvider : IGuestStorageProvider
{
    private readonly IProcessRunner _runner;
    private readonly string _baseImageDir;
    private readonly string _diskDir;

    /// <param name="runner">Process runner for the <c>qemu-img</c> + <c>rm</c> calls.</param>
    /// <param name="baseImageDir">Immutable base-image directory: <c>&lt;DataDirectory&gt;/base</c>.</param>
    /// <param name="diskDir">Per-guest overlay directory: <c>&lt;DataDirectory&gt;/disks</c>.</param>
    public LocalQcowStorageProvider(IProcessRunner runner, string baseImageDir, string diskDir)
    {
        _runner = runner;
        _baseImageDir = baseImageDir;
        _diskDir = diskDir;
    }

    public string Name => "local";

    /// <summary>
    /// Creates a copy-on-write overlay <c>&lt;diskDir&gt;/&lt;StorageHandle&gt;.qcow2</c> backed by the
    /// immutable base image <c>&lt;baseImageDir&gt;/&lt;ImageOrTemplate&gt;.qcow2</c> at <c>DiskGib</c>.
    /// Throws <see cref="InvalidOperationException"/> on a non-zero <c>qemu-img</c> exit with its stderr.
    /// </summary>
    public async Task<VolumeHandle> EnsureGuestDiskAsync(VmCreateInput input, CancellationToken cancellationToken)
    {
        var source = $"{_baseImageDir}/{input.ImageOrTemplate}.qcow2";
        var overlayPath = $"{_diskDir}/{input.StorageHandle}.qcow2";
        // Both paths are resolved and checked before qemu-img runs. An image name or storage
        // handle containing ".." therefore throws instead of reading or writing outside its
        // directory.
        EnsureWithin(_baseImageDir, source);
        EnsureWithin(_diskDir, overlayPath);
        var args = new List<string>
        {
            "create", "-f", "qcow2", "-b", source, "-F", "qcow2", overlayPath, $"{input.DiskGib}G",
        };
        var result = await _runner.RunAsync(
            new ProcessRunRequest("qemu-img", args), cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"qemu-img create failed (exit {result.ExitCode}): {result.Stderr}");
        }

        // false marks a file disk, so DomainXmlBuilder renders <source file=...> for it.
        return new VolumeHandle(Name, input.StorageHandle, overlayPath, false);
    }

    private static void EnsureWithin(string baseDir, string path)
    {
        // The trailing separator stops "/data/disks" from accepting "/data/disks2/x". The
        // comparison is ordinal, so case must match.
        var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Path '{path}' is outside '{baseDir}'.");
        }
    }

    /// <summary>
    /// Removes the guest's per-guest qcow2 overlay via <c>rm -f</c>. The shared base image is never
    /// touched. Throws <see cref="InvalidOperationException"/> on a non-zero exit with stderr.
    /// </summary>
    public async Task RemoveGuestDiskAsync(VolumeHandle handle, CancellationToken cancellationToken)
    {
        // rm -f exits 0 when the file is already gone, so removing the same disk twice does not
        // throw.
        var result = await _runner.RunAsync(
            new ProcessRunRequest("rm", new[] { "-f", handle.ResolvedPath }), cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"rm disk failed (exit {result.ExitCode}): {result.Stderr}");
        }
    }
}
