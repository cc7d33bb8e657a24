/*
 * Immutable job outcome with a success flag, body, optional error and optional metadata.
 */
namespace MelnoLia.Agent.Abstractions;

public sealed record JobResult(
    bool Success,
    string Body,
    string? ErrorMessage = null,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static JobResult Ok(string body, IReadOnlyDictionary<string, string>? metadata = null) =>
        new(true, body, null, metadata);

    /// <summary>
    /// Fail always sets Metadata to null and defaults the body to empty.
    /// </summary>
    public static JobResult Fail(string error, string body = "") =>
        new(false, body, error, null);
}
