using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MelnoLia.Agent.Plugins.NpmNet;

/// <summary>
/// Thrown when the engine API returns a non-2xx response. Carries the HTTP status
/// and the raw server response.
/// </summary>
public sealed class NpmNetApiException : Exception
{
    public NpmNetApiException(HttpStatusCode statusCode, string? responseBody, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode StatusCode { get; }

    public string? ResponseBody { get; }
}

/// <summary>
/// Thin, allow-listed shell over the npm-net engine HTTP API. Job handlers and
/// the plugin call these typed methods; they never construct raw HTTP requests.
///
/// Per request:
///   1. lazily obtain a login token (see "Auth" below),
///   2. send the authenticated request relative to the BaseAddress,
///   3. on 401, refresh the token once and retry the request,
///   4. on non-2xx throw <see cref="NpmNetApiException"/> carrying
///      <see cref="HttpResponseMessage.StatusCode"/> (except where a caller
///      interprets 404 itself).
/// The underlying <see cref="HttpClient"/> is owned by the plugin and is not
/// disposed here.
///
/// Auth: the client logs in (POST <c>/api/auth/login</c>) with the configured
/// email + password and caches the returned token, refreshing it once if a
/// request 401s.
/// </summary>
public sealed class NpmNetApiClient
{
    /// <summary>
    /// No leading slash, so the path resolves beneath the BaseAddress path.
    /// </summary>
    private const string ProxyHostsPath = "api/proxyhosts";
    private const string LoginPath = "api/auth/login";

    private readonly HttpClient _http;
    private readonly string _email;
    private readonly string _password;
    // Lazily obtained login token. Guarded by _loginGate so concurrent callers
    // log in at most once; the cached value is the bare token string.
    private string? _cachedToken;
    /// <summary>
    /// Per-instance gate: separate NpmNetApiClient instances each log in on their own.
    /// </summary>
    private readonly SemaphoreSlim _loginGate = new(1, 1);

    public NpmNetApiClient(HttpClient http, string email, string password)
    {
        _http = http;
        _email = email;
        _password = password;
    }

    /// <summary>
    /// Find an existing proxy host by any of its domain names (case-insensitive).
    /// The engine's <c>GET</c> returns the full list, so this is a client-side
    /// filter. Returns <c>null</c> when the domain has no proxy host.
    /// </summary>
    public async Task<ProxyHost?> FindByDomainAsync(string domain, CancellationToken ct)
    {
        var list = await SendAsync<List<ProxyHostWire>>(HttpMethod.Get, ProxyHostsPath, null, ct)
            .ConfigureAwait(false);

        // A JSON "null" list body yields a null result, the same as no match.
        var match = list?.FirstOrDefault(h =>
            h.DomainNames.Any(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)));
        return match?.ToModel();
    }

    /// <summary>
    /// Create a proxy host for <paramref name="domain"/> → <c>forwardHost:forwardPort</c>
    /// over plain <c>HTTP</c> (no certificate).
    /// </summary>
    public async Task<ProxyHost> CreateAsync(string domain, string forwardHost, int forwardPort, CancellationToken ct)
    {
        var body = BuildWritePayload(domain, forwardHost, forwardPort);
        var (status, respBody) = await SendRawAsync(HttpMethod.Post, ProxyHostsPath, body, ct)
            .ConfigureAwait(false);

        // A second 401 after the retry also arrives here as a non-2xx status.
        if (!IsSuccess(status))
            throw new NpmNetApiException(status, respBody,
                $"engine returned {(int)status} for POST {ProxyHostsPath}");

        // Unwrap an optional { proxyHost } envelope, tolerating a bare object too.
        return ParseProxyHostWire(respBody).ToModel();
    }

