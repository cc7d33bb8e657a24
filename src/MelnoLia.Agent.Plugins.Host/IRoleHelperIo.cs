namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// The files the agent shares with the privileged role helper: the request it writes, the log
/// the helper appends to and the result the helper leaves behind.
/// </summary>
internal interface IRoleHelperIo
{
    bool RequestExists();

    Task WriteRequestAsync(string json, CancellationToken cancellationToken);

    void DeleteRequest();

    /// <summary>The result file's text, or null while there is none.</summary>
    string? ReadResult();

    string[] ReadLogLines();
}
