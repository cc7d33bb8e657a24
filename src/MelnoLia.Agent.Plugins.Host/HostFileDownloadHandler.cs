using System.Text.Json.Serialization;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// host.file.download: <c>{"url", "dest", "sha256"?, "mode"?}</c>, fetched through
/// <see cref="HostFileService.DownloadAsync"/>; answers the size written.
/// </summary>
internal sealed class HostFileDownloadHandler : HostHandlerBase
{
    private sealed class DownloadInput
    {
        [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
        [JsonPropertyName("dest")] public string Dest { get; set; } = string.Empty;
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("mode")] public int? Mode { get; set; }
    }

    private readonly HostFileService _files;

    public HostFileDownloadHandler(HostFileService files) => _files = files;

    public override string CapabilityId => "host.file.download";

    public override async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var input = DeserializeOrThrow<DownloadInput>(envelope.Body);
            // Only dest is checked here; url and sha256 go to DownloadAsync exactly as received.
            if (string.IsNullOrEmpty(input.Dest))
            {
                return JobResult.Fail("dest required");
            }
            progress.Report($"info:download {input.Url} -> {input.Dest}");
            var bytes = await _files.DownloadAsync(input.Url, input.Dest, input.Sha256!, input.Mode, cancellationToken).ConfigureAwait(false);
            // bytes is the size DownloadAsync reports, echoed back with dest.
            return Json(new { dest = input.Dest, bytes });
        }
        catch (Exception ex)
        {
            // Any failure, cancellation and a hash mismatch reported by DownloadAsync included,
            // becomes a failed result carrying the exception message.
            return JobResult.Fail(ex.Message);
        }
    }
}
