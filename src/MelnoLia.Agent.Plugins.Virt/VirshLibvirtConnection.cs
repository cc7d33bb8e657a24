/*
 * Runs each libvirt operation as a separate virsh process against one fixed connection URI,
 * placing "-c <uri>" before every argument list. Define, start, shutdown, destroy, undefine and
 * list throw InvalidOperationException on a non-zero exit, and the message includes stderr. The
 * state and UUID queries return null on failure or on empty output instead. BuildSeedIsoAsync does
 * not use virsh: it writes the three cloud-init files next to the target ISO and runs
 * cloud-localds. Process output is passed to progress only when a progress sink is supplied.
 */
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Wrapper that shells out to the <c>virsh</c> CLI. XML definitions are fed via stdin
/// (<c>virsh define /dev/stdin</c>) to avoid temp-file management. stdout/stderr are surfaced through
/// the supplied <see cref="IProgress{T}"/> as <c>"stdout:"</c> / <c>"stderr:"</c> prefixed lines.
/// </summary>
internal sealed class VirshLibvirtConnection : ILibvirtConnection
{
    private readonly IProcessRunner _runner;

    public string ConnectUri { get; }

    public VirshLibvirtConnection(IProcessRunner runner, string connectUri)
    {
        _runner = runner;
        ConnectUri = connectUri;
    }

    private List<string> Base(params string[] subcommand)
    {
        var args = new List<string> { "-c", ConnectUri };
        args.AddRange(subcommand);
        return args;
    }

    private async Task<ProcessRunResult> RunAsync(
        List<string> args,
        IProgress<string>? progress,
        string? stdin,
        CancellationToken ct)
    {
        // When progress is null the output callbacks are null, so query output is captured but not
        // reported line by line.
        return await _runner.RunAsync(
            new ProcessRunRequest(
                FileName: "virsh",
                Arguments: args,
                StandardInput: stdin,
                OnStdout: progress is null ? null : line => progress.Report("stdout:" + line),
                OnStderr: progress is null ? null : line => progress.Report("stderr:" + line)),
            ct).ConfigureAwait(false);
    }

    public async Task DefineAsync(string domainXml, IProgress<string> progress, CancellationToken ct)
    {
        // The domain XML goes to virsh on standard input and is read through /dev/stdin, so no
        // file is written for it.
        var result = await RunAsync(Base("define", "/dev/stdin"), progress, domainXml, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"virsh define failed (exit {result.ExitCode}): {result.Stderr}");
        }
    }

    public async Task StartAsync(string name, IProgress<string> progress, CancellationToken ct)
    {
        var result = await RunAsync(Base("start", name), progress, null, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"virsh start failed (exit {result.ExitCode}): {result.Stderr}");
        }
    }

    public async Task ShutdownAsync(string name, IProgress<string> progress, CancellationToken ct)
    {
        // This is a graceful shutdown request. DestroyAsync is the forced stop.
        var result = await RunAsync(Base("shutdown", name), progress, null, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"virsh shutdown failed (exit {result.ExitCode}): {result.Stderr}");
        }
    }

    public async Task DestroyAsync(string name, IProgress<string> progress, CancellationToken ct)
    {
        var result = await RunAsync(Base("destroy", name), progress, null, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"virsh destroy failed (exit {result.ExitCode}): {result.Stderr}");
        }
    }

    public async Task UndefineAsync(string name, IProgress<string> progress, CancellationToken ct)
    {
        // --nvram also removes the domain's NVRAM file if it has one, along with the definition.
        var result = await RunAsync(Base("undefine", name, "--nvram"), progress, null, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"virsh undefine failed (exit {result.ExitCode}): {result.Stderr}");
        }
    }

    public async Task<string?> GetStateAsync(string name, CancellationToken ct)
    {
        var result = await RunAsync(Base("domstate", name), null, null, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return null;
        }

        // The output is trimmed, so "running\n" becomes "running". A failed run and empty output
        // both give null, so the caller cannot tell a missing domain from a failed virsh call.
        var state = result.Stdout.Trim();
        return string.IsNullOrEmpty(state) ? null : state;
    }

    public async Task<string?> GetDomainUuidAsync(string name, CancellationToken ct)
    {
        var result = await RunAsync(Base("domuuid", name), null, null, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return null;
        }

        var uuid = result.Stdout.Trim();
        return string.IsNullOrEmpty(uuid) ? null : uuid;
    }

    public async Task<IReadOnlyList<string>> ListDefinedAsync(CancellationToken ct)
    {
        var result = await RunAsync(Base("list", "--all", "--name"), null, null, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"virsh list failed (exit {result.ExitCode}): {result.Stderr}");
        }

        // virsh prints one name per line. Blank lines are dropped and entries are trimmed, so a
        // host with no domains yields an empty list.
        return result.Stdout.Split(
            new[] { '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public async Task BuildSeedIsoAsync(
        string seedIsoPath,
        string metaData,
        string userData,
        string networkConfig,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // cloud-localds is the standard cloud-init seed builder: it takes user-data, meta-data, and an
        // optional --network-config payload and writes a NoCloud iso. Write the meta-data/user-data/
        // network-config to temp files alongside the output iso, then build with cloud-localds.
        var dir = Path.GetDirectoryName(seedIsoPath)!;
        // The input files have fixed names in the ISO's directory, so each call overwrites the
        // files left there by the previous call for that directory.
        Directory.CreateDirectory(dir);
        var metaPath = Path.Combine(dir, "meta-data");
        var userPath = Path.Combine(dir, "user-data");
        var netPath = Path.Combine(dir, "network-config");
        await File.WriteAllTextAsync(metaPath, metaData, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(userPath, userData, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(netPath, networkConfig, ct).ConfigureAwait(false);

        // cloud-localds takes positional arguments in the order output ISO, user-data, meta-data,
        // followed by the network-config option.
        var args = new List<string>
        {
            seedIsoPath,
            userPath,
            metaPath,
            "--network-config", netPath,
        };

        // Unlike the virsh calls, this always reports its output, so progress must not be null
        // here.
        var result = await _runner.RunAsync(
            new ProcessRunRequest(
                FileName: "cloud-localds",
                Arguments: args,
                OnStdout: line => progress.Report("stdout:" + line),
                OnStderr: line => progress.Report("stderr:" + line)),
            ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"cloud-localds failed (exit {result.ExitCode}): {result.Stderr}");
        }
    }
}
