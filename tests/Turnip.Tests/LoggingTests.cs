using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Turnip.Logging;
using Turnip.Logging.Formatters;
using Turnip.Logging.Services;
using Xunit;

// Logger, Console and the builder's log folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Turnip.Tests;

public sealed class LoggingTests
{
    /// <summary>
    /// Keeps events in order in memory. Dispose does nothing, so Events can still be read after a
    /// pipeline disposes the service.
    /// </summary>
    private sealed class CaptureService : ILogService
    {
        public List<LogEvent> Events { get; } = [];
        public void Log(LogEvent logEvent) => Events.Add(logEvent);
        public void Dispose() { }
    }

    private static LogEvent Event(LogSeverity level, string message, string? category = null) =>
        new(DateTime.UtcNow, level, message, category);

    /// <summary>
    /// Config's minimum level Error is applied last, so every sink drops the Information line.
    /// Patterns are matched after ANSI codes are stripped, so plain and colored files share one
    /// pattern.
    /// </summary>
    [Theory]
    [InlineData(LogOutputFormat.PlainText, @"^\S+Z \[ERROR\] \[seq:1\] \[Build\] MARKER$")]
    [InlineData(LogOutputFormat.Json, @"^\{.*""level"":""Error"",""category"":""Build"",""message"":""MARKER"",.*""sequence"":1\}$")]
    [InlineData(LogOutputFormat.None, "^MARKER$")]
    public void Builder_CreatesEverySinkKindWithTheFormatAndAppliesConfigLast(LogOutputFormat format, string pattern)
    {
        // A fresh marker is used per run because the log files append across runs and only this
        // run's line must match.
        var marker = Guid.NewGuid().ToString("N");
        var capture = new CaptureService();
        var options = new LogPipelineOptions { Format = format, Config = new LogConfig { MinimumLevel = LogSeverity.Error } };
        // The default sinks are dropped and every kind is added, so a new enum value is tested
        // too.
        options.Sinks.Clear();
        foreach (var kind in Enum.GetValues<LogSinkKind>())
            options.Sinks.Add(kind);
        options.AdditionalServices.Add(capture);

        using (var pipeline = LogPipelineBuilder.Build(options))
        {
            pipeline.Information("Build", "dropped " + marker);
            pipeline.Error("Build", marker);
        }

        var directory = Path.GetDirectoryName(options.FilePath)!;
        foreach (var file in new[] { "app.log", "app.colored.log", $"app_{DateTime.UtcNow:yyyyMMdd}.log" })
        {
            var line = Assert.Single(File.ReadLines(Path.Combine(directory, file)), l => l.Contains(marker));
            Assert.Matches(pattern.Replace("MARKER", marker), Regex.Replace(line, "\u001b\\[[0-9;]*m", ""));
        }
        Assert.Equal(marker, Assert.Single(capture.Events).Message);
    }

    [Fact]
    public void Pipeline_CategoryFilterReplacesTheGlobalLevelAndEmittedEventsAreNumbered()
    {
        var capture = new CaptureService();
        var pipeline = new LogPipeline(capture);
        pipeline.SetMinimumLevel(LogSeverity.Error);
        // "chatty" below still matches "Chatty", so the lookup ignores case. Chatty's Information
        // overrides the global Error, and Quiet's Critical drops an Error the global level would
        // keep.
        pipeline.SetCategoryFilter("Chatty", LogSeverity.Information);
        pipeline.SetCategoryFilter("Quiet", LogSeverity.Critical);

        pipeline.Information("App", "below global");
        pipeline.Error("App", "app error");
        pipeline.Information("chatty", "chatty information");
        pipeline.Error("Quiet", "below quiet");

        Assert.Equal(["app error", "chatty information"], capture.Events.Select(e => e.Message));
        // Only emitted events take a number, so four calls give 1 and 2.
        Assert.Equal([1L, 2L], capture.Events.Select(e => e.Sequence));
        // A null category uses the global level.
        Assert.False(pipeline.IsEnabled(LogSeverity.Warning, null));
        pipeline.SetCategoryFilter("General", LogSeverity.Debug);
        // A whitespace category is treated as "General".
        Assert.True(pipeline.IsEnabled(LogSeverity.Debug, " "));
    }

    [Fact]
    public void Pipeline_SamplesOneInNByDefaultAndPerCategory()
    {
        var capture = new CaptureService();
        var pipeline = new LogPipeline(capture);
        // Counters are kept per category: App at 1 in 2 keeps calls 2, 4 and 6, and Db at 1 in 3
        // keeps calls 3 and 6.
        pipeline.SetDefaultSampleRate(2);
        pipeline.SetCategoryFilter("Db", LogSeverity.Information, sampleRate: 3);

        for (var index = 1; index <= 6; index++)
        {
            pipeline.Information("App", "app" + index);
            pipeline.Information("Db", "db" + index);
        }

        Assert.Equal(["app2", "db3", "app4", "app6", "db6"], capture.Events.Select(e => e.Message));
    }

