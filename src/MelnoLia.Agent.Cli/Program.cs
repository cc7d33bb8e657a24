/*
 * Top-level entry point that dispatches on the first argument: the four query commands are sent to
 * the local daemon as a one-line JSON request, and the single reply line is printed, while enrol,
 * import and status-note pass the remaining arguments to their own command classes. The transport
 * depends on the OS: a Unix domain socket at AgentPaths.AdminSocketPath, or a named pipe on
 * Windows. Help exits 0, an unknown command 1 and an unreachable daemon 2, and the subcommands
 * return their own codes.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MelnoLia.Agent.Cli;
using MelnoLia.Agent.Core;

// MelnoLia agent CLI — talks to melnolia-agentd over its local socket
// (Unix) or named pipe (Windows).
//
//   melnolia-agent status        — daemon status + loaded plugins
//   melnolia-agent plugins       — list loaded plugins
//   melnolia-agent capabilities  — list advertised capabilities
//   melnolia-agent ping          — liveness probe

return await RunAsync(args);

static async Task<int> RunAsync(string[] args)
{
    // Running with no arguments is treated as a request for help, so it exits 0.
    if (args.Length == 0) { PrintUsage(); return 0; }

    // Only the command name is lowercased, so "STATUS" matches; arguments passed to subcommands
    // keep their case.
    var command = args[0].ToLowerInvariant();
    switch (command)
    {
        case "status":
        case "plugins":
        case "capabilities":
        case "ping":
            // The command name itself becomes the request, for example "ping" is sent as
            // {"cmd":"ping"}.
            return await RpcAsync(command);

        case "enroll":
        case "enrol":
            // args[1..] drops the command name; with nothing after it the subcommand gets an empty
            // array.
            return await EnrolCommand.RunAsync(args[1..]);

        case "import":
            return await ImportCommand.RunAsync(args[1..]);

        case "status-note":
            return await StatusNoteCommand.RunAsync(args[1..]);

        case "--help":
        case "help":
        case "-h":
            return PrintUsage();

        default:
            return Unknown(command);
    }
}

static int PrintUsage()
{
    Console.WriteLine("Usage: melnolia-agent <command> [args...]");
    Console.WriteLine();
    Console.WriteLine("Commands:");
    Console.WriteLine("  status         Show daemon status + loaded plugin count");
    Console.WriteLine("  plugins        List loaded plugins and their capabilities");
    Console.WriteLine("  capabilities   List advertised capability ids");
    Console.WriteLine("  ping           Liveness probe");
    Console.WriteLine("  enrol          Enrol this host as an agent against the panel");
    Console.WriteLine("                 --server <url> --token <jwt> [--hostname <h>] [--force]");
    Console.WriteLine("  import         Re-register an already-enrolled host with a panel that");
    Console.WriteLine("                 lost its Agent row (after a wipe or restore). Uses this");
    Console.WriteLine("                 host's existing certificate — no token needed.");
    Console.WriteLine("                 [--server <url>] [--server-id <guid>] [--hostname <h>]");
    Console.WriteLine("  status-note    Post a break-glass status note to the status aggregators");
    Console.WriteLine("                 --page <host> \"<text>\" [--aggregator <url>]");
    return 0;
}

static int Unknown(string c)
{
    Console.Error.WriteLine($"Unknown command '{c}'. Try 'melnolia-agent help'.");
    return 1;
}

static async Task<int> RpcAsync(string command)
{
    // The serializer's default output is unindented, so the payload stays on one line, which the
    // line-based exchange below needs.
    var payload = JsonSerializer.Serialize(new { cmd = command });
    string response;
    try
    {
        response = OperatingSystem.IsWindows()
            ? await SendOverNamedPipeAsync(payload).ConfigureAwait(false)
            : await SendOverSocketAsync(payload).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
        // Any failure lands here, such as a missing socket file, a refused connection or the pipe
        // timeout, and it gives exit code 2.
        Console.Error.WriteLine("Could not contact daemon: " + ex.Message);
        return 2;
    }

    Console.WriteLine(response);
    return 0;
}

static async Task<string> SendOverSocketAsync(string payload)
{
    var path = AgentPaths.AdminSocketPath;
    using var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
    await sock.ConnectAsync(new UnixDomainSocketEndPoint(path)).ConfigureAwait(false);
    using var ns = new NetworkStream(sock, ownsSocket: true);
    // No BOM, so the first bytes on the wire are the JSON. AutoFlush sends the line before the
    // read starts waiting for a reply.
    using var writer = new StreamWriter(ns, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
    using var reader = new StreamReader(ns, Encoding.UTF8, leaveOpen: true);

    await writer.WriteLineAsync(payload).ConfigureAwait(false);
    // Only the first reply line is read. If the daemon closes without replying, the placeholder is
    // printed and the exit code is still 0.
    return (await reader.ReadLineAsync().ConfigureAwait(false)) ?? "(no response)";
}

static async Task<string> SendOverNamedPipeAsync(string payload)
{
    await using var pipe = new System.IO.Pipes.NamedPipeClientStream(
        ".", "melnolia-agent", System.IO.Pipes.PipeDirection.InOut,
        System.IO.Pipes.PipeOptions.Asynchronous);
    // Waits at most 5000 ms for the pipe server, then throws, and RpcAsync turns that into exit
    // code 2.
    await pipe.ConnectAsync(timeout: 5000).ConfigureAwait(false);

    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
    using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);

    await writer.WriteLineAsync(payload).ConfigureAwait(false);
    return (await reader.ReadLineAsync().ConfigureAwait(false)) ?? "(no response)";
}
