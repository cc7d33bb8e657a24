using Microsoft.AspNetCore.SignalR.Client;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// SignalR automatic-reconnect policy with a bounded horizon: quick retries at first, backing off
/// to 30 s, and no further retry once the connection has been reconnecting for
/// <see cref="Horizon"/>. The connection then closes and <see cref="HubConnectionWatchdog"/>
/// owns recovery (forced reconnects, then a process restart).
/// </summary>
public sealed class HubReconnectPolicy : IRetryPolicy
{
    /// <summary>How long SignalR keeps reconnecting on its own; below the watchdog's default threshold.</summary>
    public static readonly TimeSpan Horizon = TimeSpan.FromSeconds(90);

    private static readonly TimeSpan[] Delays =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30),
    ];

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        if (retryContext.ElapsedTime >= Horizon)
        {
            return null;
        }

        var index = (int)Math.Min(retryContext.PreviousRetryCount, Delays.Length - 1);
        return Delays[index];
    }
}
