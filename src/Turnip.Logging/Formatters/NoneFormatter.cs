using System;

namespace Turnip.Logging.Formatters;

/// <summary>
/// No-op formatter that returns only message/exception fields without decoration.
/// </summary>
public class NoneFormatter : ILogFormatter
{
    public string Format(LogEvent logEvent)
    {
        if (logEvent.Exception is null)
            return logEvent.Message ?? string.Empty;

        if (string.IsNullOrEmpty(logEvent.Message))
            return logEvent.Exception.ToString();

        // Uses CRLF whatever the platform, so on Unix lines end in a mix of line endings.
        return logEvent.Message + "\r\n" + logEvent.Exception;
    }
}
