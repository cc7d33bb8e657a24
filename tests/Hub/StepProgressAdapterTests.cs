/*
 * Checks that SplitStreamFromLine takes a "stderr:" prefix as the stream and keeps the rest
 * untrimmed, while a line with any other prefix goes whole to stdout.
 */
using MelnoLia.Agent.Hub.Dispatch;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class StepProgressAdapterTests
{
    [Theory]
    [InlineData("stderr:  indented", "stderr", "  indented")]
    [InlineData("a very long prefix name: x", "stdout", "a very long prefix name: x")]
    [InlineData("not allowed: x", "stdout", "not allowed: x")]
    public void Plugin_lines_land_on_their_stream(string line, string stream, string body)
    {
        Assert.Equal((stream, body), StepProgressAdapter.SplitStreamFromLine(line));
    }
}
