using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// host.role.apply: hands <c>{"role", "parameters"?}</c> to the privileged role helper through
/// <see cref="IRoleHelperIo"/>. The request file carries <c>{"requestId", "role", "parameters"}</c>;
/// the helper appends to its log and answers with a result file
/// <c>{"requestId", "success", "message"}</c>. Only one request is in flight at a time, and the
/// request is removed once the job ends.
/// </summary>
internal sealed class HostRoleApplyHandler : HostHandlerBase
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web);

    private sealed class RoleInput
    {
        [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
        [JsonPropertyName("parameters")] public JsonElement? Parameters { get; set; }
    }

    private sealed record RoleRequest(string RequestId, string Role, JsonElement? Parameters);

    private sealed record RoleResult(string? RequestId, bool Success, string? Message);

    private readonly IRoleHelperIo _io;
    private readonly TimeSpan _timeout;

    public HostRoleApplyHandler(IRoleHelperIo io, TimeSpan? timeout = null)
    {
        _io = io;
        // Applying a role may install packages, so the helper gets a generous bound.
        _timeout = timeout ?? TimeSpan.FromMinutes(15);
    }

    public override string CapabilityId => "host.role.apply";

    public override async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        RoleInput input;
        try
        {
            input = DeserializeOrThrow<RoleInput>(envelope.Body);
        }
        catch (Exception ex)
        {
            return JobResult.Fail(ex.Message);
        }
        if (string.IsNullOrEmpty(input.Role))
        {
            return JobResult.Fail("role required");
        }
        // A request still on disk belongs to another job (or a helper that never answered); it is
        // left alone.
        if (_io.RequestExists())
        {
            return JobResult.Fail("another role request is pending");
        }

        // Every step of a job shares its JobId, so each request gets its own id.
        var requestId = Guid.NewGuid().ToString();
        // Lines already in the log belong to earlier requests.
        var seen = _io.ReadLogLines().Length;
        try
        {
            await _io.WriteRequestAsync(JsonSerializer.Serialize(new RoleRequest(requestId, input.Role, input.Parameters), WireOptions), cancellationToken).ConfigureAwait(false);
            progress.Report($"info:role {input.Role} requested");
            var clock = Stopwatch.StartNew();
            while (true)
            {
                // The result is read before the log, so every line the helper wrote ahead of its
                // result is reported below.
                var raw = _io.ReadResult();
                var result = TryParse(raw);
                var lines = _io.ReadLogLines();
                if (lines.Length < seen)
                {
                    seen = 0; // the helper started a new log
                }
                for (; seen < lines.Length; seen++)
                {
                    progress.Report($"stdout:{lines[seen]}");
                }

                // A result left from an earlier request carries another id and is not ours.
                if (result is not null && result.RequestId == requestId)
                {
                    return result.Success
                        ? JobResult.Ok(raw!)
                        : JobResult.Fail(result.Message ?? $"role {input.Role} failed", raw!);
                }
                if (clock.Elapsed >= _timeout)
                {
                    return JobResult.Fail($"role helper gave no result within {_timeout.TotalSeconds:0}s");
                }
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        // A cancelled job is left to the dispatcher, which reports it as cancelled by operator.
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return JobResult.Fail(ex.Message);
        }
        finally
        {
            _io.DeleteRequest();
        }
    }

    /// <summary>Null while there is no result or it is still being written.</summary>
    private static RoleResult? TryParse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try { return JsonSerializer.Deserialize<RoleResult>(raw, WireOptions); }
        catch (JsonException) { return null; }
    }
}
