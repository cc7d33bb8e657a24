using System.Text.Json.Serialization;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// host.file.write: <c>{"path", "contents", "mode"?, "owner"?, "group"?, "backup"?}</c>, written
/// through <see cref="HostFileService.WriteFileAsync"/>.
/// </summary>
internal sealed class HostFileWriteHandler : HostHandlerBase
{
    private sealed class WriteInput
    {
        [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
        /// <summary>
        /// An absent "contents" is an empty string, so the file is written empty rather than
        /// refused.
        /// </summary>
        [JsonPropertyName("contents")] public string Contents { get; set; } = string.Empty;
        /// <summary>
        /// mode, owner and group stay null when absent and are passed on as null.
        /// </summary>
        [JsonPropertyName("mode")] public int? Mode { get; set; }
        [JsonPropertyName("owner")] public string? Owner { get; set; }
        [JsonPropertyName("group")] public string? Group { get; set; }
        /// <summary>
        /// backup is false when absent, so no .bak copy is kept unless asked for.
        /// </summary>
        [JsonPropertyName("backup")] public bool Backup { get; set; }
    }

    private readonly HostFileService _files;

    public HostFileWriteHandler(HostFileService files) => _files = files;

    public override string CapabilityId => "host.file.write";

    public override async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<WriteInput>(envelope.Body);
            if (string.IsNullOrEmpty(input.Path))
            {
                return JobResult.Fail("path required");
            }
            await _files.WriteFileAsync(input.Path, input.Contents, input.Mode, input.Owner, input.Group, input.Backup, cancellationToken).ConfigureAwait(false);
            return Json(new { path = input.Path });
        }
        catch (Exception ex)
        {
            // Failures become a failed result carrying the exception message.
            return JobResult.Fail(ex.Message);
        }
    }
}
