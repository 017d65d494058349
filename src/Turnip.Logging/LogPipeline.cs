using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Turnip.Logging.Services;

namespace Turnip.Logging;

/// <summary>
/// Stateful logging pipeline that applies log level filters.
/// Supports per-category minimum level and sampling (log every Nth event per category).
/// </summary>
public sealed class LogPipeline : ILogService, IDisposable
{
    /// <summary>
    /// Not volatile or locked; Configure swaps it while Log may be running on another thread.
    /// </summary>
    private ILogService _logService;
    private LogSeverity _minimumLevel = LogSeverity.Information;
    private int _defaultSampleRate = 1; // log every event by default
    private int _defaultSampleCounter;
    private long _sequence;
    /// <summary>
    /// A category filter replaces the global minimum level and the default sample rate for that
    /// category.
    /// </summary>
    private readonly ConcurrentDictionary<string, CategoryConfig> _categoryConfigs =
        new(StringComparer.OrdinalIgnoreCase);

    public LogPipeline(ILogService logService)
    {
        _logService = logService ?? throw new ArgumentNullException(nameof(logService));
    }

    /// <summary>
    /// Replaces the underlying log service at runtime.
    /// </summary>
    public void Configure(ILogService logService)
    {
        _logService = logService ?? throw new ArgumentNullException(nameof(logService));
    }

    /// <summary>
    /// Replaces the underlying log service with a composite that forwards each
    /// event to all supplied sinks.
    /// </summary>
    public void Configure(params ILogService[] logServices)
    {
        if (logServices is null)
            throw new ArgumentNullException(nameof(logServices));
        if (logServices.Length == 0)
            throw new ArgumentException("At least one log service is required.", nameof(logServices));

        if (logServices.Length == 1)
        {
            Configure(logServices[0]);
            return;
        }

        // The old service is not disposed when replaced, so the caller still owns and must dispose
        // it.
        _logService = new CompositeLogService(logServices);
    }

    /// <summary>
    /// Sets the minimum enabled log level.
    /// </summary>
    public void SetMinimumLevel(LogSeverity level)
    {
        _minimumLevel = level;
    }

    /// <summary>
    /// Sets the default sampling rate: log 1 of every N events
    /// (applies to events whose category has no explicit filter).
    /// </summary>
    public void SetDefaultSampleRate(int sampleRate)
    {
        if (sampleRate < 1)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _defaultSampleRate = sampleRate;
    }

    /// <summary>
    /// Sets a per-category minimum level and optional sampling rate.
    /// </summary>
    /// <param name="category">Category name (case-insensitive). Must not be null or empty.</param>
    /// <param name="minimumLevel">Minimum level to emit for this category.</param>
    /// <param name="sampleRate">
    /// Emit 1 of every <paramref name="sampleRate"/> events for this category.
    /// Use 1 (default) to log every event.
    /// </param>
    public void SetCategoryFilter(string category, LogSeverity minimumLevel, int sampleRate = 1)
    {
        if (string.IsNullOrWhiteSpace(category))
            throw new ArgumentException("Category is required.", nameof(category));
        if (sampleRate < 1)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        _categoryConfigs[category] = new CategoryConfig(minimumLevel, sampleRate);
    }

    /// <summary>
    /// Checks whether a message at the specified level and category would be emitted.
    /// Respects per-category minimum level and sampling rate.
    /// </summary>
    public bool IsEnabled(LogSeverity level, string? category)
    {
        // Blank categories share the "General" filter key, so a filter on "General" also covers
        // uncategorised events.
        if (string.IsNullOrWhiteSpace(category))
            category = "General";

        // With a filter present, the global minimum is not checked at all, so a category can log
        // below it, e.g. Debug while the global minimum is Warning.
        if (_categoryConfigs.TryGetValue(category, out var catCfg))
        {
            if (level < catCfg.MinimumLevel)
                return false;

            if (catCfg.SampleRate <= 1)
                return true;

            // The counter is shared by all threads for this category. With rate 3 the 3rd, 6th and
            // 9th passing events are logged, not the first.
            var counter = System.Threading.Interlocked.Increment(ref catCfg.Counter);
            return counter % catCfg.SampleRate == 0;
        }

        // This counter is shared by every category that has no filter, so busy categories use up
        // the sampling slots of quiet ones.
        if (level < _minimumLevel)
            return false;

        if (_defaultSampleRate <= 1)
            return true;

        // After int overflow the counter turns negative; a negative multiple of the rate still
        // gives a remainder of 0, so sampling continues.
        var nextCounter = System.Threading.Interlocked.Increment(ref _defaultSampleCounter);
        return nextCounter % _defaultSampleRate == 0;
    }

