using System;
using System.IO;
using Turnip.Logging.Formatters;

namespace Turnip.Logging.Services;

/// <summary>
/// File-based log service that appends to a single file.
/// </summary>
public class FileLogService : ILogService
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

    public FileLogService(ILogFormatter formatter, string filePath)
    {
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _writer = CreateWriter(_filePath);
    }

    /// <summary>
    /// Write a log event to the log file.
    /// </summary>
    public void Log(LogEvent logEvent)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(FileLogService));

        var message = _formatter.Format(logEvent);

        lock (_lock)
        {
            _writer.WriteLine(message);
        }
    }

    static StreamWriter CreateWriter(string filePath)
    {
        var stream = new FileStream(
            path: filePath,
            mode: FileMode.Append,
            access: FileAccess.Write,
            share: FileShare.Read);

        return new StreamWriter(stream) { AutoFlush = true };
    }

    /// <summary>
    /// Dispose of the file log service.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // Disposing under the lock waits for any write in progress to finish.
        lock (_lock)
        {
            _writer.Dispose();
        }
        _disposed = true;
    }
}
