/*
 * Checks that LoggingService keeps every line whole and time-stamped when called from many threads
 * at once, and that it swallows a failed write.
 */
using BelviLin.Services.Implementations;
using Xunit;

namespace BelviLin.Tests;

public class LoggingServiceTests
{
    [Fact]
    public void Log_FromManyThreads_KeepsEveryLineTimeStamped()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(root, "Logs");
        try
        {
            var logging = new LoggingService(folder);

            Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => logging.Log($"message {i}"));

            var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(folder)));
            Assert.All(lines, line => Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} message \d+$", line));
            // The stamp "yyyy-MM-dd HH:mm:ss.fff" is 23 characters, plus one space, so each
            // message starts at index 24.
            Assert.Equal(Enumerable.Range(0, 200).Select(i => $"message {i}").Order(), lines.Select(line => line[24..]).Order());
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Log_WhereNoFolderCanBeMade_DoesNotThrow()
    {
        // A file stands where the log folder would go.
        var file = Path.GetTempFileName();
        try
        {
            // Creating a folder beneath an existing file throws, and Log must swallow that error;
            // the test passes simply by not throwing.
            new LoggingService(Path.Combine(file, "Logs")).Log("lost");
        }
        finally
        {
            File.Delete(file);
        }
    }
}
