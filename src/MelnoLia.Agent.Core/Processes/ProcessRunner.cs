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

/// <summary>
/// Runs a real child process: argument list (no shell), working directory, extra environment,
/// optional stdin, per-line stdout/stderr callbacks. A timeout or a cancellation kills the whole
/// process tree; a timeout is reported through <see cref="ProcessRunResult.TimedOut"/>, a
/// cancellation by throwing <see cref="OperationCanceledException"/>.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    public async Task<ProcessRunResult> RunAsync(ProcessRunRequest request, CancellationToken cancellationToken)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(request.FileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = request.StandardInput is not null,
            UseShellExecute = false,
        };
        foreach (var arg in request.Arguments) psi.ArgumentList.Add(arg);
        if (request.WorkingDirectory is not null) psi.WorkingDirectory = request.WorkingDirectory;
        if (request.Environment is not null)
        {
            foreach (var (key, value) in request.Environment) psi.Environment[key] = value;
        }

        using var process = new System.Diagnostics.Process { StartInfo = psi };
        var stdout = new System.Text.StringBuilder();
        var stderr = new System.Text.StringBuilder();
        process.Start();

        var readOut = PumpAsync(process.StandardOutput, stdout, request.OnStdout);
        var readErr = PumpAsync(process.StandardError, stderr, request.OnStderr);
        using var timeout = request.Timeout is { } t ? new CancellationTokenSource(t) : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var timedOut = false;
        try
        {
            if (request.StandardInput is not null)
            {
                try
                {
                    await process.StandardInput.WriteAsync(request.StandardInput.AsMemory(), linked.Token).ConfigureAwait(false);
                    process.StandardInput.Close();
                }
                catch (IOException) { /* the child closed stdin early */ }
            }

            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            timedOut = true;
        }

        await Task.WhenAll(readOut, readErr).ConfigureAwait(false);
        return new ProcessRunResult(process.ExitCode, stdout.ToString(), stderr.ToString(), timedOut);
    }

    private static async Task PumpAsync(StreamReader reader, System.Text.StringBuilder sink, Action<string>? onLine)
    {
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            sink.AppendLine(line);
            onLine?.Invoke(line);
        }
    }
}
