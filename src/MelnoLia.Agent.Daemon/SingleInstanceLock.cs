using System.Globalization;
using System.Runtime.InteropServices;

namespace MelnoLia.Agent.Daemon;

/// <summary>
/// Single-instance guard for the daemon. The admin socket is a unix
/// domain socket at a fixed path; two daemons starting at once would
/// race for the path unlink / accept queue and produce surprising
/// cross-talk on the operator <c>melnolia-agent</c> CLI surface.
/// We hold an exclusive lock on a lock file, creating its directory
/// if needed.
/// </summary>
/// <remarks>
/// Uses .NET's <see cref="FileStream"/> with <c>FileShare.None</c> on
/// every platform, plus a PID-file sidecar so a second instance can
/// report which process holds the lock.
/// </remarks>
public sealed class SingleInstanceLock : IDisposable
{
    /// <summary>
    /// Holding this stream open is what holds the lock, and closing it releases the lock.
    /// </summary>
    private readonly FileStream _stream;
    private readonly string _path;
    private readonly string _pidPath;
    private bool _disposed;

    private SingleInstanceLock(FileStream stream, string path, string pidPath)
    {
        _stream = stream;
        _path = path;
        _pidPath = pidPath;
    }

    /// <summary>
    /// Acquires the single-instance lock. Returns null if another
    /// agent instance already holds it; the caller should print a
    /// clear diagnostic and exit.
    /// </summary>
    public static SingleInstanceLock? Acquire(out int owningPid)
    {
        // 0 means no PID could be determined.
        owningPid = 0;
        var path = ResolvePath();
        // For example, /run/melnolia-agent/agent.lock.pid.
        var pidPath = path + ".pid";

        // A bare file name from the env override has no directory part, so nothing is created.
        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        FileStream stream;
        try
        {
            // FileAccess.ReadWrite + FileShare.None gives exclusive
            // hold on every platform .NET ships. An IOException here
            // means another process already holds the exclusive
            // share — return null so the caller can report a clean
            // "another instance is running" diagnostic instead of
            // plain IOException.
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Only IOException is treated as "held elsewhere". UnauthorizedAccessException
            // propagates, and Main exits 3.
            owningPid = TryReadOwningPid(pidPath);
            return null;
        }

        // Drop our PID into the sidecar for the duplicate-instance
        // diagnostic and human diagnosis. Best-effort.
        try
        {
            // The trailing newline is harmless because TryReadOwningPid trims before parsing. A
            // write failure is ignored, so a later duplicate reports pid unknown.
            File.WriteAllText(pidPath, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "\n");
        }
        catch
        {
        }

        return new SingleInstanceLock(stream, path, pidPath);
    }

    public string Path => _path;

    /// <summary>
    /// Returns 0 when the file is missing, unreadable or not an integer, and never throws.
    /// </summary>
    private static int TryReadOwningPid(string pidPath)
    {
        try
        {
            if (File.Exists(pidPath)
                && int.TryParse(File.ReadAllText(pidPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
            {
                return pid;
            }
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>
    /// Resolves the lock-file path.
    /// </summary>
    /// <remarks>
    /// <para>Precedence:</para>
    /// <list type="number">
    /// <item><b>Env-var override</b> — <c>MELNOLIA_AGENT_LOCK_PATH</c>,
    ///   so multiple agent instances can coexist on the same host
    ///   without colliding on the system-scope lock.</item>
    /// <item><b>Linux</b> — <c>/run/melnolia-agent/agent.lock</c>.</item>
    /// <item><b>Windows</b> —
    ///   <see cref="Environment.SpecialFolder.CommonApplicationData"/>
    ///   under <c>MelnoLiaAgent/</c>.</item>
    /// <item><b>User-home fallback</b> — <c>.melnolia-agent/agent.lock</c>
    ///   under <see cref="Environment.SpecialFolder.UserProfile"/> on
    ///   any other host.</item>
    /// </list>
    /// </remarks>
    public static string ResolvePath()
    {
        // An empty value is treated as unset.
        var envLock = Environment.GetEnvironmentVariable("MELNOLIA_AGENT_LOCK_PATH");
        if (!string.IsNullOrEmpty(envLock))
            return envLock;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "/run/melnolia-agent/agent.lock";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MelnoLiaAgent", "agent.lock");
        }

        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".melnolia-agent", "agent.lock");
    }

    /// <summary>
    /// Idempotent and never throws. Both files are removed while the lock is still held, then the
    /// stream is closed, releasing it, so a new instance's lock file is never deleted. Each step's
    /// failure is ignored so the rest still run.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { File.Delete(_path); } catch { }
        try { File.Delete(_pidPath); } catch { }
        try { _stream.Dispose(); } catch { }
    }
}
