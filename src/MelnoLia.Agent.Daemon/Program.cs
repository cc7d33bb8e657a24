using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Admin;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Logging;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Daemon;
using MelnoLia.Agent.Hub;
using MelnoLia.Agent.Hub.BreakGlass;
using MelnoLia.Agent.Plugins.Host;
using MelnoLia.Agent.Plugins.ModuleLib;
using MelnoLia.Agent.Plugins.NpmNet;
using MelnoLia.Agent.Plugins.Ssh;
using MelnoLia.Agent.Plugins.Virt;
using Tomlyn.Extensions.Configuration;

internal class Program
{
    /// <summary>
    /// Exit codes: 0 normal shutdown, 2 another instance holds the lock, 3 the lock could not be
    /// taken, 4 not enrolled. GetUsage lists the same numbers, so keep the two in step.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Daemon-binary direct invocation short-circuits BEFORE
        // acquiring the lock or building the host — operators
        // running `melnolia-agent --version` shouldn't get
        // confused error output about lock files.
        if (DaemonArgs.IsVersionFlag(args))
        {
            Console.WriteLine(DaemonArgs.GetVersion());
            return 0;
        }
        if (DaemonArgs.IsHelpFlag(args))
        {
            Console.WriteLine(DaemonArgs.GetUsage());
            return 0;
        }

        // Single-instance gate. Exclusive OS lock on a path that
        // systemd provides via RuntimeDirectory=. A second daemon
        // fails immediately with a clean diagnostic + exit code 2
        // rather than racing the admin socket and operator-visible
        // state.
        SingleInstanceLock? instanceLock;
        // Acquire sets this to 0 when the holder's PID is unknown, which is why the message below
        // prints "unknown" for anything not positive.
        int owningPid;
        try
        {
            instanceLock = SingleInstanceLock.Acquire(out owningPid);
        }
        catch (Exception ex)
        {
            // The lock itself could not be taken (permissions,
            // unusable directory); report to stderr and exit.
            Console.Error.WriteLine(
                $"melnolia-agent: failed to acquire instance lock at {SingleInstanceLock.ResolvePath()}: {ex.Message}");
            return 3;
        }
        // A null lock with no exception means another process holds the lock file.
        if (instanceLock is null)
        {
            Console.Error.WriteLine(
                $"melnolia-agent: another instance is already running (pid={(owningPid > 0 ? owningPid.ToString() : "unknown")}) — refusing to start.");
            return 2;
        }

        // Everything after the lock is inside this try, so a throw while building or running the
        // host still reaches the finally and releases the lock.
        try
        {
            var builder = Host.CreateApplicationBuilder(args);
            // SystemdHostBuilderExtensions.AddSystemd() is a no-op
            // when the daemon is launched under Windows Service
            // Control Manager or run interactively, so the same
            // codepath works on every supported platform. On Linux
            // under systemd it engages the watchdog + journal
            // integration; AddWindowsService() does the analogous
            // thing on Windows.
            builder.Services.AddSystemd();
            builder.Services.AddWindowsService(o => { o.ServiceName = "melnolia-agent"; });
            // appsettings.json beside the binary, then agent.toml +
            // hub.toml, then agent.json, then env vars, CLI args
            // last — later sources win. SetBasePath needs the directory, which enrol may not
            // have made yet.
            Directory.CreateDirectory(AgentPaths.ConfigDirectory);
            builder.Configuration
                .SetBasePath(AgentPaths.ConfigDirectory)
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                             optional: true, reloadOnChange: false)
                .AddTomlFile("agent.toml", optional: true, reloadOnChange: false)
                .AddTomlFile("hub.toml", optional: true, reloadOnChange: false)
                .AddJsonFile("agent.json", optional: true, reloadOnChange: false)
                .AddEnvironmentVariables(prefix: "MELNOLIA_AGENT_")
                .AddCommandLine(args);

            // The log directory must exist before the file logger is pointed at it.
            Directory.CreateDirectory(AgentPaths.LogDirectory);

