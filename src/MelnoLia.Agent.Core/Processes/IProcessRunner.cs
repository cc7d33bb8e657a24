namespace MelnoLia.Agent.Core.Processes;

/// <summary>
/// Runs a child process to completion. The seam plugins take so tests can answer the commands
/// they would spawn.
/// </summary>
public interface IProcessRunner
{
    Task<ProcessRunResult> RunAsync(ProcessRunRequest request, CancellationToken cancellationToken);
}
