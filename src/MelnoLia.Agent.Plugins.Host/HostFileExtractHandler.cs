using System.Text.Json.Serialization;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// host.file.extract: <c>{"archive", "dest", "stripComponents"?}</c>, unpacked through
/// <see cref="HostFileService.ExtractAsync"/> (.zip, .tar, .tar.gz, .tgz).
/// </summary>
internal sealed class HostFileExtractHandler : HostHandlerBase
{
    private sealed class ExtractInput
    {
        [JsonPropertyName("archive")] public string Archive { get; set; } = string.Empty;
        [JsonPropertyName("dest")] public string Dest { get; set; } = string.Empty;
        /// <summary>
        /// An absent stripComponents is 0, so the archive's paths are kept whole.
        /// </summary>
        [JsonPropertyName("stripComponents")] public int StripComponents { get; set; }
    }

    private readonly HostFileService _files;

    public HostFileExtractHandler(HostFileService files) => _files = files;

    public override string CapabilityId => "host.file.extract";

    public override async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<ExtractInput>(envelope.Body);
            // Both archive and dest are required; either one empty fails before anything is
            // extracted.
            if (string.IsNullOrEmpty(input.Archive) || string.IsNullOrEmpty(input.Dest))
            {
                return JobResult.Fail("archive and dest required");
            }
            await _files.ExtractAsync(input.Archive, input.Dest, input.StripComponents, cancellationToken).ConfigureAwait(false);
            return Json(new { archive = input.Archive, dest = input.Dest });
        }
        catch (Exception ex)
        {
            // Errors from reading or unpacking the archive become a failed result, not an
            // exception.
            return JobResult.Fail(ex.Message);
        }
    }
}
