using System.Text.Json.Serialization;

namespace MelnoLia.Agent.Core.Config;

/// <summary>
/// Configuration options for service discovery from configuration file.
/// </summary>
public sealed class ServicesConfigOptions
{
    /// <summary>
    /// Configuration section bound to these options.
    /// </summary>
    public const string SectionName = "Services";

    /// <summary>
    /// Path to the YAML services configuration file.
    /// </summary>
    public string ConfigPath { get; set; } = "/etc/melnolia-agent/services.yaml";

    /// <summary>
    /// Whether to validate service endpoints on startup.
    /// </summary>
    public bool ValidateEndpoints { get; set; } = true;

    /// <summary>
    /// Timeout in seconds for endpoint validation.
    /// </summary>
    public int ValidationTimeoutSeconds { get; set; } = 10;
}

/// <summary>
/// Root configuration model for services.yaml file.
/// </summary>
public sealed class ServicesConfig
{
    [JsonPropertyName("services")]
    public List<ServiceDefinition> Services { get; set; } = new();
}

/// <summary>
/// Represents a single service definition from configuration.
/// </summary>
public sealed class ServiceDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("capabilities")]
    public List<string> Capabilities { get; set; } = new();

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("serviceType")]
    public string? ServiceType { get; set; }

    [JsonPropertyName("auth")]
    public AuthConfig? Auth { get; set; }

    [JsonPropertyName("healthCheck")]
    public HealthCheckConfig? HealthCheck { get; set; }

    [JsonPropertyName("metadata")]
    public ServiceMetadata? Metadata { get; set; }
}

/// <summary>
/// Authentication configuration for a service.
/// </summary>
public sealed class AuthConfig
{
    [JsonPropertyName("scheme")]
    public string Scheme { get; set; } = string.Empty;

    [JsonPropertyName("secretRef")]
    public string? SecretRef { get; set; }
}

/// <summary>
/// Health check configuration for a service.
/// </summary>
public sealed class HealthCheckConfig
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("intervalSeconds")]
    public int IntervalSeconds { get; set; } = 60;

    [JsonPropertyName("timeoutSeconds")]
    public int TimeoutSeconds { get; set; } = 10;
}

/// <summary>
/// Metadata for a service.
/// </summary>
public sealed class ServiceMetadata
{
    [JsonPropertyName("isMonitored")]
    public bool IsMonitored { get; set; } = true;

    [JsonPropertyName("isCritical")]
    public bool IsCritical { get; set; } = false;
}
