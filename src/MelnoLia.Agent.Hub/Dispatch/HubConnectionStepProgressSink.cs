/*
 * Sends step logs and progress to the hub, where each method is one hub invocation named after it.
 * Exceptions and cancellation from the call reach the caller unchanged.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace MelnoLia.Agent.Hub.Dispatch;

/// <summary>
/// <see cref="IStepProgressSink"/> that forwards step output straight to
/// the hub connection.
/// </summary>
internal sealed class HubConnectionStepProgressSink : IStepProgressSink
{
    private readonly HubConnection _connection;

    public HubConnectionStepProgressSink(HubConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// The stepId may be null for job-level lines.
    /// </summary>
    public Task JobLogAsync(Guid jobId, Guid? stepId, string stream, string body, CancellationToken ct)
        => _connection.InvokeAsync("JobLogAsync", jobId, stepId, stream, body, ct);

    public Task JobProgressAsync(Guid jobId, int percent, string stepTitle, CancellationToken ct)
        => _connection.InvokeAsync("JobProgressAsync", jobId, percent, stepTitle, ct);
}
