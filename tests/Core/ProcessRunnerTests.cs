/*
 * Runs real child processes through ProcessRunner with /bin/sh and sleep, so it needs a Unix-like
 * host. The first test checks that arguments, working directory, environment, stdin and exit code
 * reach the child, and that output arrives both per line through callbacks and as one aggregated
 * string. The other two check that a 200 ms timeout or cancellation ends a 30-second sleep long
 * before it would finish.
 */
using System.Diagnostics;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Tests.Core;

/// <summary>The real child-process runner: arguments, working dir, env, stdin, per-line output,
/// timeout and cancellation.</summary>
public sealed class ProcessRunnerTests
{
    private readonly ProcessRunner _runner = new();

    [Fact]
    public async Task Runs_a_child_with_args_cwd_env_and_stdin_streaming_lines()
    {
        var cwd = Directory.CreateTempSubdirectory("melnolia-cwd-").FullName;
        var outLines = new List<string>();
        var errLines = new List<string>();
        // With sh -c the script comes first and "sh" becomes $0, so "arg with space" arrives whole
        // as $1. The script echoes stdin, $1, GREETING and pwd on one line, prints "second",
        // writes one stderr line and exits 3.
        var request = new ProcessRunRequest("/bin/sh",
            ["-c", "read x; echo \"$x|$1|$GREETING|$(pwd)\"; echo second; echo oops >&2; exit 3", "sh", "arg with space"],
            WorkingDirectory: cwd,
            Environment: new Dictionary<string, string> { ["GREETING"] = "hi" },
            StandardInput: "from stdin\n",
            OnStdout: outLines.Add,
            OnStderr: errLines.Add);

        var result = await _runner.RunAsync(request, CancellationToken.None);

        Assert.Equal(3, result.ExitCode);
        Assert.False(result.TimedOut);
        Assert.False(result.Success);
        Assert.Equal([$"from stdin|arg with space|hi|{cwd}", "second"], outLines);
        Assert.Equal(["oops"], errLines);
        // The aggregate is the callback lines joined with Environment.NewLine plus a trailing
        // newline, so the two lines here end in two newlines in total.
        Assert.Equal(string.Join(Environment.NewLine, outLines) + Environment.NewLine, result.Stdout);
    }

    [Fact]
    public async Task Timeout_kills_the_child_and_reports_TimedOut()
    {
        var clock = Stopwatch.StartNew();
        var result = await _runner.RunAsync(
            new ProcessRunRequest("sleep", ["30"], Timeout: TimeSpan.FromMilliseconds(200)), CancellationToken.None);

        Assert.True(result.TimedOut);
        Assert.False(result.Success);
        // The ten-second bound shows the child was ended instead of waited on for its full 30
        // seconds.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Cancellation_kills_the_child_and_throws()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var clock = Stopwatch.StartNew();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _runner.RunAsync(new ProcessRunRequest("sleep", ["30"]), cts.Token));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }
}
