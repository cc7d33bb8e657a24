/*
 * Answers break-glass diagnostic queries with a status snapshot and the tail of the newest log
 * file. Connection facts come through delegates that are invoked on every CollectStatus call, so
 * each snapshot reflects current state. Version and log directory are fixed at construction, and
 * AgentId is set through init. Both collectors return plain values; the log tail returns an empty
 * list instead of throwing.
 */
using System.Diagnostics;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>The agent-side break-glass diagnostics source, over the live
/// connection/agent state (source-based, so it works equally over upstream or
/// the Reticulum bridge).</summary>
public sealed class BreakGlassDiagnostics : IBreakGlassDiagnostics
{
    /// <summary>
    /// Captured once, when the type is first used; uptime is always measured from the process start
    /// time, not from construction.
    /// </summary>
    private static readonly DateTime ProcessStartUtc =
        Process.GetCurrentProcess().StartTime.ToUniversalTime();

    private readonly Func<bool> _hubConnected;
    private readonly Func<string?> _lastHubError;
    private readonly Func<DateTimeOffset?> _hubConnectedAtUtc;
    private readonly string _version;
    private readonly string _logDirectory;

    public Guid AgentId { get; init; }

    public BreakGlassDiagnostics(
        Func<bool> hubConnected,
        Func<string?> lastHubError,
        Func<DateTimeOffset?> hubConnectedAtUtc,
        string version,
        string logDirectory)
    {
        _hubConnected = hubConnected;
        _lastHubError = lastHubError;
        _hubConnectedAtUtc = hubConnectedAtUtc;
        _version = version;
        _logDirectory = logDirectory;
    }

    public BreakGlassStatus CollectStatus()
    {
        // Fractional seconds are truncated, e.g. 3725.9 s becomes 3725; a negative difference
        // after a backwards clock change is clamped to 0 below.
        var uptime = (long)(DateTime.UtcNow - ProcessStartUtc).TotalSeconds;
        return new BreakGlassStatus(
            HubConnected: _hubConnected(),
            LastHubError: _lastHubError(),
            UptimeSeconds: uptime < 0 ? 0 : uptime,
            Version: _version,
            AgentId: AgentId);
    }

    public IReadOnlyList<string> CollectLogTail(int maxLines)
    {
        try
        {
            if (!Directory.Exists(_logDirectory))
            {
                return [];
            }

            // Only the top directory is searched, and the file with the latest last-write time is
            // taken as the current log.
            var newest = new DirectoryInfo(_logDirectory)
                .GetFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (newest is null)
            {
                return [];
            }

            // The whole file is read into memory before the tail is cut.
            var lines = File.ReadLines(newest.FullName).ToList();
            var start = Math.Max(0, lines.Count - maxLines);
            return lines.GetRange(start, lines.Count - start);
        }
        catch
        {
            // Any failure, such as an unreadable or locked file, yields an empty tail.
            return [];
        }
    }
}
