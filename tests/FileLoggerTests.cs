/*
 * Logs through the provider that AddFile registers into a temporary file, then reads the file back
 * once the factory is disposed. The tests check the minimum level, the cap on repeated stack
 * traces and the size cut.
 */
using Microsoft.Extensions.Logging;

namespace SyreVo.Tests;

public class FileLoggerTests
{
    [Fact]
    public void Log_SkipsEntriesBelowTheMinimumLevel_AndTruncatesRepeatedExceptions()
    {
        var path = Path.GetTempFileName();
        Exception exception;
        // Throwing and catching gives the exception a stack trace; an exception that is only
        // constructed has a null StackTrace.
        try
        {
            throw new InvalidOperationException("tunnel went away");
        }
        catch (InvalidOperationException ex)
        {
            exception = ex;
        }

        using (var factory = LoggerFactory.Create(logging => logging.AddFile(path, LogLevel.Warning, maxDuplicateExceptions: 2)))
        {
            var logger = factory.CreateLogger("tests");
            logger.LogInformation("below the minimum");
            logger.LogWarning("at the minimum");
            for (var i = 0; i < 3; i++)
                logger.LogError(exception, "tunnel failed");
        }
        var log = File.ReadAllText(path);
        File.Delete(path);

        Assert.DoesNotContain("below the minimum", log);
        Assert.Contains("at the minimum", log);
        // Splitting on the trace gives one more piece than it has occurrences, so only two of the
        // three errors may carry the full trace.
        Assert.Equal(2, log.Split(exception.StackTrace!).Length - 1);
        Assert.EndsWith("[Error] Exception: tunnel went away (occurred 3 times, stack trace truncated)", log.TrimEnd());
    }

    [Fact]
    public void ALogFileOverTheSizeLimit_IsCutToItsLastQuarter()
    {
        var path = Path.GetTempFileName();
        // 400 entries of five characters make 2000 characters, twice the 1000-byte limit set
        // below.
        var earlier = string.Concat(Enumerable.Range(0, 400).Select(i => $"{i:D4} "));
        File.WriteAllText(path, earlier);

        using (var factory = LoggerFactory.Create(logging => logging.AddFile(path, fileSizeLimitBytes: 1000)))
            factory.CreateLogger("tests").LogInformation("after the cut");
        var log = File.ReadAllText(path);
        File.Delete(path);

        // The kept text must be the last 250 characters, a quarter of the limit, with the new
        // entry after it.
        Assert.Equal(earlier[^250..], log[..250]);
        Assert.Matches(@"^\S+ \S+ \[Information\] after the cut\s*$", log[250..]);
    }
}
