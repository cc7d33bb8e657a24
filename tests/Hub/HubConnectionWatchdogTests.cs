/*
 * Tests HubConnectionWatchdog by stepping a ManualClock and calling CheckOnceAsync, with delegates
 * that record forced reconnects and exits. A reconnect attempt succeeds only when _reconnectWorks
 * is set. The cases cover the two-minute threshold, the failure limit, the reset after recovery,
 * and ForceReconnectGate refusing overlapping runs.
 */
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Hub;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class HubConnectionWatchdogTests
{
    private static readonly TimeSpan Threshold = TimeSpan.FromMinutes(2);
    private readonly ManualClock _clock = new();
    private readonly List<int> _exits = new();
    private bool _connected;
    private bool _reconnectWorks;
    private int _forced;

    private HubConnectionWatchdog Watchdog(int maxFailedReconnects) => new(
        isConnected: () => _connected,
        forceReconnect: _ => { _forced++; _connected = _reconnectWorks; return Task.CompletedTask; },
        threshold: Threshold,
        defaultCheckInterval: TimeSpan.FromSeconds(15),
        timeProvider: _clock,
        logger: NullLogger.Instance,
        ct: CancellationToken.None,
        maxFailedReconnects: maxFailedReconnects,
        exitForRestart: _exits.Add);

    private async Task CheckAt(HubConnectionWatchdog watchdog, TimeSpan sinceStart)
    {
        // Every check is an offset from one fixed instant, so elapsed outage time is exact.
        _clock.Now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero) + sinceStart;
        await watchdog.CheckOnceAsync(CancellationToken.None);
    }

    [Theory]
    [InlineData(3, new[] { 3 })]
    [InlineData(0, new int[0])]
    public async Task Forces_reconnects_past_the_threshold_then_exits_after_the_failure_limit(int max, int[] exits)
    {
        using var watchdog = Watchdog(max);

        await CheckAt(watchdog, TimeSpan.Zero);              // outage starts
        // One second short of the threshold: no reconnect yet.
        await CheckAt(watchdog, Threshold - TimeSpan.FromSeconds(1));
        Assert.Equal(0, _forced);

        // Checks at the threshold and 15 and 30 seconds after it each force a reconnect.
        for (var i = 0; i < 3; i++) await CheckAt(watchdog, Threshold + TimeSpan.FromSeconds(15 * i));

        Assert.Equal(3, _forced);
        // With a limit of 3 the third failure calls exitForRestart once with 3; a limit of 0 never
        // exits.
        Assert.Equal(exits, _exits);
    }

    [Fact]
    public async Task A_successful_reconnect_clears_the_outage_and_the_failure_count()
    {
        using var watchdog = Watchdog(2);
        await CheckAt(watchdog, TimeSpan.Zero);
        await CheckAt(watchdog, Threshold);                  // failure 1
        _reconnectWorks = true;
        // This attempt succeeds, making two forced reconnects in total.
        await CheckAt(watchdog, Threshold + TimeSpan.FromSeconds(15));
        Assert.True(_connected);

        _connected = _reconnectWorks = false;                // a new outage
        // The first check after recovery only marks the new outage start at 4 minutes; 5 minutes
        // 59 seconds is still under the threshold from there.
        await CheckAt(watchdog, Threshold * 2);
        await CheckAt(watchdog, Threshold * 3 - TimeSpan.FromSeconds(1));
        Assert.Equal(2, _forced);
        await CheckAt(watchdog, Threshold * 3);              // failure 1 again, not 2
        Assert.Equal(3, _forced);
        Assert.Empty(_exits);
    }

    [Fact]
    public async Task The_gate_refuses_a_second_run_while_one_is_in_flight()
    {
        var gate = new ForceReconnectGate();
        var release = new TaskCompletionSource();
        var first = gate.TryRunAsync(() => release.Task);

        // Returns false straight away while the first run waits on release.
        Assert.False(await gate.TryRunAsync(() => Task.CompletedTask));
        release.SetResult();
        Assert.True(await first);
        // Once the first run finishes, the gate accepts a new one.
        Assert.True(await gate.TryRunAsync(() => Task.CompletedTask));
    }
}
