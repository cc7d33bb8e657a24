/*
 * Runs the built CLI as a child process with its admin socket pointed at a path that cannot exist,
 * so no daemon answers. Each case checks the exit code and that an expected message appears on
 * stdout or stderr.
 */
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Tests.Cli;

/// <summary>The <c>melnolia-agent</c> program itself, run as a user runs it.</summary>
public sealed class CliProgramTests
{
    /// <summary>
    /// No arguments and "help" both print usage with 0. The upper-case "BOGUS" is still reported by
    /// name as unknown, with 1. "status" fails to reach the daemon with 2. Enrol without --server
    /// is rejected with 1.
    /// </summary>
    [Theory]
    [InlineData(0, "Usage: melnolia-agent", "help")]
    [InlineData(0, "Usage: melnolia-agent")]
    [InlineData(1, "Unknown command 'bogus'", "BOGUS")]
    [InlineData(2, "Could not contact daemon", "status")]
    [InlineData(1, "--server is required", "enrol", "--token", "t")]
    public async Task Exit_codes_and_messages(int exitCode, string text, params string[] args)
    {
        // The socket sits in a GUID-named folder that is never created, so nothing can be
        // listening there.
        var noDaemon = Path.Combine(Path.GetTempPath(), "melnolia-no-daemon-" + Guid.NewGuid(), "admin.sock");

        var result = await CliProcess.RunAsync(noDaemon, args);

        Assert.Equal(exitCode, result.ExitCode);
        // Output is joined because the test does not fix which stream a message goes to.
        Assert.Contains(text, result.Stdout + result.Stderr);
    }
}

/// <summary>Runs the built CLI (copied beside the tests) with its admin socket pointed at a path.</summary>
internal static class CliProcess
{
    /// <summary>
    /// The CLI dll is loaded from the test output folder, where it is copied. A 60-second timeout
    /// bounds a hung run.
    /// </summary>
    public static Task<ProcessRunResult> RunAsync(string adminSocket, params string[] args) =>
        new ProcessRunner().RunAsync(
            new ProcessRunRequest("dotnet",
                [Path.Combine(AppContext.BaseDirectory, "MelnoLia.Agent.Cli.dll"), .. args],
                Environment: new Dictionary<string, string> { ["MELNOLIA_AGENT_ADMIN_SOCKET"] = adminSocket },
                Timeout: TimeSpan.FromSeconds(60)),
            CancellationToken.None);
}