    [Fact]
    public void Pipeline_LogFiltersPrebuiltEventsAndConfigureFansOutToEverySink()
    {
        var first = new CaptureService();
        var second = new CaptureService();
        var pipeline = new LogPipeline(new CaptureService());
        // Configure replaces the constructor's service and sends each event to every service it is
        // given.
        pipeline.Configure(first, second);
        pipeline.SetCategoryFilter("Db", LogSeverity.Error);

        pipeline.Log(Event(LogSeverity.Warning, "dropped", "Db"));
        // A prebuilt event keeps its own sequence, 7, rather than taking the next number.
        pipeline.Log(new LogEvent(DateTime.UtcNow, LogSeverity.Error, "kept", "Db", sequence: 7));
        Assert.Equal(7, Assert.Single(first.Events).Sequence);
        Assert.Single(second.Events);

        pipeline.Configure(second);
        pipeline.Error("App", "second only");
        Assert.Single(first.Events);
        Assert.Equal(2, second.Events.Count);
        // An empty service list is rejected.
        Assert.Throws<ArgumentException>(() => pipeline.Configure());
    }

    [Fact]
    public void Config_FromEnvironmentSkipsBadEntriesAndApplyToSetsThePipeline()
    {
        Environment.SetEnvironmentVariable("TURNIP_LOG_LEVEL", "warning");
        // A rate of 0 is not kept, so the default of 1 stays.
        Environment.SetEnvironmentVariable("TURNIP_LOG_SAMPLE_RATE", "0");
        // "Db=Debug:3" is overwritten by the later "db=Trace:2" because keys ignore case. Net's
        // unknown level, the empty name, "Bare", "Ui=" and "Ws=:" are skipped. "Api=Error:x" is
        // kept with rate 1.
        Environment.SetEnvironmentVariable("TURNIP_LOG_CATEGORY_FILTERS", "Db=Debug:3, Net=Wrn:5,=Error,Bare,Ui=,Ws=:,Api=Error:x,db=Trace:2");
        LogConfig config;
        try
        {
            config = LogConfig.FromEnvironment();
        }
        finally
        {
            foreach (var name in new[] { "TURNIP_LOG_LEVEL", "TURNIP_LOG_SAMPLE_RATE", "TURNIP_LOG_CATEGORY_FILTERS" })
                Environment.SetEnvironmentVariable(name, null);
        }

        Assert.Equal(LogSeverity.Warning, config.MinimumLevel);
        Assert.Equal(1, config.DefaultSampleRate);
        Assert.Equal(["Api", "Db"], config.CategoryFilters.Keys.Order());
        Assert.Equal((LogSeverity.Trace, 2), (config.CategoryFilters["DB"].MinimumLevel, config.CategoryFilters["DB"].SampleRate));
        Assert.Equal(1, config.CategoryFilters["Api"].SampleRate);

        var pipeline = new LogPipeline(new CaptureService());
        config.ApplyTo(pipeline);
        Assert.False(pipeline.IsEnabled(LogSeverity.Information, "App"));
        Assert.True(pipeline.IsEnabled(LogSeverity.Warning, "App"));
        // Api's Error filter overrides the global Warning.
        Assert.False(pipeline.IsEnabled(LogSeverity.Warning, "Api"));
    }

    [Fact]
    public void Formatters_WritePlainTextJsonAndNone()
    {
        var timestamp = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var exception = new InvalidOperationException("boom");
        var full = new LogEvent(timestamp, LogSeverity.Warning, "disk low", "Io", exception, new EventId(7, "Disk"), sequence: 3);
        // With a null message, plain text leaves the message out and JSON writes "".
        var bare = new LogEvent(timestamp, LogSeverity.Error, null!);

        // Plain text uses the round-trip timestamp with seven fractional digits, and JSON uses
        // whole seconds. The exception follows "\r\n" on every platform.
        Assert.Equal("2024-01-02T03:04:05.0000000Z [WARNING] [seq:3] [Io] disk low\r\n" + exception, new PlainTextLogFormatter().Format(full));
        Assert.Equal("2024-01-02T03:04:05.0000000Z [ERROR]", new PlainTextLogFormatter().Format(bare));
        Assert.Equal(
            "{\"timestampUtc\":\"2024-01-02T03:04:05Z\",\"level\":\"Warning\",\"category\":\"Io\",\"message\":\"disk low\",\"exception\":null,\"eventId\":{\"id\":7,\"name\":\"Disk\"},\"sequence\":3}",
            new JsonLogFormatter().Format(new LogEvent(timestamp, LogSeverity.Warning, "disk low", "Io", eventId: new EventId(7, "Disk"), sequence: 3)));
        // An event with no sequence gives neither "[seq:]" nor a "sequence" key.
        Assert.Equal("{\"timestampUtc\":\"2024-01-02T03:04:05Z\",\"level\":\"Error\",\"category\":null,\"message\":\"\",\"exception\":null,\"eventId\":null}", new JsonLogFormatter().Format(bare));
        Assert.Equal("disk low\r\n" + exception, new NoneFormatter().Format(full));
        Assert.Equal(exception.ToString(), new NoneFormatter().Format(new LogEvent(timestamp, LogSeverity.Error, "", exception: exception)));
    }

