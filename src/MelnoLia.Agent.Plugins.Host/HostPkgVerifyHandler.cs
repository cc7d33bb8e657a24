/*
 * Serves host.pkg.verify jobs by reading a package list and asking
 * HostPackageRunner.IsInstalledAsync about each name in turn. Only the package status is read. A
 * held package also passes, because the check looks for "ok installed" in the dpkg status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// Read-only check. It succeeds only when every listed package reports "install ok installed".
/// </summary>
internal sealed class HostPkgVerifyHandler : HostHandlerBase
{
    private sealed class VerifyInput
    {
        [JsonPropertyName("packages")] public string[] Packages { get; set; } = Array.Empty<string>();
    }

    private readonly IProcessRunner _runner;

    public HostPkgVerifyHandler(IProcessRunner runner) => _runner = runner;

    public override string CapabilityId => "host.pkg.verify";

    public override async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<VerifyInput>(envelope.Body);
            if (input.Packages is null || input.Packages.Length == 0)
            {
                // Both a missing and an empty "packages" list fail here, before any dpkg-query
                // runs.
                return JobResult.Fail("packages required");
            }

            var missing = new List<string>();
            // Every package is checked before returning, so the failure message names all missing
            // ones, not just the first.
            foreach (var pkg in input.Packages)
            {
                // Each check is a separate dpkg-query run, awaited one after another.
                if (!await HostPackageRunner.IsInstalledAsync(_runner, pkg, cancellationToken).ConfigureAwait(false))
                {
                    missing.Add(pkg);
                }
            }
            if (missing.Count > 0)
            {
                return JobResult.Fail($"not installed: {string.Join(", ", missing)}");
            }
            // The result echoes the requested names in input order, duplicates included.
            return Json(new { verified = input.Packages });
        }
        catch (Exception ex)
        {
            // Any exception from deserialization or the process runner becomes a failed result
            // carrying its message.
            return JobResult.Fail(ex.Message);
        }
    }
}
