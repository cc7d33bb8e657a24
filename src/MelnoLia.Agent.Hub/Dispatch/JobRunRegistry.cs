using System.Collections.Concurrent;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Hub.Dispatch;

/// <summary>
/// Tracks the jobs currently in flight on this agent, keyed by job id.
/// </summary>
public sealed class JobRunRegistry : IActiveJobCounter
{
    private readonly ConcurrentDictionary<Guid, JobRun> _runs = new();

    /// <summary>
    /// Jobs are added before they wait on the gate, so this count includes queued jobs as well as
    /// running ones.
    /// </summary>
    public int Count => _runs.Count;

    public bool TryAdd(Guid jobId, JobRun run) => _runs.TryAdd(jobId, run);

    public bool TryGet(Guid jobId, out JobRun? run)
    {
        var found = _runs.TryGetValue(jobId, out var existing);
        run = existing;
        return found;
    }

    public void Remove(Guid jobId)
    {
        _runs.TryRemove(jobId, out _);
    }

    /// <summary>
    /// Cancels the job's token source. Returns <c>false</c> when no run
    /// with that id is in flight.
    /// </summary>
    public bool Cancel(Guid jobId)
    {
        // The result is true for any registered id, even one that was already cancelled or has
        // just been disposed.
        if (!_runs.TryGetValue(jobId, out var run))
        {
            return false;
        }

        try
        {
            run.Cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // run finished while we were cancelling it
        }

        return true;
    }
}