            // The newest 10 files are kept, each capped at 5 MB, at Information and above. Disposed
            // when Main leaves this block, so what the host logs while stopping is written too.
            using var fileLogger = new FileLogger(
                AgentPaths.LogDirectory,
                logFilePrefix: "melnolia-agent",
                maxFileCount: 10,
                maxFileSizeMB: 5,
                minimumLevel: LogLevel.Information);

            // This removes the providers the default builder adds, so only console, systemd
            // console (under systemd) and the file provider remain.
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            // Under systemd, add the journal-friendly console
            // formatter so operators see our records via
            // `journalctl -u melnolia-agent`.
            if (SystemdHelpers.IsSystemdService())
            {
                builder.Logging.AddSystemdConsole();
            }
            builder.Logging.AddProvider(new FileLoggerProvider(fileLogger));
            // This applies to every provider, so Debug and Trace records are dropped everywhere.
            builder.Logging.SetMinimumLevel(LogLevel.Information);

            builder.Services.AddMelnoLiaAgentCore();
            builder.Services.AddConfiguredServices(builder.Configuration);

            // Built-in plugins compiled into the daemon, registered
            // as plain transients.
            builder.Services.AddTransient<SshAgentPlugin>();
            // Each type listed in BuiltInPlugins.Types has a matching registration here.
            builder.Services.AddTransient<HostAgentPlugin>();
            builder.Services.AddTransient<ModuleLibAgentPlugin>();
            builder.Services.AddTransient<VirtAgentPlugin>();
            builder.Services.AddTransient<NpmNetAgentPlugin>();

            // Plugin type catalog. Merges two sources, deduped by
            // CLR type:
            //   1. PluginLoader-discovered third-party types from the
            //      configured plugin directory.
            //   2. The compiled-in BuiltInPlugins.Types, minus any
            //      plugin explicitly disabled in agent.toml/agent.json
            //      under [plugins.<name>] enabled = false.
            builder.Services.AddSingleton<IEnumerable<Type>>(sp =>
            {
                // This factory runs once, on first resolution after Build, so it sees the fully
                // layered configuration, including env vars and CLI args.
                var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                var configuration = sp.GetRequiredService<IConfiguration>();
                var loader = new PluginLoader(loggerFactory.CreateLogger<PluginLoader>());
                // The list is materialised so the directory is scanned once and built-ins can be
                // appended to it.
                var loaded = loader.DiscoverPluginTypes(new[] { AgentPaths.PluginDirectory }).ToList();

                var catalogLogger = loggerFactory.CreateLogger("MelnoLia.Agent.Daemon.PluginHost");
                var compiled = BuiltInPlugins.FilterEnabled(configuration, catalogLogger);
                // Discovered types keep their order and come first, and a built-in is appended
                // only if that exact type is absent. The enabled = false filter applies only to
                // built-ins, never to discovered types.
                foreach (var t in compiled)
                {
                    if (!loaded.Contains(t))
                    {
                        loaded.Add(t);
                    }
                }
                return loaded;
            });

            // Long-lived hosted services: admin socket, then the
            // hub link.
            builder.Services.AddHostedService<AdminSocketServer>();
            builder.Services.AddMelnoLiaAgentHub(builder.Configuration);

            // Break-glass token verification.
            builder.Services.AddBreakGlassService(builder.Configuration);

            var host = builder.Build();
            try
            {
                await host.RunAsync();
            }
            catch (AgentNotEnrolledException ex)
            {
                // Not enrolled: report and exit non-zero so a
                // supervisor sees a failed exit.
                Console.Error.WriteLine($"melnolia-agent: {ex.Message}");
                return 4;
            }
            // RunAsync returned normally, meaning the host was stopped.
            return 0;
        }
        finally
        {
            // Clean release on every exit path. Process exit would
            // release the kernel lock anyway, but explicit cleanup
            // also removes the sidecar PID file so a subsequent
            // diagnostic check doesn't think we're still running.
            instanceLock?.Dispose();
        }
    }
}
