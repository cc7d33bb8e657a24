namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>
/// Replay protection for break-glass commands: the issuedAt field is covered by the
/// signature and must sit in a ±skew window; accepted nonces are remembered in a
/// bounded FIFO so a captured command replayed within the window is still refused.
/// </summary>
public sealed class ReplayGuard
{
    private readonly TimeProvider _clock;
    private readonly long _skew;
    private readonly int _capacity;
    private readonly LinkedList<string> _order = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public ReplayGuard(TimeProvider clock, int skewSeconds, int capacity = 512)
    {
        _clock = clock;
        _skew = skewSeconds;
        // Capacity is clamped to at least 1, so the FIFO always remembers the latest nonce.
        _capacity = Math.Max(1, capacity);
    }

    /// <summary>True to accept (and remember) the nonce; false with a reason to reject.</summary>
    public bool TryAccept(long issuedAt, string? nonce, out string reason)
    {
        var now = _clock.GetUtcNow().ToUnixTimeSeconds();
        // Age is in seconds, and both bounds are inclusive. With skew 300 and now 1000, issuedAt
        // 700 through 1300 passes, 650 is stale, and 1400 is from the future.
        var age = now - issuedAt;

        if (age > _skew)
        {
            reason = $"stale command: issuedAt {issuedAt} is {age}s old (skew {_skew}s)";
            return false;
        }
        if (age < -_skew)
        {
            reason = $"command from the future: issuedAt {issuedAt} is {-age}s ahead (skew {_skew}s)";
            return false;
        }
        if (string.IsNullOrEmpty(nonce))
        {
            reason = "empty nonce";
            return false;
        }
        // Nonces compare ordinally, so case variants count as different nonces.
        if (_seen.Contains(nonce))
        {
            reason = $"replay: nonce '{nonce}' already seen";
            return false;
        }

        _seen.Add(nonce);
        _order.AddLast(nonce);
        // The oldest nonce is evicted first. After 512 newer accepts, an old nonce still inside
        // the time window would be accepted again.
        if (_order.Count > _capacity)
        {
            var oldest = _order.First!.Value;
            _order.RemoveFirst();
            _seen.Remove(oldest);
        }

        reason = "ok";
        return true;
    }
}
