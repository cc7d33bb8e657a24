/*
 * Tests AgentUpdateResultReporter against real files in a fresh temporary directory that Dispose
 * deletes. TryDeliverAsync reads the update result file and hands its JSON to a send delegate. The
 * tests check that it returns true only when it sent, sends each result once, tries again after a
 * send throws, and sends nothing for files it cannot use.
 */
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Hub;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class AgentUpdateResultReporterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("melnolia-update-").FullName;
    private readonly AgentUpdatePaths _paths;
    private readonly AgentUpdateResultReporter _reporter;
    private readonly List<string> _sent = new();

    public AgentUpdateResultReporterTests()
    {
        // Only the result file is written by these tests; the other paths just give the reporter
        // locations inside the temporary directory.
        _paths = new AgentUpdatePaths(
            Path.Combine(_dir, "request.json"), Path.Combine(_dir, "status.json"),
            Path.Combine(_dir, "result.json"), Path.Combine(_dir, "result.delivered"), Path.Combine(_dir, "helper"));
        _reporter = new AgentUpdateResultReporter(_paths, NullLogger<AgentUpdateResultReporter>.Instance);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private Task<bool> Deliver() => _reporter.TryDeliverAsync(json => { _sent.Add(json); return Task.CompletedTask; }, CancellationToken.None);

    [Fact]
    public async Task Delivers_each_result_once_and_again_after_a_failed_send()
    {
        File.WriteAllText(_paths.ResultFile, "{\"requestId\":\"r1\",\"ok\":true}");
        // The send failure reaches the caller, and the result must not count as delivered, so the
        // next Deliver sends it.
        await Assert.ThrowsAsync<IOException>(() => _reporter.TryDeliverAsync(_ => throw new IOException("hub gone"), CancellationToken.None));

        Assert.True(await Deliver());
        // Same file again: false and nothing sent, so the reporter remembers which result it
        // delivered.
        Assert.False(await Deliver());
        // A new request id counts as a new result and is delivered.
        File.WriteAllText(_paths.ResultFile, "{\"requestId\":\"r2\",\"ok\":false}");
        Assert.True(await Deliver());

        Assert.Equal(["{\"requestId\":\"r1\",\"ok\":true}", "{\"requestId\":\"r2\",\"ok\":false}"], _sent);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    [InlineData("{\"ok\":true}")]
    public async Task Sends_nothing_without_a_readable_result_with_a_request_id(string? content)
    {
        // null leaves the file missing; the other cases are unparseable JSON and JSON without a
        // requestId.
        if (content is not null) File.WriteAllText(_paths.ResultFile, content);

        Assert.False(await Deliver());
        Assert.Empty(_sent);
    }
}
