/*
 * Flattens every plugin in a registry into capability, quota, plugin and classification rows, adds
 * optional detected and configured host services, and serializes everything as one camelCase JSON
 * object. BuildJson walks the registry once and runs each quota and classification claim through
 * its validator before recording it; nothing here catches, so any exception from a validator
 * propagates out of BuildJson and no JSON is produced. Configured services pass through
 * TransformConfiguredServiceToWire, which splits an absolute endpoint into host, port and scheme
 * and uses ParseServiceType to map free-text types onto a fixed enum. The nested private records
 * define the JSON shape.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Config;
using MelnoLia.Agent.Core.HostDetection;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Builds the capability manifest payload from the local agent's plugin registry.
/// </summary>
public sealed class CapabilityManifestBuilder
{
    /// <summary>
    /// Web defaults give camelCase property names. Null values are left out, so a capability's null
    /// Services or a quota with no window never appears in the output. Enums are written as
    /// camelCase strings, so WebServer becomes "webServer", and integer enum values are refused
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };

    private readonly PluginRegistry _registry;
    /// <summary>
    /// May be null. In that case every plugin row gets a null ServiceName and ServiceVersion, and
    /// the serializer then drops both.
    /// </summary>
    private readonly ServiceVersionCache? _serviceVersions;

    public CapabilityManifestBuilder(PluginRegistry registry, ServiceVersionCache? serviceVersions = null)
    {
        _registry = registry;
        _serviceVersions = serviceVersions;
    }

    public string BuildJson(
        IReadOnlyList<DetectedHostService>? detectedServices = null,
        IReadOnlyList<ConfiguredServiceRow>? configuredServices = null)
    {
        var capabilities = new List<CapabilityRow>();
        var quotas = new List<QuotaRow>();
        var plugins = new List<PluginRow>();
        var classifications = new List<ClassificationRow>();

        foreach (var plugin in _registry.Plugins)
        {
            // Holds only this plugin's capability ids, for its PluginRow, while capabilities
            // accumulates rows across all plugins. Duplicate ids are kept as they are.
            var ids = new List<string>(plugin.Capabilities.Count);
            foreach (var cap in plugin.Capabilities)
            {
                // Services is null here, so this field is never written.
                capabilities.Add(new CapabilityRow(cap.Id, plugin.Version, Services: null));
                ids.Add(cap.Id);
            }

            var quotaKeys = new List<string>(plugin.Quotas.Count);
            foreach (var quota in plugin.Quotas)
            {
                // Validation happens before the row is added, so a quota that fails stops the
                // whole manifest rather than being skipped.
                QuotaDimensionValidator.Validate(quota);
                // The "c" format is the invariant TimeSpan form: 90 minutes becomes "01:30:00" and
                // one day becomes "1.00:00:00".
                quotas.Add(new QuotaRow(
                    PluginName: plugin.Name,
                    PluginVersion: plugin.Version,
                    Key: quota.Key,
                    DisplayName: quota.DisplayName,
                    Description: quota.Description,
                    Unit: quota.Unit,
                    Kind: quota.Kind,
                    EnforcementCapability: quota.EnforcementCapability,
                    DefaultLimit: quota.DefaultLimit,
                    AbsoluteMax: quota.AbsoluteMax,
                    Window: quota.Window.HasValue ? quota.Window.Value.ToString("c") : null));
                quotaKeys.Add(quota.Key);
            }

            // Keyed by plugin name, and the result may be null.
            var svcVer = _serviceVersions?.Get(plugin.Name);
            plugins.Add(new PluginRow(
                plugin.Name,
                plugin.Version,
                PluginHasher.ComputeHash(plugin),
                ids,
                quotaKeys,
                svcVer?.ServiceName,
                svcVer?.Version));

            foreach (var claim in plugin.Classifications)
            {
                // Each claim is checked against this plugin's own capability list, not against
                // capabilities from other plugins.
                ClassificationClaimValidator.Validate(claim, plugin.Capabilities);
                classifications.Add(new ClassificationRow(
                    PluginName: plugin.Name,
                    PluginVersion: plugin.Version,
                    ClassificationId: claim.ClassificationId,
                    ContractVersion: claim.ContractVersion,
                    Verbs: claim.VerbBindings.Select(b => new VerbBindingRow(b.Verb, b.CapabilityId)).ToList()));
            }
        }

        // Null inputs become empty lists, so detectedServices and configuredServices are always
        // written as arrays instead of being dropped as nulls.
        var detected = detectedServices?
            .Select(s => new DetectedServiceRow(s.PackageName, s.IsInstalled, s.SystemdUnit, s.IsUnitActive))
            .ToList() ?? new List<DetectedServiceRow>();

        var configured = configuredServices?
            .Select(TransformConfiguredServiceToWire)
            .ToList() ?? new List<ConfiguredServiceWire>();

        return JsonSerializer.Serialize(
            new ManifestEnvelope(capabilities, quotas, plugins, detected, configured, classifications),
            JsonOptions);
    }

    private static ConfiguredServiceWire TransformConfiguredServiceToWire(ConfiguredServiceRow row)
    {
        string? url = null;
        string? ipAddress = null;
        int? port = null;
        string? protocol = null;

        if (Uri.TryCreate(row.Endpoint, UriKind.Absolute, out var uri))
        {
            url = row.Endpoint;
            ipAddress = uri.Host;
            port = uri.Port;
            protocol = uri.Scheme.ToUpperInvariant();
        }

        var serviceType = ParseServiceType(row.ServiceType);

        return new ConfiguredServiceWire(
            Name: row.Name,
            Version: null,
            Description: row.Description,
            ServiceType: serviceType,
            Url: url,
            IpAddress: ipAddress,
            Port: port,
            Protocol: protocol,
            ContainerId: null,
            ContainerImage: null,
            ConfigPath: null,
            DataPath: null,
            IsMonitored: row.IsMonitored,
            IsCritical: row.IsCritical);
    }

    /// <summary>
    /// The input is lowercased and trimmed before matching, so " Redis " maps to Cache. Null,
    /// whitespace and unrecognized values all give Other.
    /// </summary>
    private static NetworkOpsServiceType ParseServiceType(string? serviceType)
    {
        if (string.IsNullOrWhiteSpace(serviceType))
        {
            return NetworkOpsServiceType.Other;
        }

        return serviceType.ToLowerInvariant().Trim() switch
        {
            "web" or "webserver" or "http" or "https" => NetworkOpsServiceType.WebServer,
            "sql" or "mysql" or "mssql" or "db" or "database" or "postgres" => NetworkOpsServiceType.Database,
            "memcached" or "cache" or "redis" => NetworkOpsServiceType.Cache,
            "kafka" or "mq" or "rabbitmq" or "messagequeue" or "rabbit" => NetworkOpsServiceType.MessageQueue,
            "dns" or "dnsserver" => NetworkOpsServiceType.DnsServer,
            "mail" or "smtp" or "imap" or "mailserver" => NetworkOpsServiceType.MailServer,
            _ => NetworkOpsServiceType.Other,
        };
    }

    /// <summary>
    /// Serialized as the top-level object with six arrays named capabilities, quotas, plugins,
    /// detectedServices, configuredServices and classifications.
    /// </summary>
    private sealed record ManifestEnvelope(
        IReadOnlyList<CapabilityRow> Capabilities,
        IReadOnlyList<QuotaRow> Quotas,
        IReadOnlyList<PluginRow> Plugins,
        IReadOnlyList<DetectedServiceRow> DetectedServices,
        IReadOnlyList<ConfiguredServiceWire> ConfiguredServices,
        IReadOnlyList<ClassificationRow> Classifications);

    private sealed record DetectedServiceRow(string PackageName, bool IsInstalled, string? SystemdUnit, bool IsUnitActive);

    private sealed record CapabilityRow(string Id, string Version, string? Services);

    private sealed record QuotaRow(
        string PluginName,
        string PluginVersion,
        string Key,
        string DisplayName,
        string Description,
        QuotaUnit Unit,
        QuotaKind Kind,
        string EnforcementCapability,
        long DefaultLimit,
        long? AbsoluteMax,
        string? Window);

    private sealed record PluginRow(
        string Name,
        string Version,
        string Hash,
        IReadOnlyList<string> Capabilities,
        IReadOnlyList<string> Quotas,
        string? ServiceName,
        string? ServiceVersion);

    private sealed record ClassificationRow(
        string PluginName,
        string PluginVersion,
        string ClassificationId,
        string ContractVersion,
        IReadOnlyList<VerbBindingRow> Verbs);

    private sealed record VerbBindingRow(string Verb, string CapabilityId);

    private sealed record ConfiguredServiceWire(
        string Name,
        string? Version,
        string? Description,
        NetworkOpsServiceType ServiceType,
        string? Url,
        string? IpAddress,
        int? Port,
        string? Protocol,
        string? ContainerId,
        string? ContainerImage,
        string? ConfigPath,
        string? DataPath,
        bool IsMonitored,
        bool IsCritical);

    private enum NetworkOpsServiceType
    {
        /// <summary>
        /// ParseServiceType never returns this value, so configured services never carry "unknown".
        /// </summary>
        Unknown,
        WebServer,
        Database,
        Cache,
        MessageQueue,
        DnsServer,
        MailServer,
        Other,
    }
}
