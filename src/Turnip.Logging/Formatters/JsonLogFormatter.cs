/*
 * Turns one log event into a compact single-line JSON object: fixed fields go into a dictionary,
 * optional ones are added only when set, and JsonSerializer writes the whole map at once.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Turnip.Logging.Formatters;

/// <summary>
/// Compact single-line JSON formatter for machine-readable logs and telemetry.
/// </summary>
public class JsonLogFormatter : ILogFormatter
{
    public string Format(LogEvent logEvent)
    {
        // The exception and eventId keys are always present and serialize as null when unset; an
        // event id becomes a nested object holding id and name.
        var payload = new Dictionary<string, object?>
        {
            ["timestampUtc"] = logEvent.TimestampUtc,
            ["level"] = logEvent.Level.ToString(),
            ["category"] = logEvent.Category,
            ["message"] = logEvent.Message ?? string.Empty,
            ["exception"] = logEvent.Exception?.ToString(),
            ["eventId"] = logEvent.EventId.HasValue
                ? new { id = logEvent.EventId.Value.Id, name = logEvent.EventId.Value.Name }
                : null
        };

        // A sequence of 0 means none was assigned, so the key is left out rather than written as
        // 0.
        if (logEvent.Sequence > 0)
            payload["sequence"] = logEvent.Sequence;

        if (logEvent.Properties is { Count: > 0 })
            payload["properties"] = logEvent.Properties;

        return JsonSerializer.Serialize(payload);
    }
}
