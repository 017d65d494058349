using System;
using Turnip.Logging.Formatters;

namespace Turnip.Logging.Services;

/// <summary>
/// Thread-safe console log service that writes formatted log events to stdout.
/// </summary>
public class ConsoleLogService : ILogService
{
    readonly ILogFormatter _formatter;
    bool _disposed;
    readonly object _lock = new();

    public ConsoleLogService(ILogFormatter formatter)
    {
        _formatter = formatter;
    }

    /// <summary>
    /// Write a log event to the console.
    /// </summary>
    public void Log(LogEvent logEvent)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ConsoleLogService));

        var message = _formatter.Format(logEvent);
        var color = GetColor(logEvent.Level);

        lock (_lock)
        {
            // Colour set and reset sit under the lock so two threads cannot mix colours.
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            Console.ResetColor();
        }
    }

    static ConsoleColor GetColor(LogSeverity severity) => severity switch
    {
        LogSeverity.Trace => ConsoleColor.Green,
        LogSeverity.Debug => ConsoleColor.Gray,
        LogSeverity.Information => ConsoleColor.Cyan,
        LogSeverity.Warning => ConsoleColor.Yellow,
        LogSeverity.Error => ConsoleColor.Red,
        LogSeverity.Critical => ConsoleColor.Red,
        _ => ConsoleColor.White
    };

    /// <summary>
    /// Dispose of the console log service.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
    }
}
