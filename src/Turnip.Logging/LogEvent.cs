/*
 * Carries one log entry from the pipeline to every sink and formatter as a read-only struct; each
 * value is fixed in the constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Turnip.Logging;

/// <summary>
/// Immutable log payload passed to all loggers (sinks).
/// </summary>
public readonly struct LogEvent
{
    public LogEvent(
        DateTime timestampUtc,
        LogSeverity level,
        string message,
        string? category = null,
        Exception? exception = null,
        EventId? eventId = null,
        IReadOnlyDictionary<string, object?>? properties = null,
        long sequence = 0)
    {
        TimestampUtc = timestampUtc;
        Level = level;
        // A null message is stored as empty, so formatters can use Message without a null check,
        // while Category stays nullable.
        Message = message ?? string.Empty;
        Category = category;
        Exception = exception;
        EventId = eventId;
        Properties = properties;
        Sequence = sequence;
    }

    public DateTime TimestampUtc { get; }
    public LogSeverity Level { get; }
    public string? Category { get; }
    public string Message { get; }
    public Exception? Exception { get; }
    public EventId? EventId { get; }
    /// <summary>
    /// Only the JSON formatter writes these, and only when there is at least one entry; the
    /// plain-text and none formatters ignore them.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Properties { get; }

    /// <summary>
    /// Monotonic per-pipeline sequence number for ordering.
    /// 0 if not assigned.
    /// </summary>
    public long Sequence { get; }
}
