/*
 * Logs through FileLogger into a temp directory and reads the file back twice. The first read,
 * after Flush, shows that entries reach disk while the logger is still live. The second, after
 * Dispose, shows that the last entry is written out on close. The glob on the prefix must match
 * exactly one file.
 */
using MelnoLia.Agent.Core.Logging;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Tests.Core;

/// <summary>The daemon's file log: what was logged is on disk after Flush and after Dispose.</summary>
public sealed class FileLoggerTests
{
    [Fact]
    public void Flush_and_dispose_leave_every_logged_entry_in_the_file()
    {
        var dir = Directory.CreateTempSubdirectory("melnolia-log-").FullName;
        var logger = new FileLogger(dir, "melnolia-agent");

        logger.LogInformation("first entry");
        logger.Flush();
        var file = Assert.Single(Directory.GetFiles(dir, "melnolia-agent-*.log"));
        Assert.Contains("first entry", Read(file));

        logger.LogInformation("last entry");
        logger.Dispose();
        Assert.Contains("last entry", Read(file));
        Directory.Delete(dir, recursive: true);
    }

    private static string Read(string path)
    {
        // FileShare.ReadWrite lets the test open the file while the logger may still hold it open
        // for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
