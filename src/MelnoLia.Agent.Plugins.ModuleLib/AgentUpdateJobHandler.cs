using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Plugins.ModuleLib;

/// <summary>
/// <c>agent.update</c> capability - this plugin's trigger for agent self-update.
/// <list type="bullet">
///   <item>dispatch body <c>{"version":"0.6.41"}</c> → validate the exact version;</item>
///   <item>wait (bounded) for in-flight jobs to drain, then write the helper's request file
///         (temp + atomic move) naming that version, plus this request's id;</item>
///   <item>this handler only TRIGGERS; the root helper does the actual update.</item>
/// </list>
/// Never self-updates to the running version (cheap no-op).
/// </summary>
public sealed partial class AgentUpdateJobHandler : IJobHandler
{
    public const string Capability = "agent.update";
    // write the request only after every owned job drains (bounded by
    // this), so the restart that follows does not cut a running job short.
    private static readonly TimeSpan DefaultMaxIdleWait = TimeSpan.FromMinutes(2);

    private readonly AgentUpdatePaths _paths;
    private readonly Func<string> _runningVersion;
    private readonly IActiveJobCounter? _jobs;
    private readonly TimeProvider _time;
    private readonly ILogger<AgentUpdateJobHandler> _logger;
    private readonly TimeSpan _maxIdleWait;
    private readonly TimeSpan _poll;

    public AgentUpdateJobHandler(
        AgentUpdatePaths paths, Func<string> runningVersion,
        IActiveJobCounter? jobs, TimeProvider time,
        ILogger<AgentUpdateJobHandler> logger,
        TimeSpan? maxIdleWait = null, TimeSpan? pollInterval = null)
    {
        _paths = paths;
        _runningVersion = runningVersion;
        _jobs = jobs;
        // A null TimeProvider falls back to the system clock, so the deadline and the request
        // timestamp still have a time source.
        _time = time ?? TimeProvider.System;
        _logger = logger;
        _maxIdleWait = maxIdleWait ?? DefaultMaxIdleWait;
        _poll = pollInterval ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Completion handle for the detached handoff (the job reports Ok before
    /// the request file is written).
    /// </summary>
    public Task PendingWrite { get; private set; } = Task.CompletedTask;

    public string CapabilityId => Capability;

    public Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // STRICT validation BEFORE anything privileged happens:
        // a sloppy dispatched version string must not reach a root-read
        // file at all.
        string? version;
        try
        {
            // A body that is not an object, has no "version" property or holds a non-string there
            // throws one of the caught exceptions. All of these end up as the same "invalid
            // version" failure.
            using var doc = JsonDocument.Parse(envelope.Body);
            version = doc.RootElement.GetProperty("version").GetString();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            version = null;
        }
        // The request contract: an exact dotted numeric version.
        if (version is null || !VersionPattern().IsMatch(version))
        {
            return Task.FromResult(JobResult.Fail(
                "invalid version '" + version + "'"));
        }
        if (Same(version, _runningVersion()))
        {
            return Task.FromResult(JobResult.Ok("already running " + version));
        }

        // Ack NOW; the handoff drains jobs THEN publishes (see PendingWrite docs).
        var requestId = envelope.JobId;
        // The task captures version and requestId. The job has already reported Ok, so anything
        // that fails after this point only surfaces through PendingWrite.
        PendingWrite = Task.Run(async () =>
        {
            var deadline = _time.GetUtcNow() + _maxIdleWait;
            // With no job counter the count reads as zero and the request is written at once. Once
            // the deadline passes, it is written even if jobs are still running.
            while ((_jobs?.Count ?? 0) > 0 && _time.GetUtcNow() < deadline)
                await Task.Delay(_poll).ConfigureAwait(false);
            // The "O" round-trip format keeps the UTC offset and sub-second precision in the
            // timestamp.
            var json = JsonSerializer.Serialize(new UpdateRequest(version, requestId, _time.GetUtcNow().ToString("O")));
            // Writing to a sibling temp file and then moving it means the helper never reads a
            // half-written request. A newer request replaces an older one that is still pending.
            var tmp = _paths.RequestFile + ".tmp";
            await File.WriteAllTextAsync(tmp, json).ConfigureAwait(false);
            File.Move(tmp, _paths.RequestFile, overwrite: true);
            _logger.LogWarning("[self-update] requested melnolia-agent {Version} (request {RequestId})", version, requestId);
        });
        return Task.FromResult(JobResult.Ok($"update to {version} requested"));
    }

    /// <summary>
    /// Exact dotted numeric version: two to four dot-separated groups of digits.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9]+(\\.[0-9]+){1,3}$")]
    private static partial System.Text.RegularExpressions.Regex VersionPattern();

    private static bool Same(string a, string b)
    {
        static long[] Components(string v)
        {
            // CORE only: a prerelease/build suffix like "-release.3" must
            // not survive into a dotted number where it reads as a 4th
            // component ("1.0.1-release.3" would pass the 4-part shape).
            // Numeric version identity ignores suffix text.
            var core = v.Split(['+', '-'])[0];
            // A group that does not parse counts as 0, so "1.x" compares as "1.0".
            return core.Split('.').Select(t => long.TryParse(t, out var n) ? n : 0L).ToArray();
        }
        var va = Components(a);
        var vb = Components(b);
        for (var i = 0; i < Math.Max(va.Length, vb.Length); i++)
            if ((i < va.Length ? va[i] : 0) != (i < vb.Length ? vb[i] : 0))
                return false;
        return true;
    }
}
