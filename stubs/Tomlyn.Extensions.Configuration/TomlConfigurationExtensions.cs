// Stand-in for the Tomlyn.Extensions.Configuration package, which no registry here serves: the
// one call the daemon makes, handed on to the served CsToml.Extensions.Configuration.
using Microsoft.Extensions.Configuration;

namespace Tomlyn.Extensions.Configuration;

/// <summary>
/// Adds a TOML file to the configuration, as the daemon's config layering calls it. Tables
/// become sections, so <c>[plugins.ssh] enabled = false</c> reads as <c>plugins:ssh:enabled</c>.
/// </summary>
public static class TomlConfigurationExtensions
{
    public static IConfigurationBuilder AddTomlFile(
        this IConfigurationBuilder builder, string path, bool optional, bool reloadOnChange) =>
        CsToml.Extensions.Configuration.TomlConfigurationExtensions.AddTomlFile(builder, path, optional, reloadOnChange);
}
