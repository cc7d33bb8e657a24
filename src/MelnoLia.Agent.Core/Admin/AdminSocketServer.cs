using System.IO.Pipes;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Core.Admin;

/// <summary>
/// The daemon's local admin channel, as the <c>melnolia-agent</c> CLI speaks it: one JSON line
/// <c>{"cmd":"status|plugins|capabilities|ping"}</c> in, one JSON line out, answered from the
/// <see cref="PluginRegistry"/>. An unknown or unreadable command gets an error line. Listens on a
/// Unix socket at <see cref="AgentPaths.AdminSocketPath"/> (its folder is created and a stale
/// socket file replaced), or on the named pipe <c>melnolia-agent</c> on Windows.
/// </summary>
public sealed class AdminSocketServer : BackgroundService
{
    private const string PipeName = "melnolia-agent";
    /// <summary>
    /// Web defaults serialise the reply records in camelCase, so a client reads "ok",
    /// "uptimeSeconds", "pluginCount" and so on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// No BOM: StreamWriter writes the encoding's preamble on a stream it cannot seek, which would
    /// put bytes ahead of the JSON reply.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private readonly PluginRegistry _registry;
    private readonly ILogger<AdminSocketServer> _logger;
    /// <summary>
    /// Uptime counts from when this service was constructed, not from process start.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;

    public AdminSocketServer(PluginRegistry registry, ILogger<AdminSocketServer> logger)
    {
        _registry = registry;
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        OperatingSystem.IsWindows() ? ServePipeAsync(stoppingToken) : ServeSocketAsync(stoppingToken);

    private async Task ServeSocketAsync(CancellationToken stoppingToken)
    {
        var path = AgentPaths.AdminSocketPath;
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            // GetFullPath gives a relative socket path a folder to create; any failure here is
            // logged below and the agent carries on.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // A socket file left by an earlier run blocks the bind.
            File.Delete(path);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            // Up to 16 connections may wait to be accepted.
            listener.Listen(16);
        }
        catch (Exception ex)
        {
            // The agent still runs without its admin channel.
            listener.Dispose();
            _logger.LogError(ex, "Admin socket: cannot listen on {Path}", path);
            return;
        }

        _logger.LogInformation("Admin socket listening on {Path}", path);
        using (listener)
        {
            try
            {
                while (true)
                {
                    // A cancelled accept exits through the OperationCanceledException filter
                    // below, not the error log.
                    var client = await listener.AcceptAsync(stoppingToken).ConfigureAwait(false);
                    // Each client runs on its own task, not awaited, so a slow client never holds
                    // up the next accept. ServeClientAsync catches its own exceptions, and
                    // ownsSocket closes the client socket with the stream.
                    _ = ServeClientAsync(new NetworkStream(client, ownsSocket: true), stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Admin socket {Path} failed", path);
            }
            finally
            {
                // Removes the socket file on shutdown so no stale file is left; a failure here is
                // ignored.
                try { File.Delete(path); } catch { /* best-effort */ }
            }
        }
    }

    private async Task ServePipeAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (true)
            {
                // A new server instance for every connection. MaxAllowedServerInstances lets
                // earlier clients stay connected while the loop waits for the next one.
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                }
                catch
                {
                    // An instance that never connected is disposed before the exception leaves the
                    // loop.
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                // The connected pipe now belongs to ServeClientAsync, which disposes it.
                _ = ServeClientAsync(pipe, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Admin pipe {Pipe} failed", PipeName);
        }
    }

    private async Task ServeClientAsync(Stream stream, CancellationToken stoppingToken)
    {
        try
        {
            await using (stream.ConfigureAwait(false))
            {
                // leaveOpen on the reader and writer, because the enclosing await using owns the
                // stream and closes it last.
                using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
                using var writer = new StreamWriter(stream, Utf8NoBom, leaveOpen: true) { AutoFlush = true };
                // One request per connection: only the first line is read and answered, then the
                // stream closes.
                var line = await reader.ReadLineAsync(stoppingToken).ConfigureAwait(false);
                // A client that closes without sending a line gets no reply.
                if (line is null) return;
                await writer.WriteLineAsync(JsonSerializer.Serialize(Answer(line), Json)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Debug level, because clients that disconnect mid-request are normal.
            _logger.LogDebug(ex, "Admin socket: client dropped");
        }
    }

    private object Answer(string line)
    {
        string? cmd;
        try
        {
            using var doc = JsonDocument.Parse(line);
            // A missing or non-string "cmd" becomes null and lands in the unknown-command arm;
            // {"cmd":5} answers "unknown command ''".
            cmd = doc.RootElement.TryGetProperty("cmd", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        }
        catch (JsonException)
        {
            return new AdminError(false, "request is not a JSON line");
        }

        // Sorted ignoring case, so status and plugins list plugins in the same stable order on
        // every call.
        var plugins = _registry.Plugins.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        // Status reports "0.0.0" when there is no entry assembly or version, and whole seconds of
        // uptime (59.9 s gives 59). Capabilities are merged across plugins without duplicates,
        // ignoring case, so "A.x" and "a.x" count once.
        return cmd switch
        {
            "ping" => new AdminPong(true, DateTimeOffset.UtcNow),
            "status" => new AdminStatus(
                true,
                Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0",
                (long)(DateTimeOffset.UtcNow - _startedAt).TotalSeconds,
                plugins.Length,
                plugins.Select(p => p.Name).ToArray()),
            "plugins" => new AdminPlugins(true, plugins
                .Select(p => new AdminPlugin(p.Name, p.Version, p.Capabilities.Select(c => c.Id).ToArray()))
                .ToArray()),
            "capabilities" => new AdminCapabilities(true, plugins
                .SelectMany(p => p.Capabilities.Select(c => c.Id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToArray()),
            _ => new AdminError(false, $"unknown command '{cmd}'"),
        };
    }

    private sealed record AdminPong(bool Ok, DateTimeOffset Time);

    private sealed record AdminStatus(bool Ok, string Version, long UptimeSeconds, int PluginCount, string[] Plugins);

    private sealed record AdminPlugin(string Name, string Version, string[] Capabilities);

    private sealed record AdminPlugins(bool Ok, AdminPlugin[] Plugins);

    private sealed record AdminCapabilities(bool Ok, string[] Capabilities);

    private sealed record AdminError(bool Ok, string Error);
}
