/*
 * Drives JobDispatcher directly against an in-memory hub peer, with one fake plugin whose four
 * handlers succeed, fail, throw or wait until cancelled. Payload builds a job of steps from short
 * specs, and each test awaits the peer's job-completed report. Statuses then reads back the
 * per-step completion calls in step order. The cancel test shows that ExecuteJobAsync returns
 * before the job ends, because its handler never finishes on its own. A second ExecuteJobAsync
 * with the same job id and "control.cancel" then stops it.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Hub;
using MelnoLia.Agent.Hub.Dispatch;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class JobDispatcherTests
{
    /// <summary>
    /// Bodies of the envelopes the "t.ok" handler received, in arrival order; appended under its
    /// own lock.
    /// </summary>
    private readonly List<JobEnvelope> _seen = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's await from resuming inline inside the
    /// handler when SetResult runs.
    /// </summary>
    private readonly TaskCompletionSource _waitStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly JobDispatcher _dispatcher;

    public JobDispatcherTests()
    {
        var registry = new PluginRegistry();
        registry.TryRegister(new FakePlugin
        {
            JobHandlers =
            [
                new FakeHandler("t.ok", (e, _) => { lock (_seen) _seen.Add(e); return Task.FromResult(JobResult.Ok("done")); }),
                new FakeHandler("t.fail", (_, _) => Task.FromResult(JobResult.Fail("boom"))),
                new FakeHandler("t.throw", (_, _) => throw new InvalidOperationException("kaput")),
                new FakeHandler("t.wait", async (_, ct) =>
                {
                    _waitStarted.SetResult();
                    // Only cancellation of ct ends this step, so the job cannot finish until a
                    // cancel arrives.
                    await Task.Delay(Timeout.Infinite, ct);
                    return JobResult.Ok("never");
                }),
            ],
        });
        // A fresh JobRunRegistry and default AgentHubOptions per test instance, so no job state
        // carries across tests.
        _dispatcher = new JobDispatcher(registry, new JobRunRegistry(), Options.Create(new AgentHubOptions()),
            NullLogger<JobDispatcher>.Instance);
    }

    /// <summary>Steps given as "cap" or "cap!verify"; Order runs backwards to check the sort.</summary>
    private static (string Json, Guid[] StepIds) Payload(params string[] steps)
    {
        // One id per step, returned so Statuses can check the completion order against the order
        // the steps were given in.
        var ids = steps.Select(_ => Guid.NewGuid()).ToArray();
        var json = JsonSerializer.Serialize(new
        {
            jobType = "test",
            steps = steps.Select((s, i) => new
            {
                stepId = ids[i],
                order = i,
                title = s,
                capabilityId = s.Split('!')[0],
                args = $"{{\"step\":{i}}}",
                isVerifyStep = s.EndsWith("!verify"),
            }).Reverse(),
        });
        return (json, ids);
    }

    private static int[] Statuses(InMemoryHubPeer peer, Guid jobId, Guid[] stepIds)
    {
        // Keeps only this job's calls; arguments are job id, step id, then the status number.
        var done = peer.Calls("JobStepCompletedAsync").Where(c => c.Args[0].GetGuid() == jobId).ToList();
        // Fails unless the completions arrive in the given step order, which the reversed payload
        // makes the dispatcher restore.
        Assert.Equal(stepIds, done.Select(c => c.Args[1].GetGuid()));
        return done.Select(c => c.Args[2].GetInt32()).ToArray();
    }

    [Fact]
    public async Task Walks_every_step_in_order_and_completes_the_job()
    {
        await using var peer = await InMemoryHubPeer.StartAsync();
        var jobId = Guid.NewGuid();
        var (json, ids) = Payload("t.ok", "t.ok");

        await _dispatcher.ExecuteJobAsync(peer.Connection, jobId, "bundle", json, CancellationToken.None);

        Assert.Equal((true, null), await peer.JobCompletedAsync(jobId));
        // Status 2 is expected for both steps, and the bodies show step 0 ran before step 1.
        Assert.Equal([2, 2], Statuses(peer, jobId, ids));
        Assert.Equal(["{\"step\":0}", "{\"step\":1}"], _seen.Select(e => e.Body));
        Assert.All(_seen, e => Assert.Equal(jobId, e.JobId));
    }

    [Theory]
    [InlineData("t.fail", 3, "boom")]
    [InlineData("t.fail!verify", 5, "boom")]
    [InlineData("t.throw", 3, "handler exception: kaput")]
    [InlineData("t.missing", 3, "no handler for 't.missing'")]
    public async Task A_failing_step_fails_the_job_and_skips_the_rest(string first, int status, string error)
    {
        await using var peer = await InMemoryHubPeer.StartAsync();
        var jobId = Guid.NewGuid();
        var (json, ids) = Payload(first, "t.ok");

        await _dispatcher.ExecuteJobAsync(peer.Connection, jobId, "bundle", json, CancellationToken.None);

        Assert.Equal((false, error), await peer.JobCompletedAsync(jobId));
        // The first step reports the case's status, and the second reports 4 without running,
        // since _seen stays empty.
        Assert.Equal([status, 4], Statuses(peer, jobId, ids));
        Assert.Empty(_seen);
    }

    [Fact]
    public async Task An_unparsable_payload_fails_the_job()
    {
        await using var peer = await InMemoryHubPeer.StartAsync();
        var jobId = Guid.NewGuid();

        await _dispatcher.ExecuteJobAsync(peer.Connection, jobId, "bundle", "{not json", CancellationToken.None);

        Assert.Equal((false, "Agent could not parse dispatch payload."), await peer.JobCompletedAsync(jobId));
    }

    [Fact]
    public async Task Control_cancel_fails_the_running_step_skips_the_rest_and_fails_the_job()
    {
        await using var peer = await InMemoryHubPeer.StartAsync();
        var jobId = Guid.NewGuid();
        var (json, ids) = Payload("t.wait", "t.ok");

        await _dispatcher.ExecuteJobAsync(peer.Connection, jobId, "bundle", json, CancellationToken.None);
        // Bounded wait so a handler that never starts fails the test instead of hanging it.
        await _waitStarted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await _dispatcher.ExecuteJobAsync(peer.Connection, jobId, "control.cancel", "{}", CancellationToken.None);

        Assert.Equal((false, "cancelled by operator"), await peer.JobCompletedAsync(jobId));
        // The waiting step reports 3 and the second step reports 4.
        Assert.Equal([3, 4], Statuses(peer, jobId, ids));
        Assert.Empty(_seen);
    }
}
