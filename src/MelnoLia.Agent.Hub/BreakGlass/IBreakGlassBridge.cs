namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>One inbox row as exposed by the meshtasticd HTTP bridge API (Enabled_bridge).</summary>
public sealed record BridgeMessage(string Id, string Source, byte[] Content, long Received);

/// <summary>
/// Local HTTP client for the meshtasticd bridge listener (e.g. http://127.0.0.1:4040).
/// Three transactions: GET /api/v2/identity (agent alive), GET /api/v2/inbox?since=
/// (new messages + cursor), POST /api/v2/send (confirmation/reply).
/// </summary>
public interface IBreakGlassBridge
{
    /// <summary>Local identity shape (hex id, longName, shortName).</summary>
    Task<string?> GetIdentityAsync(CancellationToken ct);

    /// <summary>New messages since the inbox cursor; also returns the cursor to persist.</summary>
    Task<(IReadOnlyList<BridgeMessage> Messages, long Cursor)> GetInboxAsync(long since, CancellationToken ct);

    /// <summary>Sends a DATA message to a mesh node; returns the bridge message id, or null if refused.</summary>
    Task<string?> SendAsync(string destinationHex, byte[] content, CancellationToken ct);
}
