/*
 * Installs apt packages for the host.pkg.install capability. Each requested package is first
 * checked with HostPackageRunner.IsInstalledAsync. Only the missing ones go to a single apt-get
 * install, which apt-get update may precede. Output lines are forwarded to progress with stdout:,
 * stderr: or info: prefixes. The JSON result lists both the newly installed and the already
 * present packages. Any exception, including a body that fails to deserialize, becomes a failed
 * JobResult carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Host;

internal sealed class HostPkgInstallHandler : HostHandlerBase
{
    private sealed class InstallInput
    {
        /// <summary>
        /// Defaults to an empty array, but a JSON null still arrives as null, which is why the
        /// handler checks for both.
        /// </summary>
        [JsonPropertyName("packages")] public string[] Packages { get; set; } = Array.Empty<string>();
        [JsonPropertyName("updateCache")] public bool? UpdateCache { get; set; }
    }

    private readonly IProcessRunner _runner;

    public HostPkgInstallHandler(IProcessRunner runner) => _runner = runner;

    public override string CapabilityId => "host.pkg.install";

    public override async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<InstallInput>(envelope.Body);
            if (input.Packages is null || input.Packages.Length == 0)
            {
                return JobResult.Fail("packages required");
            }

            // Idempotency per-package: skip already-installed.
            var toInstall = new List<string>();
            var alreadyInstalled = new List<string>();
            // Checks run one at a time, with one dpkg-query process per package. A name repeated
            // in the list is checked and listed again.
            foreach (var pkg in input.Packages)
            {
                if (await HostPackageRunner.IsInstalledAsync(_runner, pkg, cancellationToken).ConfigureAwait(false))
                {
                    alreadyInstalled.Add(pkg);
                }
                else
                {
                    toInstall.Add(pkg);
                }
            }
            if (toInstall.Count == 0)
            {
                // For example, with packages ["curl","git"] both present, this reports "all 2
                // packages already installed". It returns an empty installed list without running
                // apt-get at all, not even update.
                progress.Report($"info:all {input.Packages.Length} packages already installed");
                return Json(new { installed = Array.Empty<string>(), alreadyInstalled });
            }

            // A missing updateCache is null and counts as true; only an explicit false skips the
            // update.
            if (input.UpdateCache != false)
            {
                progress.Report($"info:apt-get update");
                var update = await _runner.RunAsync(new ProcessRunRequest(
                    FileName: "apt-get",
                    Arguments: new[] { "update" },
                    WorkingDirectory: null,
                    Environment: HostPackageRunner.NoninteractiveEnv,
                    StandardInput: null,
                    Timeout: null,
                    OnStdout: l => progress.Report($"stdout:{l}"),
                    OnStderr: l => progress.Report($"stderr:{l}")), cancellationToken).ConfigureAwait(false);
                if (!update.Success)
                {
                    // A failed update stops the job before any install is tried.
                    return JobResult.Fail($"apt-get update failed (exit {update.ExitCode}): {update.Stderr}");
                }
            }

            progress.Report($"info:apt-get install -y {string.Join(' ', toInstall)}");
            // All missing packages go to a single apt-get call, so a failure leaves none of them
            // reported as installed.
            // "--" ends apt's options, so every name is taken as a package.
            var args = new List<string> { "install", "-y", "--" };
            args.AddRange(toInstall);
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
                return JobResult.Fail($"apt-get install failed (exit {result.ExitCode}): {result.Stderr}");
            }
            // installed holds only the packages given to apt-get, not any that apt pulled in as
            // dependencies.
            return Json(new { installed = toInstall, alreadyInstalled });
        }
        catch (Exception ex)
        {
            return JobResult.Fail(ex.Message);
        }
    }
}
