using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Hub.Dispatch;

/// <summary>
/// Walks a dispatched multi-step job payload sequentially through the
/// existing <see cref="PluginRegistry"/> handlers and reports per-step
/// status back to Core via the connected <see cref="HubConnection"/>.
///
/// <para>
/// Each <see cref="DispatchStep"/> has a <c>CapabilityId</c>; the handler
/// for a step is looked up in the registry by that id.
/// </para>
///
/// <para>
/// Per step:
///   1. <c>InvokeAsync("JobLogAsync", ...)</c> with a "step started" line and
///      <c>InvokeAsync("JobProgressAsync", ...)</c> with the overall percent
///   2. find handler; if missing fail the step immediately
///   3. drive the handler with a <see cref="StepProgressAdapter"/> whose
///      <see cref="IProgress{T}"/> pipe forwards lines to
///      <c>InvokeAsync("JobLogAsync", ...)</c>, and which emits a
///      <c>InvokeAsync("JobProgressAsync", ...)</c> keepalive whenever the
///      step has been quiet for
///      <see cref="AgentHubOptions.StepKeepaliveInterval"/>
///   4. <c>InvokeAsync("JobStepCompletedAsync", jobId, stepId, status, message)</c>
///      (fail-fast: a failed step marks every subsequent step Skipped)
///   5. after the last step, <c>InvokeAsync("JobCompletedAsync", jobId, success, error)</c>
/// </para>
///
/// <para>
/// Concurrency: bounded by
/// <see cref="AgentHubOptions.MaxParallelJobs"/>. Excess jobs wait on
/// the semaphore.
/// </para>
/// </summary>
public sealed class JobDispatcher
{
    /// <summary>
    /// These values are sent as plain ints in JobStepCompletedAsync, so renumbering them changes
    /// what the hub receives.
    /// </summary>
    private const int StatusSucceeded = 2;
    private const int StatusFailed = 3;
    private const int StatusSkipped = 4;
    private const int StatusVerifyFailed = 5;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when the dispatch
    /// payload is read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly PluginRegistry _registry;
    private readonly JobRunRegistry _runs;
    private readonly AgentHubOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<JobDispatcher> _logger;
    private readonly SemaphoreSlim _gate;

    public JobDispatcher(
        PluginRegistry registry,
        JobRunRegistry runs,
        Microsoft.Extensions.Options.IOptions<AgentHubOptions> options,
        ILogger<JobDispatcher> logger,
        TimeProvider? time = null)
    {
        _registry = registry;
        _runs = runs;
        _options = options.Value;
        _time = time ?? TimeProvider.System;
        _logger = logger;
        // A zero or negative MaxParallelJobs still admits one job at a time. For example, 0
        // becomes 1 and 4 stays 4.
        var max = Math.Max(1, _options.MaxParallelJobs);
        _gate = new SemaphoreSlim(max, max);
    }

