using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Core.HostDetection;

/// <summary>
/// Static scan for the known host-resident services (openssh-server with ssh.service, nginx with
/// nginx.service): whether each package is installed (<c>dpkg-query</c>) and whether its systemd
/// unit exists and is active (<c>systemctl show</c>). A tool that is missing or fails reads as
/// "not installed" / "no unit"; the scan itself never throws for that.
/// </summary>
public sealed class HostServiceDetector
{
    private static readonly (string Package, string Unit)[] KnownServices =
    [
        ("openssh-server", "ssh.service"),
        ("nginx", "nginx.service"),
    ];

    private readonly IProcessRunner _runner;
    private readonly ILogger<HostServiceDetector>? _logger;

    public HostServiceDetector(IProcessRunner? runner = null, ILogger<HostServiceDetector>? logger = null)
    {
        _runner = runner ?? new ProcessRunner();
        _logger = logger;
    }

    /// <summary>One entry per known host service, installed or not.</summary>
    public async Task<IReadOnlyList<DetectedHostService>> DetectAsync(CancellationToken ct)
    {
        var found = new List<DetectedHostService>(KnownServices.Length);
        foreach (var (package, unit) in KnownServices)
        {
            // ${db:Status-Abbrev} is e.g. "ii "; the second letter 'i' means installed.
            var status = await _runner.TryRunAsync("dpkg-query", ["-W", "-f=${db:Status-Abbrev}", package], _logger, ct).ConfigureAwait(false);
            var installed = status is { Success: true, Stdout.Length: >= 2 } && status.Stdout[1] == 'i';

            var show = await _runner.TryRunAsync("systemctl", ["show", "-p", "LoadState", "-p", "ActiveState", unit], _logger, ct).ConfigureAwait(false);
            var props = (show is { Success: true } ? show.Stdout : string.Empty)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(l => l.Split('=', 2))
                .Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0], kv => kv[1]);
            var hasUnit = props.TryGetValue("LoadState", out var load) && load != "not-found";
            var active = hasUnit && props.TryGetValue("ActiveState", out var state) && state == "active";

            found.Add(new DetectedHostService(package, installed, hasUnit ? unit : null, active));
        }

        return found;
    }
}
