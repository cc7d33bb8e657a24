using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Hub.BreakGlass;

namespace MelnoLia.Agent.Plugins.ModuleLib;

/// <summary>
/// The panel's Ed25519 module-signing key. The first use fetches
/// <c>GET {panel}/api/modules/signing-key</c> and pins the answer in panel-pubkey.json; while
/// that pin exists it is the only source and the panel is never asked again.
/// </summary>
public sealed class PanelPubkeyClient
{
    private const string SigningKeyPath = "/api/modules/signing-key";

    private readonly Func<HttpClient> _httpFactory;
    private readonly string _panelUrl;
    private readonly string _pinFile;
    private readonly ILogger<PanelPubkeyClient> _logger;
    // Two jobs that both find no pin fetch and pin once, not twice.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PanelPubkeyClient(Func<HttpClient> httpFactory, string panelUrl, string pinFile, ILogger<PanelPubkeyClient> logger)
    {
        _httpFactory = httpFactory;
        _panelUrl = panelUrl;
        _pinFile = pinFile;
        _logger = logger;
    }

    /// <summary>
    /// The pinned key's 32 raw bytes, fetching and pinning it first when no pin exists. Throws
    /// <see cref="InvalidOperationException"/> when the pin (or the fetched key) fails the pin
    /// rules of <see cref="PinnedPanelKey.TryLoad"/>.
    /// </summary>
    public async Task<byte[]> GetKeyAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_pinFile))
            {
                await FetchAndPinAsync(cancellationToken).ConfigureAwait(false);
            }
            if (!PinnedPanelKey.TryLoad(_pinFile, out var key, out var reason))
            {
                throw new InvalidOperationException("pinned panel signing key unusable: " + reason);
            }
            return key!;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task FetchAndPinAsync(CancellationToken cancellationToken)
    {
        string json;
        using (var http = _httpFactory())
        {
            json = await http.GetStringAsync(new Uri(new Uri(_panelUrl), SigningKeyPath), cancellationToken).ConfigureAwait(false);
        }

        // The answer is checked before it becomes the pin, so a key that fails the pin rules is
        // never pinned and the next job fetches again.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_pinFile))!);
        var tmp = _pinFile + ".tmp";
        await File.WriteAllTextAsync(tmp, json, cancellationToken).ConfigureAwait(false);
        if (!PinnedPanelKey.TryLoad(tmp, out _, out var reason))
        {
            File.Delete(tmp);
            throw new InvalidOperationException("panel served an unusable signing key: " + reason);
        }
        File.Move(tmp, _pinFile, overwrite: true);
        _logger.LogInformation("[modulelib] pinned the panel signing key from {Panel} in {PinFile}", _panelUrl, _pinFile);
    }
}
