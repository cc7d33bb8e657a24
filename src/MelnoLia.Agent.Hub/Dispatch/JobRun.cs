namespace MelnoLia.Agent.Hub.Dispatch;

/// <summary>
/// Per-job state: the cancellation source the dispatcher hands to the
/// handler, linked to host shutdown so either can stop the job.
/// </summary>
public sealed class JobRun : IDisposable
{
    public Guid JobId { get; }

    public CancellationTokenSource Cancellation { get; }

    public DateTimeOffset StartedAt { get; }

    public JobRun(Guid jobId, CancellationToken hostStopping)
    {
        JobId = jobId;
        // Host shutdown cancels this token too. Disposing the run unlinks it from the host token.
        Cancellation = CancellationTokenSource.CreateLinkedTokenSource(hostStopping);
        // StartedAt uses the wall clock, not the dispatcher's TimeProvider.
        StartedAt = DateTimeOffset.UtcNow;
    }

    public void Dispose()
    {
        Cancellation.Dispose();
    }
}
