/*
 * Writes each log event to the console as one line wrapped in 24-bit ANSI color codes chosen by
 * severity. Formatting runs outside the lock and only the write itself is serialized, so lines
 * from different threads do not interleave.
 */
using System;
using Turnip.Logging.Formatters;

namespace Turnip.Logging.Services;

/// <summary>
/// ANSI escape sequences for colored console output.
/// Use this if ConsoleColor has no effect in your console window.
/// </summary>
public class AnsiConsoleLogService : ILogService
{
    readonly ILogFormatter _formatter;
    /// <summary>
    /// Dispose only sets this flag, so any Log call made after it throws ObjectDisposedException.
    /// </summary>
    bool _disposed;
    readonly object _lock = new();

    public AnsiConsoleLogService(ILogFormatter formatter)
    {
        _formatter = formatter;
    }

    public void Log(LogEvent logEvent)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(AnsiConsoleLogService));

        var message = _formatter.Format(logEvent);
        var colorCode = GetColorCode(logEvent.Level);

        lock (_lock)
        {
            // The trailing reset code returns the terminal to its default color, so the color does
            // not spill into later output; multi-line exception text stays colored up to the
            // reset.
            Console.WriteLine(colorCode + message + "\u001b[0m");
        }
    }

    /// <summary>
    /// Error and Critical share the same red; the default arm returns the reset code for any value
    /// outside the enum.
    /// </summary>
    static string GetColorCode(LogSeverity severity) => severity switch
    {
        LogSeverity.Trace => "\u001b[38;2;0;255;0m",   // green
        LogSeverity.Debug => "\u001b[38;2;173;142;255m", // purple
        LogSeverity.Information => "\u001b[38;2;0;255;255m",// cyan
        LogSeverity.Warning => "\u001b[38;2;255;255;0m",  // yellow
        LogSeverity.Error => "\u001b[38;2;255;0;0m",    // red
        LogSeverity.Critical => "\u001b[38;2;255;0;0m",    // red
        _ => "\u001b[0m"                                   // default
    };

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
    }
}
