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

    /// <summary>
    /// <paramref name="path"/> when it lies within <paramref name="root"/>; a path that leaves it
    /// (or is the root itself) throws. The trailing separator rejects siblings like "ct2".
    /// </summary>
    internal static string Within(string root, string path, string what)
    {
        var rootDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(rootDir, StringComparison.Ordinal)
            ? path
            : throw new InvalidOperationException($"{what} path '{path}' is outside '{root}'.");
    }
}
