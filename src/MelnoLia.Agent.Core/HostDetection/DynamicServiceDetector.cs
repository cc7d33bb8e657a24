using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Core.HostDetection;

/// <summary>
/// Rule-driven (panel database) service detection. <see cref="RefreshRulesAsync"/> fetches the
/// <see cref="AgentDetectionRule"/> list for this agent's version from the panel and keeps the
/// enabled rules; <see cref="DetectAsync"/> checks them against the host: installed packages
/// (<c>dpkg-query</c>), active systemd units (<c>systemctl is-active</c>), listening ports (<c>/proc/net/tcp*</c>, <c>/proc/net/udp*</c>),
/// process names (<c>/proc/*/comm</c>) and running container images (<c>docker ps</c> /
/// <c>podman ps</c> where present). The first matching rule of a plugin gives that plugin's one
/// <see cref="DetectedService"/>; plugins with no match are left out.
/// </summary>
public sealed class DynamicServiceDetector
{
    /// <summary>The panel path <c>PanelApiClient.GetDetectionRulesAsync</c> uses too.</summary>
    private const string RulesPath = "/api/modules/plugins/detection-rules";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The kernel keeps the first 15 bytes of a process name in comm.</summary>
    private const int CommLength = 15;

    private readonly HttpClient _http;
    private readonly IProcessRunner _runner;
    private readonly ILogger<DynamicServiceDetector> _logger;
    private readonly string _agentVersion;
    private volatile IReadOnlyList<AgentDetectionRule> _rules = [];

    public DynamicServiceDetector(
        HttpClient httpClient,
        IProcessRunner? runner,
        ILogger<DynamicServiceDetector> logger,
        string agentVersion)
    {
        _http = httpClient;
        _runner = runner ?? new ProcessRunner();
        _logger = logger;
        _agentVersion = agentVersion;
    }

    /// <summary>
    /// Replaces the rule set with the panel's current one. A failed fetch throws and leaves the
    /// previous rules in place.
    /// </summary>
    public async Task RefreshRulesAsync(CancellationToken ct)
    {
        var requestUri = $"{RulesPath}?agentVersion={Uri.EscapeDataString(_agentVersion)}";
        var fetched = await _http.GetFromJsonAsync<AgentDetectionRule[]>(requestUri, Json, ct).ConfigureAwait(false) ?? [];
        // The panel selects rules by agent version; only enabled rules are kept.
        _rules = fetched.Where(r => r.IsEnabled).ToArray();
        _logger.LogDebug("Loaded {Count} of {Total} detection rule(s)", _rules.Count, fetched.Length);
    }

    /// <summary>Matches the current rules against the host; one entry per detected plugin.</summary>
    public async Task<IReadOnlyList<DetectedService>> DetectAsync(CancellationToken ct)
    {
        var rules = _rules;
        var host = new HostFacts(this, ct);
        var found = new List<DetectedService>();
        foreach (var plugin in rules.GroupBy(r => r.PluginName, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var rule in plugin)
            {
                if (await MatchAsync(rule, host).ConfigureAwait(false) is { } hit)
                {
                    found.Add(new DetectedService(plugin.Key, true, hit.Method, hit.Value,
                        new Dictionary<string, string> { ["ruleId"] = rule.Id.ToString() }));
                    break;
                }
            }
        }

        return found;
    }

    private static async Task<(string Method, string Value)?> MatchAsync(AgentDetectionRule rule, HostFacts host)
    {
        foreach (var name in rule.PackageNames ?? [])
        {
            if ((await host.Packages.ConfigureAwait(false)).Contains(name)) return ("package", name);
        }

        foreach (var unit in rule.SystemdUnits ?? [])
        {
            if (await host.IsUnitActiveAsync(unit).ConfigureAwait(false)) return ("systemdUnit", unit);
        }

        foreach (var port in rule.Ports ?? [])
        {
            var protocol = string.IsNullOrWhiteSpace(port.Protocol) ? "tcp" : port.Protocol.ToLowerInvariant();
            if (host.ListeningPorts.Contains((protocol, port.Port))) return ("port", $"{port.Port}/{protocol}");
        }

        foreach (var name in rule.ProcessNames ?? [])
        {
            var comm = name.Length > CommLength ? name[..CommLength] : name;
            if (host.ProcessNames.Contains(comm)) return ("processName", name);
        }

        foreach (var image in rule.ContainerImages ?? [])
        {
            if (string.IsNullOrEmpty(image)) continue;
            var running = (await host.ContainerImages.ConfigureAwait(false))
                .FirstOrDefault(i => i.Contains(image, StringComparison.OrdinalIgnoreCase));
            if (running is not null) return ("containerImage", running);
        }

        return null;
    }

