using System;
using System.IO;
using Turnip.Logging.Formatters;

namespace Turnip.Logging.Services;

/// <summary>
/// Writes each event as a colored line to a single append-only file using ANSI escape sequences.
/// View with: less -R, type, or any terminal. File grows unbounded — rotate externally if needed.
/// </summary>
public class ColoredFileLogService : ILogService
{
    readonly ILogFormatter _formatter;
    readonly string _filePath;
    /// <summary>
    /// AutoFlush is on, so each line reaches the file as it is logged, even if the process exits
    /// without Dispose.
    /// </summary>
    readonly StreamWriter _writer;
    bool _disposed;
    readonly object _lock = new();

    public ColoredFileLogService(ILogFormatter formatter, string filePath)
    {
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _writer = CreateWriter(_filePath);
    }

    public void Log(LogEvent logEvent)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ColoredFileLogService));

        var message = _formatter.Format(logEvent);
        var colorCode = GetColorCode(logEvent.Level);
        // Every line gets the escape codes, so a plain viewer shows the raw sequences.
        var coloredMessage = colorCode + message + "\u001b[0m";

        lock (_lock)
        {
            _writer.WriteLine(coloredMessage);
        }
    }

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

    static StreamWriter CreateWriter(string filePath)
    {
        var stream = new FileStream(
            path: filePath,
            mode: FileMode.Append,
            access: FileAccess.Write,
            share: FileShare.Read);

        return new StreamWriter(stream) { AutoFlush = true };
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        lock (_lock)
        {
            _writer.Dispose();
        }
        // Set after the writer is disposed; a Log that arrives in between throws from the disposed
        // writer instead of ObjectDisposedException.
        _disposed = true;
    }
}
