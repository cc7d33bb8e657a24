/*
 * Handles the file exchange with a role helper through paths held by RoleHelperPaths. The request
 * JSON file is written and deleted here, while the result and log files are only read. Reads open
 * files with sharing that lets another process keep writing or deleting them. A read that fails
 * with an I/O or access error yields null instead of throwing.
 */
using System.Text;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// Real-disk implementation of <see cref="IRoleHelperIo"/>.
/// </summary>
internal sealed class RoleHelperIo : IRoleHelperIo
{
    private readonly RoleHelperPaths _paths;

    public RoleHelperIo(RoleHelperPaths paths) => _paths = paths;

    /// <summary>
    /// A directory at the request path also counts, so anything occupying that name is reported as
    /// existing.
    /// </summary>
    public bool RequestExists() => File.Exists(_paths.RequestFile) || Directory.Exists(_paths.RequestFile);

    public async Task WriteRequestAsync(string json, CancellationToken cancellationToken)
    {
        // Write to a tmp file first, then rename — avoids any race where the
        // helper picks up a half-written file.
        var tmp = _paths.RequestFile + ".tmp";
        // Off Windows, a newly created temp file gets owner read/write only (0600). FileShare.None
        // blocks other opens while it is being written.
        var fs = new FileStream(tmp, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserWrite | UnixFileMode.UserRead,
        });
        await using (fs.ConfigureAwait(false))
        {
            await fs.WriteAsync(Encoding.UTF8.GetBytes(json), cancellationToken).ConfigureAwait(false);
        }
        File.Move(tmp, _paths.RequestFile, overwrite: true);
    }

    public void DeleteRequest()
    {
        // File.Delete does not throw on a missing file; the catch covers errors such as the file
        // being in use.
        try { File.Delete(_paths.RequestFile); }
        catch (IOException) { /* already gone */ }
    }

    public string? ReadResult() => ReadShared(_paths.ResultFile);

    public string[] ReadLogLines()
    {
        var raw = ReadShared(_paths.LogFile);
        // Splits on '\n' and drops empty lines, so a missing or unreadable log gives an empty
        // array.
        return raw is null ? Array.Empty<string>() : raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string? ReadShared(string path)
    {
        try
        {
            using var fs = new FileStream(path,
                FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