    [Fact]
    public void ConsoleServices_WriteEachLineAndAnsiWrapsItInTheLevelColour()
    {
        // Console.Out is shared by the whole process, hence the restore in finally.
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            using var ansi = new AnsiConsoleLogService(new NoneFormatter());
            ansi.Log(Event(LogSeverity.Error, "red"));
            ansi.Log(Event(LogSeverity.Warning, "yellow"));
            var console = new ConsoleLogService(new NoneFormatter());
            console.Log(Event(LogSeverity.Information, "plain"));
            console.Dispose();
            // Logging after Dispose throws rather than writing.
            Assert.Throws<ObjectDisposedException>(() => console.Log(Event(LogSeverity.Information, "late")));
        }
        finally
        {
            Console.SetOut(original);
        }

        var nl = Environment.NewLine;
        // The plain console line carries no escape codes.
        Assert.Equal($"\u001b[38;2;255;0;0mred\u001b[0m{nl}\u001b[38;2;255;255;0myellow\u001b[0m{nl}plain{nl}", output.ToString());
    }

    [Fact]
    public void FileServices_AppendPlainAndColouredLines()
    {
        var directory = Directory.CreateTempSubdirectory("turnip-").FullName;
        var plainPath = Path.Combine(directory, "plain.log");
        var colouredPath = Path.Combine(directory, "coloured.log");
        // This content must stay, as the sink opens the file in append mode.
        File.WriteAllText(plainPath, "earlier" + Environment.NewLine);

        // Read while the sinks are still open: a line must reach the file as it is logged.
        static string ReadOpen(string path)
        {
            // FileShare.ReadWrite is needed because the sink still holds the file open for
            // writing.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
        var nl = Environment.NewLine;
        using (var file = new FileLogService(new NoneFormatter(), plainPath))
        {
            file.Log(Event(LogSeverity.Information, "one"));
            Assert.Equal($"earlier{nl}one{nl}", ReadOpen(plainPath));
        }
        using (var coloured = new ColoredFileLogService(new NoneFormatter(), colouredPath))
        {
            coloured.Log(Event(LogSeverity.Debug, "two"));
            Assert.Equal($"\u001b[38;2;173;142;255mtwo\u001b[0m{nl}", ReadOpen(colouredPath));
        }
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void RollingFile_NamesByUtcDayRollsAtTheSizeCapAndKeepsNFiles()
    {
        var directory = Directory.CreateTempSubdirectory("turnip-").FullName;
        File.WriteAllText(Path.Combine(directory, "app_20200101.log"), "old");
        // The 2020 files sort first. The first roll finds 4 matches and deletes app_20200101.log,
        // and the second finds 4 again and deletes app_20200102.log.
        File.WriteAllText(Path.Combine(directory, "app_20200102.log"), "old");

        // The cap holds exactly two lines, newlines counted as written.
        var maxBytes = 2 * ("line-1".Length + Environment.NewLine.Length);
        using (var rolling = new RollingFileLogService(new NoneFormatter(), Path.Combine(directory, "app.log"), maxBytes, maxRetainedFiles: 3))
        {
            for (var index = 1; index <= 5; index++)
                rolling.Log(Event(LogSeverity.Information, "line-" + index));
        }

        var today = "app_" + DateTime.UtcNow.ToString("yyyyMMdd");
        Assert.Equal(
            [$"{today}.log", $"{today}_0001.log", $"{today}_0002.log"],
            Directory.GetFiles(directory).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(["line-1", "line-2"], File.ReadAllLines(Path.Combine(directory, $"{today}.log")));
        Assert.Equal(["line-3", "line-4"], File.ReadAllLines(Path.Combine(directory, $"{today}_0001.log")));
        Assert.Equal(["line-5"], File.ReadAllLines(Path.Combine(directory, $"{today}_0002.log")));
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void Logger_SendsInformationAndErrorToTheConfiguredService()
    {
        var capture = new CaptureService();
        // Logger is static, so this changes it for the whole process.
        Logger.Configure(capture);

        Logger.Information("hello");
        Logger.Error("failed");

        // The shortcut calls give no category.
        Assert.Equal(
            [(LogSeverity.Information, "hello", (string?)null), (LogSeverity.Error, "failed", null)],
            capture.Events.Select(e => (e.Level, e.Message, e.Category)));
    }
}
