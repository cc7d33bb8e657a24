using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace MelnoLia.Agent.Core.HostDetection;

/// <summary>A point-in-time vitals snapshot. Values are null when a signal is
/// unavailable on this platform/host instead of throwing.</summary>
public sealed record VitalsSample(
    double? Cpu,
    double? Memory,
    long? DiskFreeBytes,
    string ExtraJson);

/// <summary>
/// Samples host vitals for the heartbeat. Linux containers report cpu
/// from the cgroup v2 files (the agent is containerized, so /proc/stat is
/// the container's view of the host — silently wrong); other hosts read
/// /proc. Everything is read defensively: an unreadable signal degrades to
/// null, never an exception, and never blocks the heartbeat loop.
/// </summary>
public sealed class SystemVitalsSampler
{
    private readonly Func<string, string?> _readFile;
    private readonly Func<(long Total, long Free)?> _rootDisk;
    private readonly Func<long> _uptimeMs;
    private readonly bool _isLinux;
    private readonly object _gate = new();
    /// <summary>
    /// Baseline for the /proc/stat delta, shared between calls under _gate. Until one sample is
    /// stored, SampleCpu returns null.
    /// </summary>
    private (long Total, long Idle)? _lastCpu;

    // cgroup deltas run off a monotonic clock, never the wall clock.
    private readonly Func<long> _monoUsec;
    /// <summary>
    /// Baseline for the cgroup delta: usage_usec plus the monotonic time it was read. Guarded by
    /// _gate like _lastCpu.
    /// </summary>
    private (long Usage, long AtUsec)? _lastCg;

    public SystemVitalsSampler(
        Func<string, string?>? readFile = null,
        Func<(long Total, long Free)?>? rootDisk = null,
        Func<long>? uptimeMs = null,
        bool? isLinux = null,
        Func<long>? monotonicUsec = null)
    {
        // A missing file gives null, not an exception. Other read errors still throw, and Safe or
        // IsContainer turns them into null.
        _readFile = readFile ?? (p => File.Exists(p) ? File.ReadAllText(p) : null);
        _rootDisk = rootDisk ?? DefaultRootDisk;
        _uptimeMs = uptimeMs ?? (() => Environment.TickCount64);
        _isLinux = isLinux ?? RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        // Converts Stopwatch ticks to microseconds through TimeSpan (100 ns ticks), which cannot
        // overflow the way timestamp × 1,000,000 does on a nanosecond clock after about 2.5 hours.
        // With a frequency of 10,000,000, a timestamp of 25,000,000 gives 2,500,000 µs.
        _monoUsec = monotonicUsec ??
            (() => System.Diagnostics.Stopwatch.GetElapsedTime(0).Ticks / 10);
    }

