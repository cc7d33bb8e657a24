using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Tests.Fakes;

/// <summary>
/// Records every process request and answers it from <see cref="Answer"/> (exit 0, no output
/// by default), feeding the answer's lines to the request's per-line callbacks.
/// </summary>
public sealed class FakeProcessRunner : IProcessRunner
{
    public List<ProcessRunRequest> Calls { get; } = new();

    public Func<ProcessRunRequest, ProcessRunResult> Answer { get; set; } = _ => new ProcessRunResult(0, "", "", false);

    /// <summary>The calls as "file arg1 arg2 ..." lines, for assertions.</summary>
    public IEnumerable<string> CommandLines => Calls.Select(c => string.Join(' ', c.Arguments.Prepend(c.FileName)));

    public Task<ProcessRunResult> RunAsync(ProcessRunRequest request, CancellationToken cancellationToken)
    {
        lock (Calls) Calls.Add(request);
        var result = Answer(request);
        foreach (var line in result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)) request.OnStdout?.Invoke(line);
        foreach (var line in result.Stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries)) request.OnStderr?.Invoke(line);
        return Task.FromResult(result);
    }
}
