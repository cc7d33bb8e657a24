using System.Text.Json.Serialization;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// host.file.delete: <c>{"path", "recursive"?, "force"?}</c>, through
/// <see cref="HostFileService.Delete"/>, which refuses the protected top-level folders unless force is set.
/// </summary>
internal sealed class HostFileDeleteHandler : HostHandlerBase
{
    private sealed class DeleteInput
    {
        /// <summary>
        /// An absent "path" deserialises to an empty string and is turned away below.
        /// </summary>
        [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
        /// <summary>
        /// recursive and force are false when absent, so a plain request never forces a delete.
        /// </summary>
        [JsonPropertyName("recursive")] public bool Recursive { get; set; }
        [JsonPropertyName("force")] public bool Force { get; set; }
    }

    private readonly HostFileService _files;

    public HostFileDeleteHandler(HostFileService files) => _files = files;

    public override string CapabilityId => "host.file.delete";

    public override Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<DeleteInput>(envelope.Body);
            if (string.IsNullOrEmpty(input.Path))
            {
                return Task.FromResult(JobResult.Fail("path required"));
            }
            _files.Delete(input.Path, input.Recursive, input.Force);
            return Task.FromResult(Json(new { path = input.Path }));
        }
        catch (Exception ex)
        {
            // Every failure, bad JSON and refusals from Delete included, becomes a failed result
            // instead of an exception.
            return Task.FromResult(JobResult.Fail(ex.Message));
        }
    }
}
