using System.Text.Json;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// Common base of the host.* job handlers: reads the job body as JSON and answers with a JSON body.
/// </summary>
internal abstract class HostHandlerBase : IJobHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public abstract string CapabilityId { get; }

    public abstract Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Throws when the body is empty or not the expected JSON; the handlers turn that into a
    /// failed result.
    /// </summary>
    protected static T DeserializeOrThrow<T>(string? body) where T : class
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new InvalidOperationException("job body is empty");
        }
        return JsonSerializer.Deserialize<T>(body, JsonOptions)
               ?? throw new InvalidOperationException("job body is null");
    }

    /// <summary>A successful result whose body is <paramref name="value"/> as JSON.</summary>
    protected static JobResult Json(object value) => JobResult.Ok(JsonSerializer.Serialize(value, JsonOptions));
}
