using System.Text.Json.Serialization;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// host.file.mkdir: <c>{"path", "mode"?, "recursive"?}</c>, through <see cref="HostFileService.Mkdir"/>.
/// </summary>
internal sealed class HostFileMkdirHandler : HostHandlerBase
{
    private sealed class MkdirInput
    {
        [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
        /// <summary>
        /// An absent mode stays null and is passed to Mkdir as null.
        /// </summary>
        [JsonPropertyName("mode")] public int? Mode { get; set; }
        /// <summary>
        /// recursive is false when absent.
        /// </summary>
        [JsonPropertyName("recursive")] public bool Recursive { get; set; }
    }

    private readonly HostFileService _files;

    public HostFileMkdirHandler(HostFileService files) => _files = files;

    public override string CapabilityId => "host.file.mkdir";

    public override Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<MkdirInput>(envelope.Body);
            if (string.IsNullOrEmpty(input.Path))
            {
                return Task.FromResult(JobResult.Fail("path required"));
            }
            _files.Mkdir(input.Path, input.Mode, input.Recursive);
            return Task.FromResult(Json(new { path = input.Path }));
        }
        catch (Exception ex)
        {
            // Failures become a failed result carrying the exception message.
            return Task.FromResult(JobResult.Fail(ex.Message));
        }
    }
}
