using System;
using Turnip.Logging;

namespace Turnip.Logging.Example;

/// <summary>
/// Builds a pipeline from a format and sink kinds named on the command line, e.g.
/// <c>Json File RollingFile ColoredFile Console</c>, plus the TURNIP_LOG_* environment settings,
/// and logs a few events in two categories.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var options = new LogPipelineOptions
        {
            Format = args.Length > 0 ? Enum.Parse<LogOutputFormat>(args[0], ignoreCase: true) : LogOutputFormat.PlainText,
            Config = LogConfig.FromEnvironment()
        };

        options.Sinks.Clear();
        for (var index = 1; index < args.Length; index++)
            options.Sinks.Add(Enum.Parse<LogSinkKind>(args[index], ignoreCase: true));

        using (var pipeline = LogPipelineBuilder.Build(options))
        {
            pipeline.Information("Orders", "Order 1001 received.");
            pipeline.Information("Payments", "Payment for order 1001 authorised.");
            pipeline.Error("Payments", "Payment for order 1002 declined.");
            pipeline.Information("Orders", "Order 1001 shipped.");
            pipeline.Error("Orders", "Order 1003 has no delivery address.");
        }

        Console.WriteLine($"File sinks write beside {options.FilePath}");
    }
}