    /// <summary>Log an information message.</summary>
    public void Information(string category, string message)
    {
        Write(LogSeverity.Information, category, message);
    }

    /// <summary>Log an error message.</summary>
    public void Error(string category, string message)
    {
        Write(LogSeverity.Error, category, message);
    }

    /// <summary>
    /// Log a pre-constructed event. Respects level and category filters before forwarding.
    /// </summary>
    public void Log(LogEvent logEvent)
    {
        // Use the event's own category for filter checks and output routing.
        // Callers of raw Log() should embed the category in the event.
        var cat = string.IsNullOrWhiteSpace(logEvent.Category) ? "General" : logEvent.Category!;
        // IsEnabled advances the sampling counters, so this is the only call per event; calling it
        // twice would skip extra events.
        if (!IsEnabled(logEvent.Level, cat))
            return;

        _logService.Log(logEvent);
    }

    /// <summary>
    /// Dispose the current log service.
    /// </summary>
    public void Dispose()
    {
        _logService.Dispose();
    }

    // -------------------------------------------------------------------------
    //  Per-category config (mutable to track sampling counter)
    // -------------------------------------------------------------------------

    private sealed class CategoryConfig
    {
        public CategoryConfig(LogSeverity minimumLevel, int sampleRate)
        {
            MinimumLevel = minimumLevel;
            SampleRate = sampleRate;
        }

        public LogSeverity MinimumLevel { get; }
        public int SampleRate { get; }
        public int Counter;
    }

    // -------------------------------------------------------------------------

    private void Write(LogSeverity level, string category, string message)
    {
        if (!IsEnabled(level, category))
            return;

        // "General" is written out as null, so formatters print no category tag for it.
        var normalizedCategory = string.IsNullOrWhiteSpace(category) || category.Equals("General", StringComparison.OrdinalIgnoreCase)
            ? null
            : category;

        var logEvent = new LogEvent(
            timestampUtc: DateTime.UtcNow,
            level: level,
            message: message,
            category: normalizedCategory,
            sequence: System.Threading.Interlocked.Increment(ref _sequence));

        _logService.Log(logEvent);
    }

    private sealed class CompositeLogService : ILogService
    {
        private readonly ILogService[] _logServices;

        /// <summary>
        /// Entries are checked for null here so that Log and Dispose can loop without null checks.
        /// </summary>
        public CompositeLogService(ILogService[] logServices)
        {
            _logServices = logServices ?? throw new ArgumentNullException(nameof(logServices));
            if (_logServices.Length == 0)
                throw new ArgumentException("At least one log service is required.", nameof(logServices));

            for (var index = 0; index < _logServices.Length; index++)
            {
                if (_logServices[index] is null)
                    throw new ArgumentException("Log service entries cannot be null.", nameof(logServices));
            }
        }

        public void Log(LogEvent logEvent)
        {
            for (var index = 0; index < _logServices.Length; index++)
            {
                // An exception from one sink stops delivery to the sinks after it.
                _logServices[index].Log(logEvent);
            }
        }

        public void Dispose()
        {
            for (var index = 0; index < _logServices.Length; index++)
            {
                // If one Dispose throws, the sinks after it are not disposed.
                _logServices[index].Dispose();
            }
        }
    }
}

/// <summary>
/// Small static facade so callers can log without passing a pipeline everywhere.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Created on first use of Logger and never disposed; Configure replaces it without disposing
    /// the console service.
    /// </summary>
    private static readonly LogPipeline _default = new(new ConsoleLogService(new Formatters.PlainTextLogFormatter()));

    public static void Configure(ILogService logService)
    {
        _default.Configure(logService);
    }

    public static void Information(string message)
    {
        _default.Information("General", message);
    }

    public static void Error(string message)
    {
        _default.Error("General", message);
    }
}
