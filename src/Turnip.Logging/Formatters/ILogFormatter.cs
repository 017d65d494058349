namespace Turnip.Logging.Formatters;

/// <summary>
/// Formatter interface for converting log events into output strings.
/// </summary>
public interface ILogFormatter
{
    /// <summary>
    /// Format a log event into a string.
    /// </summary>
    /// <param name="logEvent">The log event to format.</param>
    /// <returns>Formatted log string.</returns>
    string Format(LogEvent logEvent);
}
