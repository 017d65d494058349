using System;
using System.Collections.Generic;
using System.IO;
using Turnip.Logging.Formatters;
using Turnip.Logging.Services;

namespace Turnip.Logging;

/// <summary>
/// Sink types supported by the unified logging builder.
/// </summary>
public enum LogSinkKind
{
    Console,
    AnsiConsole,
    File,
    RollingFile,
    ColoredFile
}

/// <summary>
/// Output formatter types supported by the unified logging builder.
/// </summary>
public enum LogOutputFormat
{
    PlainText,
    Json,
    None
}

/// <summary>
/// Options for building a <see cref="LogPipeline"/> in one call.
/// </summary>
public sealed class LogPipelineOptions
{
    public LogPipelineOptions()
    {
        // The path sits under the application base directory, not the working directory, so the
        // location is the same whatever the launch folder.
        FilePath = Path.Combine(AppContext.BaseDirectory, "logs", "app.log");
        MaxRetainedFiles = 14;
        RollDaily = true;
    }

    /// <summary>
    /// Sinks to create. If no sinks result, a single console sink is used.
    /// </summary>
    public IList<LogSinkKind> Sinks { get; } = [LogSinkKind.Console];

    /// <summary>
    /// Formatter to apply to all configured sinks.
    /// </summary>
    public LogOutputFormat Format { get; set; } = LogOutputFormat.PlainText;

    /// <summary>
    /// Base file path used by file-based sinks.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Rolling file: maximum size in bytes before rolling; 0 disables size-based rolling.
    /// </summary>
    public long MaxBytes { get; } = 0;

    /// <summary>
    /// Rolling file: maximum number of retained roll files; 0 disables retention cleanup.
    /// </summary>
    public int MaxRetainedFiles { get; }

    /// <summary>
    /// Rolling file: roll on UTC day boundaries when true.
    /// </summary>
    public bool RollDaily { get; }

    /// <summary>
    /// Optional runtime config to apply to the built pipeline.
    /// </summary>
    public LogConfig? Config { get; set; }

    /// <summary>
    /// Additional pre-built sinks appended after options-configured sinks.
    /// </summary>
    public IList<ILogService> AdditionalServices { get; } = [];
}

/// <summary>
/// Builds a configured log pipeline from one options object.
/// </summary>
public static class LogPipelineBuilder
{
    public static LogPipeline Build(LogPipelineOptions options)
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        var formatter = CreateFormatter(options.Format);
        // All sinks share one formatter instance.
        var services = new List<ILogService>(options.Sinks.Count + options.AdditionalServices.Count);

        try
        {
            for (var index = 0; index < options.Sinks.Count; index++)
            {
                var sinkKind = options.Sinks[index];
                switch (sinkKind)
                {
                    case LogSinkKind.Console:
                        services.Add(new ConsoleLogService(formatter));
                        break;
                    case LogSinkKind.AnsiConsole:
                        services.Add(new AnsiConsoleLogService(formatter));
                        break;
                    case LogSinkKind.File:
                        // The directory must exist before the sink opens its file in the constructor,
                        // because Append mode does not create folders.
                        EnsureDirectory(options.FilePath);
                        // Listing File, ColoredFile or RollingFile twice opens the same path more than
                        // once; FileShare.Read on the first handle makes the second open throw.
                        services.Add(new FileLogService(formatter, options.FilePath));
                        break;
                    case LogSinkKind.RollingFile:
                        EnsureDirectory(options.FilePath);
                        services.Add(new RollingFileLogService(
                            formatter,
                            options.FilePath,
                            maxBytes: options.MaxBytes,
                            maxRetainedFiles: options.MaxRetainedFiles,
                            rollDaily: options.RollDaily));
                        break;
                    case LogSinkKind.ColoredFile:
                        EnsureDirectory(options.FilePath);
                        // A file of its own beside the plain one (app.log gives app.colored.log), so that
                        // File and ColoredFile listed together don't write over each other.
                        services.Add(new ColoredFileLogService(
                            formatter,
                            Path.ChangeExtension(options.FilePath, ".colored" + Path.GetExtension(options.FilePath))));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(options), $"Unknown sink: {sinkKind}");
                }
            }
        }
        catch
        {
            // When a sink fails to open, those already opened are disposed so their files are released.
            foreach (var service in services)
                service.Dispose();
            throw;
        }

        for (var index = 0; index < options.AdditionalServices.Count; index++)
        {
            var additionalService = options.AdditionalServices[index]
                ?? throw new ArgumentException("Additional services cannot be null.", nameof(options));
            services.Add(additionalService);
        }

        // Reached only when Sinks has been cleared and no extra services were given.
        if (services.Count == 0)
            services.Add(new ConsoleLogService(formatter));

        // The pipeline first holds services[0]. Configure then swaps in a composite, which still
        // owns that same first service.
        var pipeline = new LogPipeline(services[0]);
        if (services.Count > 1)
            pipeline.Configure(services.ToArray());

        // Applied last so that filters from environment settings take effect on the finished
        // pipeline.
        options.Config?.ApplyTo(pipeline);
        return pipeline;
    }

    private static ILogFormatter CreateFormatter(LogOutputFormat format) => format switch
    {
        LogOutputFormat.Json => new JsonLogFormatter(),
        LogOutputFormat.None => new NoneFormatter(),
        _ => new PlainTextLogFormatter()
    };

    private static void EnsureDirectory(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path is required for file sinks.");

        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part; the file is then created relative to the current
        // directory.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
    }
}
