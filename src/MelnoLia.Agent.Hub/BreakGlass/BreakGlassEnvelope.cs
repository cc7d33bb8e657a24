using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>
/// Canonical sign-bytes for the break-glass envelopes (protocol v1). Both sides
/// (MelnoLia Panel ↔ Sentry Agent) MUST produce byte-identical output — the
/// signature covers these bytes. Keep these methods as the single definition.
///
/// The signature covers the SAFE subset, never the raw mesh content: an
/// attacker-forgeable transport cannot be a command authority.
/// </summary>
public static class BreakGlassEnvelope
{
    /// <summary>Canonical UTF-8 for a command: the safe fields, '\n'-joined.</summary>
    public static byte[] CommandCanonicalBytes(BreakGlassCommand c)
    {
        var sb = new StringBuilder();
        // Field order and the '\n' separator are the signed format; reordering either changes the
        // bytes and every existing signature stops verifying. IssuedAt is formatted with the
        // invariant culture so the digits never depend on the host locale.
        sb.Append(c.AgentId.ToString("D")).Append('\n')
          .Append(c.Command).Append('\n')
          .Append(c.IssuedAt.ToString(CultureInfo.InvariantCulture)).Append('\n')
          .Append(c.Nonce).Append('\n')
          // Null args canonicalize as empty regardless of wire omission.
          .Append(c.Args ?? string.Empty); // assinatura cobre args, vazio incluso
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Canonical UTF-8 for a reply: agentId, nonce, result (result = compact JSON).</summary>
    public static byte[] ReplyCanonicalBytes(Guid agentId, string nonce, string resultJson)
        => Encoding.UTF8.GetBytes(
            $"{agentId:D}\n{nonce}\n{resultJson}");

    /// <summary>Parses a command from raw message bytes; null if it is not a valid command.</summary>
    public static BreakGlassCommand? TryParseCommand(byte[] content)
    {
        try
        {
            // JSON that parses but has the wrong shape still yields an object, and a literal null
            // yields null; later checks filter both.
            return JsonSerializer.Deserialize<BreakGlassCommand>(content, Json);
        }
        catch (JsonException)
        {
            return null; // well-formed mesh message that is not an operator command
        }
    }

    /// <summary>
    /// Web defaults (camelCase, case-insensitive names) are shared by command parsing, result
    /// serialization and reply serialization, so wire names agree.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
