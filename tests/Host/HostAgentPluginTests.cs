/*
 * Drives the host plugin's job handlers through JobEnvelope. RunAsync builds and initialises a
 * fresh plugin per call, with a data folder under the per-test temp directory, checks that
 * capabilities and handlers line up, and runs the named capability with the body serialised to
 * JSON. Package tests run no real tools: the shared FakeProcessRunner records every command line
 * and answers from a script, and Installed sets up dpkg-query states. File tests work on the real
 * filesystem inside the temp directory. Download tests fetch from a loopback HttpListener started
 * by Serve.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Core.Processes;
using MelnoLia.Agent.Plugins.Host;
using MelnoLia.Agent.Tests.Fakes;

namespace MelnoLia.Agent.Tests.Host;

public sealed class HostAgentPluginTests : IDisposable
{
    /// <summary>
    /// One temp directory per test instance, deleted recursively in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("host-tests-").FullName;
    private readonly FakeProcessRunner _runner = new();
    private readonly Lines _progress = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private async Task<JobResult> RunAsync(string capability, object body)
    {
        // Each call gets a new plugin, but all share _runner, so CommandLines accumulates across
        // calls within one test.
        var plugin = new HostAgentPlugin(NullLogger<HostAgentPlugin>.Instance, _runner);
        await plugin.InitializeAsync(new PluginContext(new EventBus(), NullLogger.Instance, Path.Combine(_dir, "data"),
            new ConfigurationBuilder().Build(), new ServiceCollection().BuildServiceProvider()), CancellationToken.None);
        // Capability ids and handler ids must match in count and order, so each declared
        // capability has exactly one handler.
        Assert.Equal(plugin.Capabilities.Select(c => c.Id), plugin.JobHandlers.Select(h => h.CapabilityId));
        var handler = plugin.JobHandlers.Single(h => h.CapabilityId == capability);
        // Default serializer options keep the anonymous property names as written, such as
        // packages and stripComponents.
        return await handler.ExecuteAsync(new JobEnvelope(Guid.NewGuid(), capability, JsonSerializer.Serialize(body), null), _progress, CancellationToken.None);
    }

    /// <summary>dpkg-query answers "installed" only for the packages named here.</summary>
    private void Installed(params string[] packages) => _runner.Answer = r =>
        r.FileName != "dpkg-query" ? new ProcessRunResult(0, "", "", false)
        : packages.Contains(r.Arguments[^1]) ? new ProcessRunResult(0, "install ok installed", "", false)
        : r.Arguments[^1] == "gone" ? new ProcessRunResult(0, "deinstall ok config-files", "", false)
        : r.Arguments[^1] == "held" ? new ProcessRunResult(0, "hold ok installed", "", false)
        : new ProcessRunResult(1, "", "dpkg-query: no packages found", false);

    [Fact]
    public async Task Pkg_install_only_installs_missing_packages()
    {
        // Only curl reports installed, so both packages are queried, then apt-get update runs once
        // and only jq is installed.
        Installed("curl");
        var result = await RunAsync("host.pkg.install", new { packages = new[] { "curl", "jq" } });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new[] { "dpkg-query -W -f=${Status} -- curl", "dpkg-query -W -f=${Status} -- jq", "apt-get update", "apt-get install -y -- jq" }, _runner.CommandLines);
        // The last call, the install, must carry DEBIAN_FRONTEND=noninteractive.
        Assert.Equal("noninteractive", _runner.Calls[^1].Environment!["DEBIAN_FRONTEND"]);
        // The body is compared byte for byte, so key order and the absence of spaces both matter.
        Assert.Equal("""{"installed":["jq"],"alreadyInstalled":["curl"]}""", result.Body);
    }

    [Fact]
    public async Task Pkg_install_with_everything_present_runs_no_apt()
    {
        // Every requested package is already present, so neither update nor install runs.
        Installed("curl");
        var result = await RunAsync("host.pkg.install", new { packages = new[] { "curl" } });

        Assert.True(result.Success);
        Assert.DoesNotContain(_runner.CommandLines, c => c.StartsWith("apt-get"));
    }

    [Fact]
    public async Task Pkg_verify_names_every_missing_package_config_files_count_as_missing_and_held_as_installed()
    {
        // curl answers installed, gone answers deinstall with config files left, held answers hold
        // ok installed, and jq is unknown with exit 1. Only jq and gone count as missing, named in
        // request order.
        Installed("curl");
        var result = await RunAsync("host.pkg.verify", new { packages = new[] { "jq", "curl", "gone", "held" } });

        Assert.False(result.Success);
        Assert.Equal("not installed: jq, gone", result.ErrorMessage);
    }

    [Fact]
    public async Task Pkg_remove_purges_on_request_and_reports_apt_failure()
    {
        // Every command fails with exit 100, and the message must quote that code and the stderr
        // text.
        _runner.Answer = _ => new ProcessRunResult(100, "", "E: locked", false);
        var result = await RunAsync("host.pkg.remove", new { packages = new[] { "jq" }, purge = true });

        // purge: true runs purge instead of remove, and Single shows no dpkg-query check comes
        // first.
        Assert.Equal("apt-get purge -y -- jq", Assert.Single(_runner.CommandLines));
        Assert.Equal("apt-get purge failed (exit 100): E: locked", result.ErrorMessage);
    }

    [Fact]
    public async Task File_write_replaces_the_file_keeps_a_backup_and_sets_the_mode()
    {
        var path = Path.Combine(_dir, "etc", "app.conf");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "old");

        // mode 384 is octal 600, which reads back as owner read and write.
        var result = await RunAsync("host.file.write", new { path, contents = "new", mode = 384, backup = true });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("new", File.ReadAllText(path));
        // backup: true keeps the previous contents at the path plus .bak.
        Assert.Equal("old", File.ReadAllText(path + ".bak"));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }

    [Fact]
    public async Task File_write_and_download_take_a_bare_file_name_in_the_working_directory()
    {
        // The server is needed for the download half of this test.
        using var server = Serve("bits"u8.ToArray(), out var url);
        var cwd = Environment.CurrentDirectory;
        // Bare names resolve against the process working directory, so it is switched to the temp
        // directory and restored in finally; the change affects the whole process while it lasts.
        Environment.CurrentDirectory = _dir;
        try
        {
            var written = await RunAsync("host.file.write", new { path = "app.conf", contents = "new" });
            var downloaded = await RunAsync("host.file.download", new { url, dest = "bits.bin" });
            Assert.True(written.Success, written.ErrorMessage);
            Assert.True(downloaded.Success, downloaded.ErrorMessage);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
        // Checked after the directory is restored, using full paths.
        Assert.Equal("new", File.ReadAllText(Path.Combine(_dir, "app.conf")));
        Assert.Equal("bits", File.ReadAllText(Path.Combine(_dir, "bits.bin")));
    }

    [Fact]
    public async Task File_mkdir_then_delete_and_the_protected_path_refusal()
    {
        var path = Path.Combine(_dir, "a", "b");
        // recursive: true creates both a and its child b.
        Assert.True((await RunAsync("host.file.mkdir", new { path, recursive = true })).Success);
        Assert.True(Directory.Exists(path));

        // Deleting a non-empty directory without recursive fails.
        var kept = await RunAsync("host.file.delete", new { path = Path.Combine(_dir, "a"), recursive = false });
        Assert.False(kept.Success); // not empty
        Assert.True((await RunAsync("host.file.delete", new { path = Path.Combine(_dir, "a"), recursive = true })).Success);
        Assert.False(Directory.Exists(Path.Combine(_dir, "a")));

        // /etc/../etc/ resolves to /etc, so the protected-path check must see through .. segments
        // and a trailing separator; the message echoes the path as given.
        var refused = await RunAsync("host.file.delete", new { path = "/etc/../etc/", recursive = false });
        Assert.Equal("refusing to delete protected path '/etc/../etc/' without force: true", refused.ErrorMessage);
        // Confirms the refusal removed nothing.
        Assert.True(Directory.Exists("/etc"));
    }

    [Fact]
    public async Task File_extract_strips_leading_components_and_refuses_unknown_formats()
    {
        var archive = Path.Combine(_dir, "pkg.tar.gz");
        // The nested using blocks close the tar writer and then the gzip stream, so the archive is
        // complete on disk before extraction reads it.
        await using (var gz = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
        await using (var tar = new TarWriter(gz))
        {
            // The single entry sits under a pkg-1.0 prefix, and stripComponents 1 drops it, so the
            // file lands at dest/bin/tool.
            var entry = new PaxTarEntry(TarEntryType.RegularFile, "pkg-1.0/bin/tool") { DataStream = new MemoryStream("hi"u8.ToArray()) };
            await tar.WriteEntryAsync(entry);
        }
        var dest = Path.Combine(_dir, "out");

        Assert.True((await RunAsync("host.file.extract", new { archive, dest, stripComponents = 1 })).Success);
        Assert.Equal("hi", File.ReadAllText(Path.Combine(dest, "bin", "tool")));

        // The .rar file does not exist, yet the error is about its format, so the format is judged
        // from the name before the file is opened.
        var rar = await RunAsync("host.file.extract", new { archive = Path.Combine(_dir, "x.rar"), dest });
        Assert.StartsWith("unsupported archive format", rar.ErrorMessage);
    }

    [Fact]
    public async Task File_download_checks_the_sha256_before_the_file_lands()
    {
        var payload = "agent-bits"u8.ToArray();
        using var server = Serve(payload, out var url);
        var dest = Path.Combine(_dir, "dl", "bits.bin");

        // A digest that differs from the payload's makes the download fail and leave neither the
        // destination nor its .tmp file.
        var bad = await RunAsync("host.file.download", new { url, dest, sha256 = new string('0', 64) });
        Assert.StartsWith("sha256 mismatch", bad.ErrorMessage);
        Assert.False(File.Exists(dest));
        Assert.False(File.Exists(dest + ".tmp"));

        var sha = Convert.ToHexString(SHA256.HashData(payload)); // upper case matches too
        // Downloads again from the same server, now with the correct digest.
        var ok = await RunAsync("host.file.download", new { url, dest, sha256 = sha });
        Assert.True(ok.Success, ok.ErrorMessage);
        Assert.Equal(payload, File.ReadAllBytes(dest));
        // "agent-bits" is 10 UTF-8 bytes, which gives the byte count in the JSON body.
        Assert.Contains("\"bytes\":10", ok.Body);

        // Non-http schemes are refused with a message of their own.
        var ftp = await RunAsync("host.file.download", new { url = "ftp://localhost/x", dest });
        Assert.StartsWith("only http(s) URLs are allowed", ftp.ErrorMessage);
    }

    /// <summary>A loopback HTTP server answering every GET with <paramref name="body"/>.</summary>
    private static HttpListener Serve(byte[] body, out string url)
    {
        // HttpListener prefixes need a concrete port, so a TcpListener on port 0 lets the OS pick
        // a free port, which is then released for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = $"http://127.0.0.1:{port}/bits.bin";
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves requests in the background. When the listener is disposed, GetContextAsync
        // throws, and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var ctx = await listener.GetContextAsync();
                    // Every request gets the same body, whatever its path, with the default 200
                    // status.
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
                catch { return; }
            }
        });
        return listener;
    }
}

/// <summary>Collects progress lines synchronously.</summary>
internal sealed class Lines : IProgress<string>
{
    public List<string> All { get; } = new();
    /// <summary>
    /// The lock guards the list against concurrent Report calls.
    /// </summary>
    public void Report(string value) { lock (All) All.Add(value); }
}
