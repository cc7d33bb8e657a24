using System.Text.Json;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Base of the virt handlers: holds the shared <see cref="VirtDeps"/>, reads the job body as web
/// JSON, writes results the same way, and turns a thrown error into <see cref="JobResult.Fail"/>
/// (a cancellation of the job itself still propagates to the dispatcher).
/// </summary>
internal abstract class VirtJobHandlerBase : IJobHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    protected VirtJobHandlerBase(VirtDeps deps) => Deps = deps;

    protected VirtDeps Deps { get; }

    public abstract string CapabilityId { get; }

    public async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            return await ExecuteCoreAsync(envelope, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return JobResult.Fail(ex.Message);
        }
    }

    protected abstract Task<JobResult> ExecuteCoreAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken ct);

    protected static T Deserialize<T>(JobEnvelope envelope) =>
        JsonSerializer.Deserialize<T>(envelope.Body ?? "null", JsonOptions)
        ?? throw new InvalidOperationException($"Empty {envelope.CapabilityId} job body.");

    protected static JobResult Json(object value) => JobResult.Ok(JsonSerializer.Serialize(value, JsonOptions));
}
