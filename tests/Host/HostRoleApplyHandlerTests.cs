/*
 * Tests HostRoleApplyHandler through FakeRoleHelperIo, which holds the request, result script and
 * helper log in fields. Each test builds the fake, runs one or two host.role.apply jobs, then
 * checks the JobResult, the progress lines and how often the request was deleted. The cases are a
 * normal apply, a helper that answers one poll late, a failed role, a refusal when a request is
 * already pending, and a timeout that ignores a result carrying another request id.
 */
using System.Text.Json;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Plugins.Host;

namespace MelnoLia.Agent.Tests.Host;

public sealed class HostRoleApplyHandlerTests
{
    /// <summary>
    /// Plays the role helper: on the first poll after a request it appends its log lines and
    /// then writes its result (or never answers when <see cref="Result"/> is null).
    /// </summary>
    private sealed class FakeRoleHelperIo : IRoleHelperIo
    {
        public string? Request;
        public bool Pending;
        public int Deletes;
        public List<string> Log = new() { "old line" };
        public Func<string, string?>? Result;
        public string? Stale;
        /// <summary>Answers one poll late and keeps its last result, as the real helper does.</summary>
        public bool Lags;

        /// <summary>
        /// Pending makes a request look present before the handler writes one, which is how the
        /// pending-refusal test is set up.
        /// </summary>
        public bool RequestExists() => Pending || Request is not null;
        public Task WriteRequestAsync(string json, CancellationToken cancellationToken) { Request = json; return Task.CompletedTask; }
        public void DeleteRequest() { Deletes++; Request = null; }
        public string[] ReadLogLines() => Log.ToArray();

        public string? ReadResult()
        {
            // With no request written or no Result script the fake returns Stale, so with both
            // null it never answers and the handler can only time out.
            if (Request is null || Result is null) return Stale;
            var id = JsonDocument.Parse(Request).RootElement.GetProperty("requestId").GetString()!;
            // These two lines are added on each poll that gets this far; "old line" was there
            // before the request, so the first test expects only these two to be streamed.
            Log.Add("applying"); Log.Add("done");
            // With Lags set, each poll returns the previous poll's answer and stores the current
            // one, so the first poll after a new request sees the prior request's result.
            if (!Lags) return Result(id);
            var earlier = Stale;
            Stale = Result(id);
            return earlier;
        }
    }

    /// <summary>
    /// Builds a fresh handler per call, passing the timeout through (null included), and uses a new
    /// job id, so runs don't share state.
    /// </summary>
    private static Task<JobResult> Run(FakeRoleHelperIo io, Lines progress, object body, TimeSpan? timeout = null) =>
        new HostRoleApplyHandler(io, timeout).ExecuteAsync(
            new JobEnvelope(Guid.NewGuid(), "host.role.apply", JsonSerializer.Serialize(body), null), progress, CancellationToken.None);

    [Fact]
    public async Task Apply_writes_the_request_streams_new_log_lines_reports_the_result_and_removes_the_request()
    {
        var io = new FakeRoleHelperIo { Result = id => $$"""{"requestId":"{{id}}","success":true,"message":"ok"}""" };
        var progress = new Lines();

        var result = await Run(io, progress, new { role = "web", parameters = new { port = 80 } });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("\"success\":true", result.Body);
        // Only lines with the stdout: prefix are compared; exactly these two means the earlier log
        // line was skipped and ReadResult ran once.
        Assert.Equal(new[] { "stdout:applying", "stdout:done" }, progress.All.Where(l => l.StartsWith("stdout:")));
        // The request is removed exactly once after the result is taken.
        Assert.Equal(1, io.Deletes);
    }

    [Fact]
    public async Task Each_role_step_of_a_job_gets_its_own_answer()
    {
        // Lagging answers plus one shared job id: for the database step the first poll returns the
        // webserver result, whose requestId belongs to the earlier request, so the handler must
        // tell requests apart by more than the job id and wait for the next poll.
        var io = new FakeRoleHelperIo { Lags = true };
        // The message is built from the role in the request current when the answer is computed,
        // so a mixed-up answer shows as the wrong role name.
        io.Result = id => JsonSerializer.Serialize(new
        {
            requestId = id,
            success = true,
            message = JsonDocument.Parse(io.Request!).RootElement.GetProperty("role").GetString() + " applied",
        });
        var handler = new HostRoleApplyHandler(io);
        var jobId = Guid.NewGuid();

        foreach (var role in new[] { "webserver", "database" })
        {
            var result = await handler.ExecuteAsync(
                new JobEnvelope(jobId, "host.role.apply", JsonSerializer.Serialize(new { role }), null), new Lines(), CancellationToken.None);
            Assert.Contains($"{role} applied", result.Body);
        }
    }

    [Fact]
    public async Task Helper_failure_becomes_a_failed_job_with_its_message()
    {
        var io = new FakeRoleHelperIo { Result = id => $$"""{"requestId":"{{id}}","success":false,"message":"nginx failed"}""" };
        var result = await Run(io, new Lines(), new { role = "web" });

        // A reply with success false makes the helper's message the job's error, while the full
        // reply still goes into the body.
        Assert.Equal("nginx failed", result.ErrorMessage);
        Assert.Contains("nginx failed", result.Body);
    }

    [Fact]
    public async Task A_pending_request_is_refused_and_left_alone()
    {
        var io = new FakeRoleHelperIo { Pending = true };
        var result = await Run(io, new Lines(), new { role = "web" });

        Assert.Equal("another role request is pending", result.ErrorMessage);
        // Nothing is written and nothing deleted, so the existing request is untouched.
        Assert.Null(io.Request);
        Assert.Equal(0, io.Deletes);
    }

    [Fact]
    public async Task A_stale_result_is_not_taken_and_the_wait_is_bounded()
    {
        // Result stays null, so every poll returns this result for a different request id; with a
        // zero timeout the handler must give up instead of taking it, and still delete its own
        // request.
        var io = new FakeRoleHelperIo { Stale = """{"requestId":"earlier","success":true}""" };
        var result = await Run(io, new Lines(), new { role = "web" }, TimeSpan.Zero);

        Assert.StartsWith("role helper gave no result within", result.ErrorMessage);
        Assert.Equal(1, io.Deletes);
    }
}