    /// <summary>
    /// Fire-and-forget entry point — the SignalR <c>ExecuteJob</c>
    /// handler returns immediately so the SignalR pump isn't blocked
    /// for the duration of a multi-step job, while the work itself
    /// runs on a worker task.
    ///
    /// <para>
    /// Also routes <c>control.cancel</c> dispatches to the running job's
    /// <see cref="CancellationTokenSource"/> via
    /// <see cref="JobRunRegistry.Cancel(Guid)"/>.
    /// </para>
    /// </summary>
    public Task ExecuteJobAsync(
        HubConnection connection,
        Guid jobId,
        string capabilityId,
        string payloadJson,
        CancellationToken hostStopping)
    {
        // The cancel check runs before admission, so a control.cancel dispatch never takes a
        // registry entry or a gate slot. Its jobId names the job to cancel.
        if (string.Equals(capabilityId, "control.cancel", StringComparison.OrdinalIgnoreCase))
        {
            var cancelled = _runs.Cancel(jobId);
            _logger.LogInformation(
                "control.cancel received for job {JobId} — {Outcome}",
                jobId,
                cancelled ? "cancelled in-flight run" : "no in-flight run (no-op)");
            return Task.CompletedTask;
        }

        // Atomic, race-free admission. `TryAdd` is the source of
        // truth for "has this jobId been seen before" — concurrent
        // duplicate ExecuteJob deliveries collapse to exactly one
        // worker task. Pre-registering synchronously also means a
        // `control.cancel` dispatch that arrives before the worker
        // starts still finds the run.
        var run = new JobRun(jobId, hostStopping);
        // Only ids still in the registry are rejected. The worker's finally removes the entry, so
        // after that the same id is admitted again.
        if (!_runs.TryAdd(jobId, run))
        {
            _logger.LogWarning(
                "Duplicate ExecuteJob for job {JobId} — ignoring (already in-flight or completed)",
                jobId);
            return Task.CompletedTask;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Release sits inside the try that follows a successful wait. A wait cancelled by
                // host shutdown therefore never releases a slot it didn't take.
                await _gate.WaitAsync(hostStopping).ConfigureAwait(false);
                try
                {
                    await WalkJobAsync(connection, jobId, capabilityId, payloadJson, hostStopping)
                        .ConfigureAwait(false);
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch (OperationCanceledException) when (hostStopping.IsCancellationRequested)
            {
                // This catch applies only when the host token is cancelled. An
                // OperationCanceledException from any other source goes to the general catch and
                // is reported as a failed job.
                _logger.LogInformation("Job {JobId} aborted by host shutdown", jobId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception walking job {JobId}", jobId);
                await SafeCompleteAsync(connection, jobId, success: false,
                    error: $"Agent crashed: {ex.Message}", hostStopping).ConfigureAwait(false);
            }
            finally
            {
                // Release the run's CancellationTokenSource and drop
                // the registry entry.
                if (_runs.TryGet(jobId, out var finished))
                {
                    finished?.Dispose();
                    _runs.Remove(jobId);
                }
            }
        }, hostStopping);

        return Task.CompletedTask;
    }

    private async Task WalkJobAsync(
        HubConnection connection,
        Guid jobId,
        string outerCapabilityId,
        string payloadJson,
        CancellationToken hostStopping)
    {
        DispatchPayload? payload;
        try
        {
            // Deserialize returns null for a JSON null literal. That case is handled with the
            // empty-steps check below.
            payload = JsonSerializer.Deserialize<DispatchPayload>(payloadJson, JsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "Job {JobId} payload was not valid JSON; failing.", jobId);
            await SafeCompleteAsync(connection, jobId, success: false,
                error: "Agent could not parse dispatch payload.", hostStopping).ConfigureAwait(false);
            return;
        }

        // A null payload or an empty step list is reported as a successful job.
        if (payload is null || payload.Steps.Count == 0)
        {
            _logger.LogWarning("Job {JobId} arrived with no steps; nothing to do.", jobId);
            await SafeCompleteAsync(connection, jobId, success: true,
                error: null, hostStopping).ConfigureAwait(false);
            return;
        }

        // Pull the JobRun from the registry. `ExecuteJobAsync`
        // pre-added `run` synchronously before the worker task was
        // scheduled (so a control.cancel that arrives in the send-to-start
        // gap finds an entry); this lookup confirms the round-trip.
        if (!_runs.TryGet(jobId, out var run) || run is null)
        {
            _logger.LogError("Job {JobId} missing from registry mid-walk", jobId);
            return;
        }

        // The CancellationToken the dispatcher threads into
        // IJobHandler.ExecuteAsync. control.cancel against this jobId
        // calls JobRunRegistry.Cancel(jobId) → Cancellation.Cancel.
        var jobCt = run.Cancellation.Token;

        _logger.LogInformation(
            "Job {JobId} ({JobType}) walking {StepCount} steps (outer cap='{OuterCap}')",
            jobId, payload.JobType, payload.Steps.Count, outerCapabilityId);

        // Re-sort in case steps arrive out of order; the sort is stable.
        var orderedSteps = payload.Steps.OrderBy(s => s.Order).ToList();
        // The percent below divides by totalSteps. It can't be zero here because empty step lists
        // returned above.
        var totalSteps = orderedSteps.Count;
        var allSucceeded = true;
        string? firstError = null;
        var aborted = false;

        for (var i = 0; i < orderedSteps.Count; i++)
        {
            var step = orderedSteps[i];

            // Once a step has failed, every later step is reported Skipped with no log, progress
            // or handler lookup.
            if (aborted)
            {
                await SafeStepCompletedAsync(connection, jobId, step.StepId,
                    StatusSkipped, "skipped after prior step failed",
                    hostStopping).ConfigureAwait(false);
                continue;
            }

            // The ordinal comes from step.Order, not the loop index. Order 0 prints as 1/N.
            await SafeLogAsync(connection, jobId, step.StepId, "system",
                $"step {step.Order + 1}/{totalSteps} started: {step.Title}",
                jobCt).ConfigureAwait(false);

            // Rough overall progress = completed steps / total steps.
            var pct = (int)Math.Round(100.0 * i / totalSteps);
            // pct is taken before the step runs, so it counts finished steps only. Index 2 of 4
            // reports 50, and the last step of 4 reports 75, never 100.
            await SafeProgressAsync(connection, jobId, pct, step.Title,
                jobCt).ConfigureAwait(false);

            // A missing handler fails the step in place rather than throwing, and it aborts the
            // rest of the job.
            var handler = _registry.FindHandler(step.CapabilityId);
            if (handler is null)
            {
                _logger.LogWarning(
                    "Job {JobId} step '{CapId}' has no handler registered",
                    jobId, step.CapabilityId);
                await SafeStepCompletedAsync(connection, jobId, step.StepId,
                    StatusFailed,
                    $"no handler registered for capabilityId '{step.CapabilityId}'",
                    hostStopping).ConfigureAwait(false);
                allSucceeded = false;
                firstError ??= $"no handler for '{step.CapabilityId}'";
                aborted = true;
                continue;
            }

            string? stepMessage = null;
            int stepStatus;
            try
            {
                // A job cancelled before this step starts fails the step as cancelled.
                jobCt.ThrowIfCancellationRequested();
                // Disposing at the end of the try stops the keepalive loop. It also cancels log
                // sends still in flight, before the step-completed call below.
                await using var progress = new StepProgressAdapter(
                    sink: new HubConnectionStepProgressSink(connection),
                    jobId: jobId,
                    stepId: step.StepId,
                    stepTitle: step.Title,
                    jobProgressPercent: pct,
                    keepaliveInterval: _options.StepKeepaliveInterval,
                    time: _time,
                    logger: _logger);

                // A step with no Args gets an empty JSON object, and one with no Headers gets an
                // empty collection.
                var envelope = new JobEnvelope(
                    JobId: jobId,
                    CapabilityId: step.CapabilityId,
                    Body: step.Args ?? "{}",
                    Headers: step.Headers ?? new());

                var result = await handler
                    .ExecuteAsync(envelope, progress, jobCt)
                    .ConfigureAwait(false);

                if (result.Success)
                {
                    stepStatus = StatusSucceeded;
                    // An empty body is sent as a null message.
                    stepMessage = string.IsNullOrEmpty(result.Body) ? null : result.Body;
                }
                else
                {
                    // A failed verify step is reported as VerifyFailed so
                    // Core can tell a rejected staged artefact apart from
                    // an ordinary step failure.
                    stepStatus = step.IsVerifyStep
                        ? StatusVerifyFailed
                        : StatusFailed;
                    // ErrorMessage is preferred and Body is the fallback, so the message can still
                    // be null.
                    stepMessage = result.ErrorMessage ?? result.Body;
                    allSucceeded = false;
                    // Only the first failure is kept as the job error. Later steps are Skipped, so
                    // they add none.
                    firstError ??= stepMessage;
                    aborted = true;
                }
            }
            catch (OperationCanceledException) when (jobCt.IsCancellationRequested)
            {
                // Handler observed cancellation and exited via
                // OperationCanceledException: mark the step Failed
                // and abort the run.
                stepStatus = StatusFailed;
                // jobCt is linked to host shutdown, so this branch also covers a stop caused by
                // the host.
                stepMessage = "cancelled by operator";
                allSucceeded = false;
                firstError ??= stepMessage;
                aborted = true;
            }
            catch (Exception ex)
            {
                // A verify step that throws is still reported as VerifyFailed, the same as a
                // returned failure.
                _logger.LogError(ex,
                    "Handler for '{CapId}' threw on job {JobId}", step.CapabilityId, jobId);
                stepStatus = step.IsVerifyStep
                    ? StatusVerifyFailed
                    : StatusFailed;
                stepMessage = $"handler exception: {ex.Message}";
                allSucceeded = false;
                firstError ??= stepMessage;
                aborted = true;
            }

            // Reports go out on the host token: the job token may be the one just cancelled.
            await SafeStepCompletedAsync(connection, jobId, step.StepId, stepStatus,
                stepMessage, hostStopping).ConfigureAwait(false);
        }

        // allSucceeded and firstError change together, so success is true exactly when firstError
        // is null.
        await SafeCompleteAsync(connection, jobId, allSucceeded, firstError,
            hostStopping).ConfigureAwait(false);
    }

    /// <summary>
    /// Hub send failures never propagate from these helpers. Cancellation is silent, and any other
    /// error is logged at Debug and the line is dropped.
    /// </summary>
    private async Task SafeLogAsync(HubConnection conn, Guid jobId, Guid stepId, string stream, string line, CancellationToken ct)
    {
        try
        {
            await conn.InvokeAsync("JobLogAsync", jobId, stepId, stream, line, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "JobLogAsync drop");
        }
    }

    private async Task SafeProgressAsync(HubConnection conn, Guid jobId, int pct, string message, CancellationToken ct)
    {
        try
        {
            await conn.InvokeAsync("JobProgressAsync", jobId, pct, message, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "JobProgressAsync drop");
        }
    }

    private async Task SafeStepCompletedAsync(HubConnection conn, Guid jobId, Guid stepId, int stepStatus, string? message, CancellationToken ct)
    {
        try
        {
            await conn.InvokeAsync("JobStepCompletedAsync", jobId, stepId, stepStatus, message, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutting down — expected
        }
        catch (Exception ex)
        {
            // Step and job completion drops log at Warning, unlike log and progress drops, which
            // log at Debug.
            _logger.LogWarning(ex,
                "JobStepCompletedAsync drop for {JobId}/{StepId}", jobId, stepId);
        }
    }

    private async Task SafeCompleteAsync(HubConnection conn, Guid jobId, bool success, string? error, CancellationToken ct)
    {
        try
        {
            await conn.InvokeAsync("JobCompletedAsync", jobId, success, error, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutting down — expected
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "JobCompletedAsync drop for {JobId}", jobId);
        }
    }
}
