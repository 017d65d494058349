using System;

namespace Turnip.Logging.Services;

/// <summary>
/// Service interface for log output destinations.
/// </summary>
public interface ILogService : IDisposable
{
    /// <summary>
    /// Write a log event to the output destination.
    /// </summary>
    /// <param name="logEvent">The log event to write.</param>
    void Log(LogEvent logEvent);
}
