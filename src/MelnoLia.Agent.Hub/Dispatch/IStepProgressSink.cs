namespace MelnoLia.Agent.Hub.Dispatch;

/// <summary>
/// Slice of the hub connection that package execution needs to emit job events.
/// Kept deliberately narrow (only the two streaming primitives, no Start/Complete —
/// the runtime owns the job lifecycle). Implemented by HubConnectionStepProgressSink; tests swap
/// in a fake.
/// </summary>
internal interface IStepProgressSink
{
    /// <summary>Streams one log chunk for the job (and optional step) to the hub.</summary>
    Task JobLogAsync(Guid jobId, Guid? stepId, string stream, string body, CancellationToken ct);

    /// <summary>Reports a coarse progress percentage (0–100) for the running job.</summary>
    Task JobProgressAsync(Guid jobId, int percent, string? stepTitle, CancellationToken ct);
}
