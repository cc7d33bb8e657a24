/*
 * Carries out file-system jobs on the host: writing text files, downloading with an optional
 * SHA-256 check, unpacking zip and tar archives, creating directories and deleting paths. Writes
 * and downloads go to a sibling ".tmp" file, which is then moved over the target. Off Windows, the
 * file mode is applied only after that move. Deletion refuses a fixed set of top-level system
 * directories unless forced. The public methods are virtual and share no instance state, so each
 * call stands alone.
 */
using System.Collections.Frozen;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MelnoLia.Agent.Plugins.Host;

internal class HostFileService
{
    /// <summary>
    /// Compared by exact full path after EnsureNotProtected normalizes it, so only these
    /// directories themselves are refused; anything beneath them, such as /etc/nginx, may be
    /// deleted.
    /// </summary>
    private static readonly FrozenSet<string> ProtectedTopLevel = new HashSet<string>(StringComparer.Ordinal)
    {
        "/", "/bin", "/sbin", "/etc", "/usr", "/var", "/home", "/root",
        "/boot", "/proc", "/sys", "/dev", "/run", "/lib", "/lib32", "/lib64",
        "/opt", "/mnt", "/media", "/tmp",
    }.ToFrozenSet(StringComparer.Ordinal);

    public virtual async Task WriteFileAsync(
        string path, string contents, int? mode, string? owner, string? group,
        bool backup, CancellationToken cancellationToken)
    {
        // Creates any missing parent directories of the target first, so both the backup copy and
        // the temp file have somewhere to go.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (backup && File.Exists(path))
        {
            // Each backup overwrites the previous one, so path.bak keeps only the most recent
            // prior contents.
            File.Copy(path, path + ".bak", overwrite: true);
        }
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, contents, cancellationToken).ConfigureAwait(false);
        // The target is replaced in one move instead of being written in place, so it holds either
        // the old contents or the full new ones.
        File.Move(tmp, path, overwrite: true);
        // mode holds numeric permission bits; for example 420 (octal 644) gives the owner
        // read/write and gives group and others read. On Windows it is ignored.
        if (mode is { } m && !OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, (UnixFileMode)m);
        }
        if (owner is not null || group is not null)
        {
            // No shared chown wrapper. Implementers chain separately or run
            // the consumer as the right uid.
            if (!OperatingSystem.IsWindows())
            {
                // The file has already been written and moved into place when this is thrown. On
                // Windows, owner and group are ignored without error.
                throw new NotSupportedException(
                    "owner/group not supported in v1; chain a separate step or run the consumer as the right uid");
            }
        }
    }

    public virtual async Task<long> DownloadAsync(
        string url, string dest, string expectedSha256, int? mode, CancellationToken cancellationToken)
    {
        // Only absolute http and https URLs pass, so a relative path or a file: URL is rejected
        // before anything touches the disk.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            throw new ArgumentException($"only http(s) URLs are allowed; got '{url}'");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
        var tmp = dest + ".tmp";
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        {
            // The inner block disposes both streams when it ends, so the temp file is closed
            // before it is hashed or moved. GetStreamAsync throws on a non-success status code.
            await using var srcStream = await http.GetStreamAsync(uri, cancellationToken).ConfigureAwait(false);
            await using var dstStream = File.Create(tmp);
            await srcStream.CopyToAsync(dstStream, cancellationToken).ConfigureAwait(false);
        }

        // A null or empty expected hash skips verification entirely.
        if (!string.IsNullOrEmpty(expectedSha256))
        {
            var actual = await ComputeSha256Async(tmp, cancellationToken).ConfigureAwait(false);
            // ComputeSha256Async yields lowercase hex, and the ignore-case comparison also accepts
            // an uppercase expected value. On a mismatch the temp file is removed and dest is left
            // untouched.
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                throw new InvalidOperationException(
                    $"sha256 mismatch: expected {expectedSha256}, got {actual}");
            }
        }

        File.Move(tmp, dest, overwrite: true);
        if (mode is { } m && !OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(dest, (UnixFileMode)m);
        }
        // Returns the size in bytes of the file now at dest.
        return new FileInfo(dest).Length;
    }

    public virtual async Task ExtractAsync(
        string archive, string dest, int stripComponents, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(dest);
        // The format is chosen only from the file name's extension, ignoring case; the contents
        // are not inspected.
        var lower = archive.ToLowerInvariant();

        if (lower.EndsWith(".zip"))
        {
            // Zip goes through ZipFile, which has no way to drop leading path segments, so any
            // nonzero strip count is refused rather than ignored.
            if (stripComponents != 0)
            {
                throw new NotSupportedException("stripComponents is not supported for zip archives");
            }
            ZipFile.ExtractToDirectory(archive, dest, overwriteFiles: true);
            return;
        }

        if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
        {
            await using var fs = File.OpenRead(archive);
            await using var gz = new GZipStream(fs, CompressionMode.Decompress);
            await ExtractTarAsync(gz, dest, stripComponents, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (lower.EndsWith(".tar"))
        {
            await using var fs = File.OpenRead(archive);
            await ExtractTarAsync(fs, dest, stripComponents, cancellationToken).ConfigureAwait(false);
            return;
        }

        throw new NotSupportedException(
            $"unsupported archive format: {archive} (supported: .zip, .tar, .tar.gz, .tgz)");
    }

    private static async Task ExtractTarAsync(
        Stream tar, string dest, int stripComponents, CancellationToken cancellationToken)
    {
        // .NET 8's TarFile.ExtractToDirectoryAsync doesn't support per-entry
        // path mangling. With strip we step entries manually.
        if (stripComponents == 0)
        {
            await TarFile.ExtractToDirectoryAsync(tar, dest, overwriteFiles: true, cancellationToken).ConfigureAwait(false);
            return;
        }
        var reader = new TarReader(tar, leaveOpen: false);
        await using var _ = reader.ConfigureAwait(false);
        // Ends in exactly one separator, so the prefix check below cannot accept a sibling such as
        // /data/out2 when dest is /data/out.
        var destRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dest)) + Path.DirectorySeparatorChar;
        TarEntry? entry;
        // With copyData false, an entry's data is read straight from the archive stream. Each file
        // therefore has to be extracted before the next GetNextEntryAsync call moves past it.
        while ((entry = await reader.GetNextEntryAsync(copyData: false, cancellationToken).ConfigureAwait(false)) is not null)
        {
            var segments = entry.Name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Entries with no segments left after stripping are skipped. With stripComponents 1,
            // "pkg-1.0/" is skipped and "pkg-1.0/bin/tool" becomes "bin/tool" under dest.
            if (segments.Length <= stripComponents)
            {
                continue;
            }
            var stripped = string.Join('/', segments.Skip(stripComponents));
            var target = Path.Combine(dest, stripped);
            // Resolving ".." here means an entry such as "pkg/../../etc/x" lands outside destRoot
            // and aborts the extraction. Entries written before it remain on disk.
            if (!Path.GetFullPath(target).StartsWith(destRoot, StringComparison.Ordinal))
            {
                throw new IOException($"archive entry '{entry.Name}' escapes the destination directory");
            }
            if (entry.EntryType == TarEntryType.Directory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            // Archives need not list parent directories before their files, so the parent is
            // created for each file.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await entry.ExtractToFileAsync(target, overwrite: true, cancellationToken).ConfigureAwait(false);
        }
    }

    public virtual void Mkdir(string path, int? mode, bool recursive)
    {
        if (recursive)
        {
            // Creates all missing ancestors, and an existing directory is not an error.
            Directory.CreateDirectory(path);
        }
        else if (!Directory.Exists(path))
        {
            // Without recursive, a missing parent is an error rather than created along the way.
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
            {
                throw new DirectoryNotFoundException($"parent of '{path}' does not exist; pass recursive: true");
            }
            Directory.CreateDirectory(path);
        }
        // The mode is applied whether the directory was just created or already existed.
        if (mode is { } m && !OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, (UnixFileMode)m);
        }
    }

    public virtual void Delete(string path, bool recursive, bool force)
    {
        if (!force)
        {
            // force skips only this check; the deletion itself is the same either way.
            EnsureNotProtected(path);
        }
        if (Directory.Exists(path))
        {
            // Without recursive, a directory that is not empty makes Directory.Delete throw. A
            // path that is neither a directory nor a file is left alone with no error.
            Directory.Delete(path, recursive: recursive);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    internal static void EnsureNotProtected(string path)
    {
        // Examples: "/etc/" becomes "/etc" and is refused. "/" trims to empty and is reset to "/",
        // so the root is refused too. "/etc/nginx" is allowed.
        var normalized = Path.GetFullPath(path).TrimEnd('/');
        if (string.IsNullOrEmpty(normalized))
        {
            normalized = "/";
        }
        if (ProtectedTopLevel.Contains(normalized))
        {
            throw new InvalidOperationException(
                $"refusing to delete protected path '{path}' without force: true");
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
