/*
 * Checks daemon startup helpers. Configuration can disable a built-in plugin by its short name,
 * and a file lock admits one holder and reports that holder's process id. Built-in names are
 * derived from the type name, and the version and help flags short-circuit only as the sole
 * argument in exact case.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Daemon;
using MelnoLia.Agent.Plugins.Virt;

namespace MelnoLia.Agent.Tests.Daemon;

public sealed class DaemonJoinsTests
{
    [Fact]
    public void A_builtin_set_enabled_false_is_dropped()
    {
        // The key uses the short name virt, the same name NameFor derives below.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["plugins:virt:enabled"] = "false" })
            .Build();

        var enabled = BuiltInPlugins.FilterEnabled(configuration, NullLogger.Instance);

        Assert.Equal(4, enabled.Count);
        Assert.DoesNotContain(typeof(VirtAgentPlugin), enabled);
    }

    [Fact]
    public void A_second_instance_is_refused_while_the_first_holds_the_lock()
    {
        // The lock file goes under a fresh temp directory whose run subfolder does not exist yet.
        // The variable is cleared in finally because environment changes affect the whole test
        // process.
        Environment.SetEnvironmentVariable("MELNOLIA_AGENT_LOCK_PATH",
            Path.Combine(Directory.CreateTempSubdirectory().FullName, "run", "agent.lock"));
        try
        {
            using var first = SingleInstanceLock.Acquire(out _);
            Assert.NotNull(first);
            // The second acquire happens in the same process while the first lock is held, so the
            // reported owner is this process's own id.
            Assert.Null(SingleInstanceLock.Acquire(out var owner));
            Assert.Equal(Environment.ProcessId, owner);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELNOLIA_AGENT_LOCK_PATH", null);
        }
    }

    [Fact]
    public void Builtin_names_drop_the_AgentPlugin_suffix() =>
        Assert.Equal("virt", BuiltInPlugins.NameFor(typeof(VirtAgentPlugin)));

    /// <summary>
    /// Exact --version is the version flag and -h the help flag; a different case or any extra
    /// argument matches neither.
    /// </summary>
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
