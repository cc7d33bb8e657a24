using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Daemon;
using MelnoLia.Agent.Plugins.Virt;
using Tomlyn.Extensions.Configuration;

namespace MelnoLia.Agent.Tests.Daemon;

public sealed class DaemonJoinsTests
{
    [Fact]
    public void Toml_layers_reach_configuration_and_drop_a_disabled_builtin()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "agent.toml"), "[plugins.virt]\nenabled = false\n\n[Hub]\nServerUrl = \"https://old\"\n");
        // hub.toml exactly as `melnolia-agent enrol` writes it, layered after agent.toml.
        File.WriteAllText(Path.Combine(dir, "hub.toml"),
            "# Generated\n\n[Hub]\nServerUrl = \"https://localhost:5443\"\nAgentId   = \"3d4677fd-0d76-4678-bee9-0db43b11454f\"\nMaxParallelJobs = 1\n");

        var configuration = new ConfigurationBuilder()
            .SetBasePath(dir)
            .AddTomlFile("agent.toml", optional: true, reloadOnChange: false)
            .AddTomlFile("hub.toml", optional: true, reloadOnChange: false)
            .AddTomlFile("absent.toml", optional: true, reloadOnChange: false)
            .Build();

        Assert.Equal("https://localhost:5443", configuration["Hub:ServerUrl"]);
        Assert.Equal("3d4677fd-0d76-4678-bee9-0db43b11454f", configuration["Hub:AgentId"]);
        var enabled = BuiltInPlugins.FilterEnabled(configuration, NullLogger.Instance);
        Assert.Equal(4, enabled.Count);
        Assert.DoesNotContain(typeof(VirtAgentPlugin), enabled);
    }

    [Theory]
    [InlineData(typeof(VirtAgentPlugin), "virt")]
    [InlineData(typeof(MelnoLia.Agent.Plugins.ModuleLib.ModuleLibAgentPlugin), "modulelib")]
    [InlineData(typeof(DaemonJoinsTests), "daemonjoinstests")]
    public void Builtin_names_drop_the_AgentPlugin_suffix(Type type, string name) =>
        Assert.Equal(name, BuiltInPlugins.NameFor(type));

    [Theory]
    [InlineData(new[] { "--version" }, true, false)]
    [InlineData(new[] { "-h" }, false, true)]
    [InlineData(new[] { "--VERSION" }, false, false)]
    [InlineData(new[] { "--version", "x" }, false, false)]
    public void Only_a_sole_exact_flag_short_circuits(string[] args, bool version, bool help)
    {
        Assert.Equal(version, DaemonArgs.IsVersionFlag(args));
        Assert.Equal(help, DaemonArgs.IsHelpFlag(args));
    }
}
