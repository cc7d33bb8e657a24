using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// Default restart scheduling: while jobs are running, let them finish (bounded wait); then
/// exit via the host lifetime so the process supervisor (systemd/Windows service) starts the
/// freshly swapped version.
/// </summary>
public sealed class AgentRestartScheduler : IAgentRestartScheduler
{
    // Upper bound on how long a restart waits for running jobs to finish.
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(2);

    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<AgentRestartScheduler> _logger;
    private readonly IActiveJobCounter? _jobs;
    private readonly TimeProvider _time;
    private readonly TimeSpan _poll;
    /// <summary>
    /// 0 = no restart pending, 1 = pending. It is never reset, so only the first request in a
    /// process takes effect.
    /// </summary>
    private int _pending;

    public AgentRestartScheduler(
        IHostApplicationLifetime lifetime,
        ILogger<AgentRestartScheduler> logger,
        IActiveJobCounter? jobs = null,
        TimeProvider? time = null,
        TimeSpan? pollInterval = null)
    {
        _lifetime = lifetime;
        _logger = logger;
        _jobs = jobs;
        _time = time ?? TimeProvider.System;
        _poll = pollInterval ?? TimeSpan.FromSeconds(2);
    }

    public bool RequestRestart(string reason)
    {
        // Later calls return false without scheduling anything.
        if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0) return false;

        _logger.LogWarning("[restart] agent restart requested: {Reason}", reason);
        // Runs in the background so the caller is not blocked while jobs drain.
        _ = Task.Run(async () =>
        {
            var deadline = _time.GetUtcNow() + MaxWait;
            // Without a job counter there is no wait. Otherwise it polls, every 2 s by default,
            // until no jobs run or two minutes pass, then stops even if jobs remain.
            while ((_jobs?.Count ?? 0) > 0 && _time.GetUtcNow() < deadline)
                await Task.Delay(_poll).ConfigureAwait(false);
            _logger.LogWarning(
                "[restart] stopping for restart ({Reason})", reason);
            // Stopping the host ends the process; the service supervisor is relied on to start it
            // again.
            _lifetime.StopApplication();
        });
        return true;
    }

    /// <summary>True when a loaded version differs from the installed version.</summary>
    public static bool NeedsRestart(string? installedVersion,
        IReadOnlyDictionary<string, string>? loadedVersions)
    {
        // False when nothing is loaded, and also when the installed version is missing or
        // unparsable.
        if (loadedVersions is null || loadedVersions.Count == 0) return false;
        var want = Norm(installedVersion);
        return want is not null && loadedVersions.Values.Any(v =>
        {
            var loaded = Norm(v);
            // Unparsable loaded versions are ignored and never trigger a restart.
            return loaded is not null && loaded != want;
        });
    }

    private static Version? Norm(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        // Strip prerelease/metadata ("0.5.42-rc1+sha" → "0.5.42")
        var core = v.Split(['+', '-'])[0];
        // A single component gets ".0"; missing build/revision become 0 ("0.5.40" → 0.5.40.0)
        return Version.TryParse(core.Contains('.') ? core : core + ".0", out var parsed)
            ? new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision))
            : null;
    }
}
