/*
 * Checks that the services.yaml loader maps camelCase YAML keys and a nested metadata block onto
 * service rows, and that it fills in defaults when fields are omitted. A missing file yields an
 * empty list instead of an error. Every loader is built with ValidateEndpoints off, so the
 * loopback endpoints in the sample are accepted without validation.
 */
using MelnoLia.Agent.Core.Config;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace MelnoLia.Agent.Tests.Core;

/// <summary>services.yaml as the operator writes it, and the missing-file case.</summary>
public sealed class ConfiguredServiceLoaderTests
{
    /// <summary>
    /// Builds the loader without a DI container; Options.Create wraps settings that would otherwise
    /// come from configuration.
    /// </summary>
    private static ConfiguredServiceLoader Loader(string path) =>
        new(Options.Create(new ServicesConfigOptions { ConfigPath = path, ValidateEndpoints = false }),
            NullLogger<ConfiguredServiceLoader>.Instance);

    [Fact]
    public async Task Reads_services_by_their_yaml_names()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("melnolia-svc-").FullName, "services.yaml");
        await File.WriteAllTextAsync(path, """
            services:
              - name: grafana
                endpoint: http://127.0.0.1:3000
                serviceType: dashboard
                description: Dashboards
                capabilities: [metrics.read, metrics.query]
                metadata:
                  isMonitored: false
                  isCritical: true
              - name: cache
                endpoint: tcp://127.0.0.1:6379
            """);

        var rows = await Loader(path).LoadAsync(CancellationToken.None);

        Assert.Equal(2, rows.Count);
        var g = rows[0];
        Assert.Equal(("grafana", "http://127.0.0.1:3000", "dashboard", "Dashboards"), (g.Name, g.Endpoint, g.ServiceType, g.Description));
        Assert.Equal((false, true), (g.IsMonitored, g.IsCritical));
        // The cache entry has no metadata block, so its flags show the defaults: monitored true,
        // critical false.
        Assert.Equal((true, false), (rows[1].IsMonitored, rows[1].IsCritical));
    }

    [Fact]
    public async Task A_missing_file_means_no_services()
    {
        // A GUID directory that is never created guarantees the path does not exist.
        var rows = await Loader(Path.Combine(Path.GetTempPath(), "melnolia-none-" + Guid.NewGuid(), "services.yaml"))
            .LoadAsync(CancellationToken.None);
        Assert.Empty(rows);
    }
}