    public VitalsSample Sample()
    {
        var extra = new JsonObject
        {
            ["v"] = 1,
            ["cpuCount"] = Environment.ProcessorCount,
        };
        extra["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

        double? cpu = null, memory = null;
        long? diskFree = null;

        // Off Linux, cpu and memory stay null; only uptime and disk are reported.
        if (_isLinux)
        {
            var container = IsContainer();
            // An unknown result (null) is handled like "not a container", so cpu comes from /proc.
            if (container == true)
            {
                extra["container"] = true;
                extra["loadScope"] = "host";
            }
            // Root cause of the container over-report: inside a cgroup'd
            // container /proc/stat is the *host's* physical-core counters, so
            // any /proc/stat delta aggregates the whole host's cores against
            // the container's own CPU share and pins at ~100 % (a hard 1-core
            // cap in cpu.max, e.g. "max 100000", was reported as saturated).
            // cgroup v2 usage_usec / quota is the container's OWN consumption.
            cpu = container == true
                ? Safe(SampleCgroupCpu) ?? Safe(SampleCpu)
                : Safe(SampleCpu);
            var mem = Safe(ReadMemInfo);
            // total > 0 guards the division. For example, 8 GiB total with 2 GiB available gives
            // 75 %.
            if (mem is var (total, available) && total > 0)
            {
                memory = (1.0 - (double)available / total) * 100.0;
                extra["memTotalBytes"] = total;
                extra["memAvailableBytes"] = available;
            }
            var uptime = Safe(() => ParseFirstDouble(_readFile("/proc/uptime")));
            if (uptime is { } up)
            {
                // Truncated to whole seconds, so 1234.56 becomes 1234.
                extra["uptimeSeconds"] = (long)up;
            }
            var load = Safe(ReadLoad);
            if (load is var (l1, l5, l15))
            {
                extra["load1"] = l1;
                extra["load5"] = l5;
                extra["load15"] = l15;
            }
        }
        else
        {
            var up = Safe(() => (long?)_uptimeMs());
            if (up is { } u)
            {
                // Integer division of milliseconds, so 90,500 ms becomes 90 s.
                extra["uptimeSeconds"] = u / 1000;
            }
        }

        // This sits outside the Linux branch, so disk figures are reported on every platform.
        var disk = Safe(() => _rootDisk());
        if (disk is var (dtotal, dfree) && dtotal > 0)
        {
            diskFree = dfree;
            extra["diskTotalBytes"] = dtotal;
            extra["diskFreeBytes"] = dfree;
            // For example, 500 GB total with 125 GB free gives 75.00.
            extra["diskUsedPercent"] =
                Math.Round((1.0 - (double)dfree / dtotal) * 100.0, 2);
        }

        return new VitalsSample(
            Cpu: cpu,
            Memory: memory,
            DiskFreeBytes: diskFree,
            ExtraJson: extra.ToJsonString());
    }

    /// <summary>Cross-call delta over /proc/stat's aggregate cpu line.</summary>
    private double? SampleCpu()
    {
        var stat = _readFile("/proc/stat");
        var line = stat?.Split('\n').FirstOrDefault(l => l.StartsWith("cpu ", StringComparison.Ordinal));
        if (line is null)
        {
            return null;
        }
        // cpu user nice system idle iowait irq softirq steal guest guest_nice
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Take(8)
            .Select(p => long.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : -1)
            .ToArray();
        // Fewer than five fields leaves no iowait slot. A field that does not parse becomes -1 and
        // rejects the whole line.
        if (parts.Length < 5 || parts.Any(p => p < 0))
        {
            return null;
        }
        var total = parts.Sum();
        // Idle counts both idle and iowait time (fields 3 and 4).
        var idle = parts[3] + parts[4];

        lock (_gate)
        {
            var prev = _lastCpu;
            // The new reading is stored before the delta is checked, so the first call seeds the
            // baseline. A parse failure above leaves the old baseline in place.
            _lastCpu = (total, idle);
            if (prev is null)
            {
                return null; // first sample — no delta yet
            }
            var dTotal = total - prev.Value.Total;
            var dIdle = idle - prev.Value.Idle;
            // For example, dTotal 1000 and dIdle 750 give 25 %. A zero or negative dTotal, from no
            // elapsed ticks or a counter reset, gives null.
            return dTotal <= 0 ? null : Math.Clamp((dTotal - dIdle) * 100.0 / dTotal, 0.0, 100.0);
        }
    }

    private bool? IsContainer()
    {
        try
        {
            // /run/systemd/container names the runtime (docker/podman/lxc).
            return !string.IsNullOrWhiteSpace(_readFile("/run/systemd/container"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Container CPU% from the cgroup v2 delta over the container's
    /// own quota — the container analogue of <see cref="SampleCpu"/>. Null
    /// when the cgroup files are absent (non-cgroup/v1 hosts) so the caller
    /// falls back to the /proc path.</summary>
    private double? SampleCgroupCpu()
    {
        var text = _readFile("/sys/fs/cgroup/cpu.stat");
        var line = text?.Split('\n').FirstOrDefault(l => l.StartsWith("usage_usec ", StringComparison.Ordinal));
        if (line is null ||
            !long.TryParse(line["usage_usec ".Length..].Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var usage))
        {
            return null;
        }
        var now = _monoUsec();
        // cpu.max is read again on every sample, so quota changes take effect without a restart.
        var cores = EffectiveCores();
        lock (_gate)
        {
            var prev = _lastCg;
            _lastCg = (usage, now);
            if (prev is null)
            {
                return null; // first sample — no delta yet
            }
            var dWall = now - prev.Value.AtUsec;
            var dUsage = usage - prev.Value.Usage;
            // dUsage and dWall are both in microseconds. For example, 500,000 µs of usage over
            // 1,000,000 µs on 1 core gives 50 %; with 0.5 cores it clamps to 100 %. A negative
            // usage delta gives null.
            return dWall <= 0 || dUsage < 0 || cores <= 0
                ? null
                : Math.Clamp(dUsage * 100.0 / (dWall * cores), 0.0, 100.0);
        }
    }

    /// <summary>Effective cores = cgroup quota (cpu.max) ÷ period; the
    /// /proc/stat per-cpu line count (or the runtime's processor count) when
    /// no quota is set.</summary>
    private double EffectiveCores()
    {
        var max = _readFile("/sys/fs/cgroup/cpu.max")?.Trim().Split(' ');
        if (max is { Length: 2 } &&
            long.TryParse(max[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quota) &&
            long.TryParse(max[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var period) &&
            period > 0)
        {
            // For example, "50000 100000" gives 0.5 cores.
            return (double)quota / period; // a "max" quota doesn't parse → fall through
        }
        // Counts only the per-cpu lines ("cpu0", "cpu1", …). The aggregate "cpu " line fails the
        // digit check.
        var cores = _readFile("/proc/stat")?.Split('\n')
            .Count(l => l.Length > 3 && l.StartsWith("cpu", StringComparison.Ordinal) && char.IsDigit(l[3]));
        return cores is > 0 ? cores.Value : Environment.ProcessorCount;
    }

    private (long Total, long Available)? ReadMemInfo()
    {
        var text = _readFile("/proc/meminfo");
        if (text is null)
        {
            return null;
        }
        long? total = null, available = null;
        foreach (var line in text.Split('\n'))
        {
            var kv = line.Split(':', 2);
            // Values look like "16384000 kB". Lines without a colon or without a numeric first
            // token are skipped.
            if (kv.Length != 2 || !long.TryParse(kv[1].Trim().Split(' ')[0],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var kb))
            {
                continue;
            }
            if (kv[0] == "MemTotal")
            {
                total = kb * 1024;
            }
            else if (kv[0] == "MemAvailable")
            {
                available = kb * 1024;
            }
        }
        // Both MemTotal and MemAvailable must be present; otherwise the result is null.
        return total is { } t && available is { } a ? (t, a) : null;
    }

    private (double L1, double L5, double L15)? ReadLoad()
    {
        // Only the first three fields (the 1, 5 and 15 minute averages) are used.
        var p = _readFile("/proc/loadavg")?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p is null || p.Length < 3)
        {
            return null;
        }
        return double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var l1) &&
            double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var l5) &&
            double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var l15)
            ? (l1, l5, l15)
            : null;
    }

    private static double? ParseFirstDouble(string? text) =>
        text is not null && double.TryParse(
            text.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    private static (long Total, long Free)? DefaultRootDisk()
    {
        var root = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\"
            : "/";
        var drive = new DriveInfo(root);
        // A drive that is not ready gives null, and Sample leaves the disk fields out.
        return drive.IsReady ? (drive.TotalSize, drive.AvailableFreeSpace) : null;
    }

    /// <summary>
    /// Any exception becomes null, so one failed signal never aborts the heartbeat sample.
    /// Restricted to value types so that null means "unavailable".
    /// </summary>
    private static T? Safe<T>(Func<T?> f) where T : struct
    {
        try
        {
            return f();
        }
        catch
        {
            return null;
        }
    }
}
