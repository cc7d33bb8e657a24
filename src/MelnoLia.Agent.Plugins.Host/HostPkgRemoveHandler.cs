/*
 * Removes or purges apt packages for the host.pkg.remove capability with one apt-get call,
 * forwarding its output to progress. Unlike install, it does not first check which packages are
 * present, so every requested name goes to apt-get. A failed apt-get run or any thrown exception
 * becomes a failed JobResult.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Host;

internal sealed class HostPkgRemoveHandler : HostHandlerBase
{
    private sealed class RemoveInput
    {
        [JsonPropertyName("packages")] public string[] Packages { get; set; } = Array.Empty<string>();
        [JsonPropertyName("purge")] public bool? Purge { get; set; }
    }

    private readonly IProcessRunner _runner;

    public HostPkgRemoveHandler(IProcessRunner runner) => _runner = runner;

    public override string CapabilityId => "host.pkg.remove";

    public override async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<RemoveInput>(envelope.Body);
            if (input.Packages is null || input.Packages.Length == 0)
            {
                return JobResult.Fail("packages required");
            }
            // Only an explicit purge: true purges, which also drops configuration files. A null or
            // false value runs a plain remove.
            var verb = input.Purge == true ? "purge" : "remove";
            progress.Report($"info:apt-get {verb} -y {string.Join(' ', input.Packages)}");
            // "--" ends apt's options, so every name is taken as a package.
            var args = new List<string> { verb, "-y", "--" };
            args.AddRange(input.Packages);
            var result = await _runner.RunAsync(new ProcessRunRequest(
                FileName: "apt-get",
                Arguments: args,
                WorkingDirectory: null,
                Environment: HostPackageRunner.NoninteractiveEnv,
                StandardInput: null,
                Timeout: null,
                OnStdout: l => progress.Report($"stdout:{l}"),
                OnStderr: l => progress.Report($"stderr:{l}")), cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                return JobResult.Fail($"apt-get {verb} failed (exit {result.ExitCode}): {result.Stderr}");
            }
            // removed echoes the requested names as given, whether or not each one was installed
            // beforehand.
            return Json(new { removed = input.Packages, purged = input.Purge == true });
        }
        catch (Exception ex)
        {
            return JobResult.Fail(ex.Message);
        }
    }
}