    /// <summary>
    /// Update proxy host <paramref name="id"/> to proxy <paramref name="domain"/> →
    /// <c>forwardHost:forwardPort</c> over plain HTTP. Returns the host re-read by id.
    /// </summary>
    public async Task<ProxyHost> UpdateAsync(int id, string domain, string forwardHost, int forwardPort, CancellationToken ct)
    {
        var body = BuildWritePayload(domain, forwardHost, forwardPort);
        var (status, respBody) = await SendRawAsync(HttpMethod.Put, $"{ProxyHostsPath}/{id}", body, ct)
            .ConfigureAwait(false);

        if (!IsSuccess(status))
            throw new NpmNetApiException(status, respBody,
                $"engine returned {(int)status} for PUT {ProxyHostsPath}/{id}");

        // Hydrate by id so the returned model reflects the engine's stored fields.
        ProxyHost? host = await GetByIdAsync(id, ct).ConfigureAwait(false);
        // This exception carries the PUT's 2xx status, so StatusCode alone does not show the
        // failure.
        if (host is null)
            throw new NpmNetApiException(status, respBody,
                $"proxy host {id} not found immediately after a successful update");
        return host;
    }

    private async Task<ProxyHost?> GetByIdAsync(int id, CancellationToken ct)
    {
        var (status, body) = await SendRawAsync(HttpMethod.Get, $"{ProxyHostsPath}/{id}", null, ct)
            .ConfigureAwait(false);

        // 404 means absent, not an error, for this lookup.
        if (status == HttpStatusCode.NotFound)
            return null;
        if (!IsSuccess(status))
            throw new NpmNetApiException(status, body,
                $"engine returned {(int)status} for GET {ProxyHostsPath}/{id}");

        return JsonSerializer.Deserialize<ProxyHostWire>(body, JsonOptions)?.ToModel();
    }

