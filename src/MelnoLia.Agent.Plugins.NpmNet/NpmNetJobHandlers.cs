using System.Net.Http.Headers;
using System.Text.Json;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.NpmNet;

/// <summary>
/// <c>npmnet.engine</c>: reports the engine's health from <c>&lt;engine_url&gt;/api/cluster/health</c>,
/// sending <c>engine_token</c> as a bearer token when one is configured. The body is the
/// engine's health JSON.
/// </summary>
public sealed class NpmNetEngineStatusHandler : IJobHandler
{
    private static readonly HttpClient Http = new();

    private readonly Func<string> _engineUrl;
    private readonly string _token;

    public NpmNetEngineStatusHandler(Func<string> engineUrl, string token)
    {
        _engineUrl = engineUrl;
        _token = token;
    }

    public string CapabilityId => NpmNetAgentPlugin.EngineCapability;

    public async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var url = _engineUrl() + "/api/cluster/health";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (_token.Length > 0)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? JobResult.Ok(body)
                : JobResult.Fail($"engine returned {(int)response.StatusCode} for GET {url}", body);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return JobResult.Fail($"engine health at {url} failed: {ex.Message}");
        }
    }
}

/// <summary>
/// Base of the npmnet proxy jobs: reads the body as <see cref="NpmNetJobInput"/> and turns a
/// thrown error into a failed result (a cancellation of the job itself still propagates).
/// </summary>
internal abstract class NpmNetProxyJobHandler : IJobHandler
{
    private readonly Func<NpmNetApiClient> _client;

    protected NpmNetProxyJobHandler(Func<NpmNetApiClient> client) => _client = client;

    public abstract string CapabilityId { get; }

    public async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            return await RunAsync(NpmNetJobInput.Parse(envelope), _client(), progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return JobResult.Fail(ex.Message);
        }
    }

    protected abstract Task<JobResult> RunAsync(NpmNetJobInput input, NpmNetApiClient api, IProgress<string> progress, CancellationToken cancellationToken);
}

/// <summary>
/// <c>npmnet.proxy.upsert</c>: <c>{domain, forwardHost, forwardPort}</c> → updates the domain's
/// proxy host when one exists, else creates it; the body says which.
/// </summary>
internal sealed class NpmNetProxyUpsertHandler : NpmNetProxyJobHandler
{
    public NpmNetProxyUpsertHandler(Func<NpmNetApiClient> client) : base(client) { }

    public override string CapabilityId => NpmNetAgentPlugin.ProxyUpsertCapability;

    protected override async Task<JobResult> RunAsync(NpmNetJobInput input, NpmNetApiClient api, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var existing = await api.FindByDomainAsync(input.Domain, cancellationToken).ConfigureAwait(false);
        var host = existing is null
            ? await api.CreateAsync(input.Domain, input.ForwardHost, input.ForwardPort, cancellationToken).ConfigureAwait(false)
            : await api.UpdateAsync(existing.Id, input.Domain, input.ForwardHost, input.ForwardPort, cancellationToken).ConfigureAwait(false);
        var action = existing is null ? "created" : "updated";
        progress.Report($"info:proxy host {host.Id} {action} for {input.Domain}");
        return JobResult.Ok(JsonSerializer.Serialize(new { action, proxyHost = host }, NpmNetJobInput.JsonOptions));
    }
}

/// <summary>
/// <c>npmnet.proxy.verify</c>: <c>{domain, forwardHost, forwardPort}</c> → fails unless the
/// domain's proxy host exists, is enabled and forwards to that host and port.
/// </summary>
internal sealed class NpmNetProxyVerifyHandler : NpmNetProxyJobHandler
{
    public NpmNetProxyVerifyHandler(Func<NpmNetApiClient> client) : base(client) { }

    public override string CapabilityId => NpmNetAgentPlugin.ProxyVerifyCapability;

    protected override async Task<JobResult> RunAsync(NpmNetJobInput input, NpmNetApiClient api, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var host = await api.FindByDomainAsync(input.Domain, cancellationToken).ConfigureAwait(false);
        if (host is null)
            return JobResult.Fail($"no proxy host for {input.Domain}");
        var body = JsonSerializer.Serialize(host, NpmNetJobInput.JsonOptions);
        if (!host.Enabled)
            return JobResult.Fail($"proxy host {host.Id} for {input.Domain} is disabled", body);
        if (!string.Equals(host.ForwardHost, input.ForwardHost, StringComparison.OrdinalIgnoreCase)
            || host.ForwardPort != input.ForwardPort)
        {
            return JobResult.Fail(
                $"proxy host {host.Id} for {input.Domain} forwards to {host.ForwardHost}:{host.ForwardPort}, "
                + $"expected {input.ForwardHost}:{input.ForwardPort}", body);
        }
        return JobResult.Ok(body);
    }
}

/// <summary>
/// <c>npmnet.proxy.delete</c>: <c>{domain}</c> → deletes the domain's proxy host by its id; a
/// domain without one counts as deleted.
/// </summary>
internal sealed class NpmNetProxyDeleteHandler : NpmNetProxyJobHandler
{
    public NpmNetProxyDeleteHandler(Func<NpmNetApiClient> client) : base(client) { }

    public override string CapabilityId => NpmNetAgentPlugin.ProxyDeleteCapability;

    protected override async Task<JobResult> RunAsync(NpmNetJobInput input, NpmNetApiClient api, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var host = await api.FindByDomainAsync(input.Domain, cancellationToken).ConfigureAwait(false);
        if (host is null)
            return JobResult.Ok($"no proxy host for {input.Domain}; nothing to delete");
        await api.DeleteAsync(host.Id, cancellationToken).ConfigureAwait(false);
        return JobResult.Ok($"proxy host {host.Id} for {input.Domain} deleted");
    }
}

/// <summary>
/// <c>npmnet.proxy.probe</c>: <c>{url}</c> → GETs the public URL and succeeds on 2xx/3xx only.
/// </summary>
public sealed class NpmNetProxyProbeHandler : IJobHandler
{
    private readonly Func<HttpClient> _http;

    public NpmNetProxyProbeHandler(Func<HttpClient> http) => _http = http;

    public string CapabilityId => NpmNetAgentPlugin.ProxyProbeCapability;

    public async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            var url = NpmNetJobInput.Parse(envelope).Url;
            using var response = await _http().GetAsync(url, cancellationToken).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var message = $"GET {url} answered {status}";
            return status is >= 200 and < 400 ? JobResult.Ok(message) : JobResult.Fail(message);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return JobResult.Fail(ex.Message);
        }
    }
}

/// <summary>
/// The npmnet job body (Web JSON, camelCase): <c>domain</c>, <c>forwardHost</c>,
/// <c>forwardPort</c> for the proxy jobs, <c>url</c> for the probe.
/// </summary>
internal sealed record NpmNetJobInput(string Domain = "", string ForwardHost = "", int ForwardPort = 0, string Url = "")
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static NpmNetJobInput Parse(JobEnvelope envelope) =>
        JsonSerializer.Deserialize<NpmNetJobInput>(envelope.Body ?? string.Empty, JsonOptions)
        ?? throw new InvalidOperationException("Empty npmnet job body.");
}
