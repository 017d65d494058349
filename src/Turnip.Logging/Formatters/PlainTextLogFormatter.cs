/*
 * Renders a log event as one human-readable line of round-trip timestamp, upper-case level,
 * optional sequence and category tags, then the message, with any exception text starting on the
 * next line.
 */
using System;

namespace Turnip.Logging.Formatters;

/// <summary>
/// Human-readable single-line format used by console and plain file output.
/// </summary>
public class PlainTextLogFormatter : ILogFormatter
{
    public string Format(LogEvent logEvent)
    {
        var timestamp = logEvent.TimestampUtc.ToString("o");
        var level = logEvent.Level.ToString().ToUpperInvariant();
        // A blank or whitespace category adds no tag at all, not an empty pair of brackets.
        var category = string.IsNullOrWhiteSpace(logEvent.Category)
            ? string.Empty
            : " [" + logEvent.Category + "]";

        var message = logEvent.Message ?? string.Empty;
        var hasMessage = message.Length > 0;
        var hasException = logEvent.Exception is not null;
        var exceptionText = hasException
            ? "\r\n" + logEvent.Exception
            : string.Empty;

        var sequenceTag = logEvent.Sequence > 0
            ? " [seq:" + logEvent.Sequence + "]"
            : string.Empty;

        // With no message, the space before it is dropped, so the line ends right after the tags.
        if (!hasMessage && !hasException)
            return $"{timestamp} [{level}]{sequenceTag}{category}";

        if (!hasMessage && hasException)
            return $"{timestamp} [{level}]{sequenceTag}{category}{exceptionText}";

        // Example: Warning, category Db, sequence 7 and message slow give "<timestamp> [WARNING]
        // [seq:7] [Db] slow".
        return $"{timestamp} [{level}]{sequenceTag}{category} {message}{exceptionText}";
    }
}