    /// <summary>
    /// Parse a create response, unwrapping an optional
    /// <c>{ proxyHost, … }</c> envelope and tolerating a bare object.
    /// </summary>
    private static ProxyHostWire ParseProxyHostWire(string? body)
    {
        // A null or empty body throws JsonException here, not NpmNetApiException.
        using var doc = JsonDocument.Parse(body ?? string.Empty);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("proxyHost", out var envelope))
        {
            return JsonSerializer.Deserialize<ProxyHostWire>(envelope.GetRawText(), JsonOptions)
                ?? new ProxyHostWire();
        }
        // A literal "null" body yields a default ProxyHostWire instead of null.
        return JsonSerializer.Deserialize<ProxyHostWire>(body ?? string.Empty, JsonOptions)
            ?? new ProxyHostWire();
    }

    /// <summary>
    /// Delete proxy host <paramref name="id"/> by id.
    ///
    /// Returns <c>true</c> when the host is gone — a 2xx delete or an HTTP 404
    /// "already deleted". Any other non-2xx response THROWS, so a failed delete
    /// can never be reported as success.
    /// </summary>
    public async Task<bool> DeleteAsync(int id, CancellationToken ct)
    {
        var (status, body) = await SendRawAsync(HttpMethod.Delete, $"{ProxyHostsPath}/{id}", null, ct)
            .ConfigureAwait(false);

        // Callers cannot tell "deleted now" from "already absent"; both return true.
        if (status == HttpStatusCode.NotFound)
            return true; // already deleted — verified gone.
        if (!IsSuccess(status))
            throw new NpmNetApiException(status, body,
                $"engine returned {(int)status} deleting proxy host {id}");

        return true;
    }

    // --- write-body construction ---------------------------------------

    /// <summary>
    /// Build the create/update body for an HTTP-only proxy host (no certificate).
    /// </summary>
    private static string BuildWritePayload(string domain, string forwardHost, int forwardPort)
    {
        // The names are already lowercase snake_case, so the Web camelCase policy leaves them
        // unchanged. Web defaults also write null members, so the null ids are sent explicitly.
        var payload = new
        {
            domain_names = new[] { domain },
            forward_scheme = "http",
            forward_host = forwardHost,
            forward_port = forwardPort,
            ssl_forced = false,
            http2_support = true,
            hsts_enabled = true,
            hsts_subdomains = true,
            block_exploits = true,
            caching = false,
            advanced_config = (string?)null,
            certificate_id = (int?)null,      // no certificate (HTTP-only)
            websocket_support = false,
            access_list_id = (int?)null,
            trusted_domains = false,
            s3_media = false,
            trusted_certificates = (int?)null,
            container_id = (int?)null,
            forward_path = (string?)null,
            allow_leaky_bucket = false,
            retries = 0,
            require_https = false,
            hsts_preload = false,
        };
        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Send a request with bearer auth and return the status + raw body WITHOUT
    /// throwing for non-2xx (callers decide how to interpret 404/409/etc.). Throws
    /// only on transport/auth failures. On a 401 the cached login token is dropped
    /// and the request is retried once with a freshly-obtained token (the token may
    /// have expired); a second 401 propagates as a non-2xx status to the caller.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> SendRawAsync(
        HttpMethod method, string path, string? jsonBody, CancellationToken ct)
    {
        // A token is obtained before the first send, so an unusable login throws before any proxy
        // request goes out.
        var token = await EnsureTokenAsync(forceRefresh: false, ct).ConfigureAwait(false);
        var first = await SendOnceAsync(method, path, jsonBody, token, ct).ConfigureAwait(false);

        // Only 401 triggers a refresh; 403 and other statuses return at once.
        if (first.Status != HttpStatusCode.Unauthorized)
            return first;

        // Token likely expired — refresh once and retry.
        var refreshed = await EnsureTokenAsync(forceRefresh: true, ct).ConfigureAwait(false);
        // The retry's result is returned as is, including a second 401.
        return await SendOnceAsync(method, path, jsonBody, refreshed, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One bearer-authenticated request. Request and response are disposed
    /// before returning; only the status and body string are handed back.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> SendOnceAsync(
        HttpMethod method, string path, string? jsonBody, string token, CancellationToken ct)
    {
        // A new HttpRequestMessage per attempt is required because a request message cannot be
        // sent twice.
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read for every status so NpmNetApiException can carry it.
        var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (response.StatusCode, responseBody);
    }

    /// <summary>
    /// Send a request and require a 2xx, then deserialize JSON. Used by the
    /// typed GETs.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, string? jsonBody, CancellationToken ct)
    {
        var (status, body) = await SendRawAsync(method, path, jsonBody, ct).ConfigureAwait(false);
        if (!IsSuccess(status))
            throw new NpmNetApiException(status, body, $"engine returned {(int)status} for {method} {path}");

        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    // --- login / one-shot token ---------------------------------------

    /// <summary>
    /// Return a usable login token. If not forcing a refresh and a token is cached,
    /// return it. Otherwise (re)login with the configured email + password. Throws
    /// NpmNetApiException if login is rejected or returns no token.
    /// </summary>
    private async Task<string> EnsureTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        // Fast path outside the gate; an empty cached string is treated as no token.
        if (!forceRefresh && _cachedToken is { Length: > 0 } cached)
            return cached;

        await _loginGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Double-checked: another waiter may have refreshed while we were queued.
            if (!forceRefresh && _cachedToken is { Length: > 0 } again)
                return again;

            var token = await LoginAsync(ct).ConfigureAwait(false);
            // The cache changes only after a successful login; a failed login leaves the previous
            // token in place.
            _cachedToken = token;
            return _cachedToken;
        }
        finally
        {
            _loginGate.Release();
        }
    }

    private async Task<string> LoginAsync(CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(new
        {
            email = _email,
            password = _password,
        }, JsonOptions);

        // The login request carries no Authorization header.
        using var request = new HttpRequestMessage(HttpMethod.Post, LoginPath)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Only the base URL goes into error messages; the credentials never do.
        var baseUrl = _http.BaseAddress?.ToString() ?? "(unknown engine)";
        if (!response.IsSuccessStatusCode)
        {
            throw new NpmNetApiException(response.StatusCode, body,
                $"npm-net login to {baseUrl} was rejected ({(int)response.StatusCode}); check engine_email/engine_password");
        }

        // Login response: { "user": {...}, "token": "<session-jwt>" }.
        string? token = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("token", out var tokenProp)
                && tokenProp.ValueKind == JsonValueKind.String)
            {
                token = tokenProp.GetString();
            }
        }
        catch (JsonException)
        {
            // handled below — no token → exception
        }

        // An empty string token counts as missing.
        if (string.IsNullOrEmpty(token))
            throw new NpmNetApiException(response.StatusCode, body,
                $"npm-net login to {baseUrl} succeeded but the response had no token");

        return token;
    }

    /// <summary>
    /// 1xx and 3xx statuses count as failures.
    /// </summary>
    private static bool IsSuccess(HttpStatusCode status) =>
        (int)status >= 200 && (int)status < 300;

    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
