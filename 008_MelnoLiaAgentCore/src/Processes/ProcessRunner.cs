namespace MelnoLia.Agent.Core.Processes;

/// <summary>
/// Spawn request. Kept as a record so it can be passed around
/// without mutation surprises.
/// </summary>
public sealed record ProcessRunRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    string? StandardInput = null,
    TimeSpan? Timeout = null,
    // Invoked per line written by the child so callers can stream progress
    // instead of waiting for the process to exit.
    Action<string>? OnStdout = null,
    Action<string>? OnStderr = null);

/// <summary>Aggregated outcome of a synchronous process run.</summary>
public sealed record ProcessRunResult(int ExitCode, string Stdout, string Stderr, bool TimedOut)
{
    /// <summary>True when the process exited cleanly without hitting the timeout.</summary>
    public bool Success => ExitCode == 0 && !TimedOut;
}