    /// <summary>Host facts for one detection pass, each read at most once and only when a rule needs it.</summary>
    private sealed class HostFacts
    {
        private readonly DynamicServiceDetector _owner;
        private readonly CancellationToken _ct;
        private readonly Dictionary<string, bool> _units = new(StringComparer.Ordinal);
        private Task<HashSet<string>>? _packages;
        private HashSet<(string, int)>? _ports;
        private HashSet<string>? _processes;
        private Task<List<string>>? _images;

        public HostFacts(DynamicServiceDetector owner, CancellationToken ct)
        {
            _owner = owner;
            _ct = ct;
        }

        public Task<HashSet<string>> Packages => _packages ??= LoadPackagesAsync();

        public HashSet<(string Protocol, int Port)> ListeningPorts => _ports ??= LoadPorts();

        public HashSet<string> ProcessNames => _processes ??= LoadProcessNames();

        public Task<List<string>> ContainerImages => _images ??= LoadImagesAsync();

        public async Task<bool> IsUnitActiveAsync(string unit)
        {
            if (!_units.TryGetValue(unit, out var active))
            {
                var result = await _owner._runner.TryRunAsync("systemctl", ["is-active", "--quiet", unit], _owner._logger, _ct).ConfigureAwait(false);
                _units[unit] = active = result is { Success: true };
            }

            return active;
        }

        private async Task<HashSet<string>> LoadPackagesAsync()
        {
            var installed = new HashSet<string>(StringComparer.Ordinal);
            var result = await _owner._runner.TryRunAsync("dpkg-query", ["-W", "-f=${db:Status-Abbrev}\t${Package}\n"], _owner._logger, _ct).ConfigureAwait(false);
            if (result is not { Success: true }) return installed;
            foreach (var line in result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // "ii \tnginx": the second status letter 'i' means installed.
                var parts = line.Split('\t', 2);
                if (parts.Length == 2 && parts[0].Length >= 2 && parts[0][1] == 'i') installed.Add(parts[1].Trim());
            }

            return installed;
        }

        private HashSet<(string, int)> LoadPorts()
        {
            var ports = new HashSet<(string, int)>();
            // TCP sockets in LISTEN (0A), UDP sockets bound and unconnected (07).
            foreach (var (file, protocol, state) in new[]
                     {
                         ("/proc/net/tcp", "tcp", "0A"), ("/proc/net/tcp6", "tcp", "0A"),
                         ("/proc/net/udp", "udp", "07"), ("/proc/net/udp6", "udp", "07"),
                     })
            {
                try
                {
                    if (!File.Exists(file)) continue;
                    foreach (var line in File.ReadLines(file).Skip(1))
                    {
                        var cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (cols.Length < 4 || cols[3] != state) continue;
                        var local = cols[1];
                        var colon = local.LastIndexOf(':');
                        if (colon >= 0 && int.TryParse(local[(colon + 1)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var port))
                        {
                            ports.Add((protocol, port));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _owner._logger.LogDebug(ex, "Could not read {File}", file);
                }
            }

            return ports;
        }

        private HashSet<string> LoadProcessNames()
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (var dir in Directory.EnumerateDirectories("/proc"))
                {
                    if (!Path.GetFileName(dir).All(char.IsAsciiDigit)) continue;
                    try
                    {
                        names.Add(File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n'));
                    }
                    catch { /* the process exited meanwhile */ }
                }
            }
            catch (Exception ex)
            {
                _owner._logger.LogDebug(ex, "Could not list /proc");
            }

            return names;
        }

        private async Task<List<string>> LoadImagesAsync()
        {
            var images = new List<string>();
            foreach (var tool in new[] { "docker", "podman" })
            {
                var result = await _owner._runner.TryRunAsync(tool, ["ps", "--format", "{{.Image}}"], _owner._logger, _ct).ConfigureAwait(false);
                if (result is { Success: true })
                {
                    images.AddRange(result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                }
            }

            return images;
        }
    }
}
