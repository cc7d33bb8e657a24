using MelnoLia.Agent.Hub.Dispatch;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class StepProgressAdapterTests
{
    [Theory]
    [InlineData("stdout:hello", "stdout", "hello")]
    [InlineData("stderr:E: broken", "stderr", "E: broken")]
    [InlineData("stderr:  indented", "stderr", " indented")]
    [InlineData("no prefix here", "stdout", "no prefix here")]
    [InlineData("a very long prefix name: x", "stdout", "a very long prefix name: x")]
    public void Plugin_lines_land_on_their_stream(string line, string stream, string body)
    {
        Assert.Equal((stream, body), StepProgressAdapter.SplitStreamFromLine(line));
    }
}
