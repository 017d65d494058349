using System;
using System.Collections.Generic;

namespace Turnip.Logging;

/// <summary>
/// Process-level configuration for <see cref="LogPipeline"/>.
/// Push it into a pipeline with <see cref="ApplyTo"/>.
/// </summary>
public sealed class LogConfig
{
    /// <summary>
    /// Events below this level are dropped for categories that have no entry in CategoryFilters.
    /// </summary>
    public LogSeverity MinimumLevel { get; set; } = LogSeverity.Information;

    /// <summary>
    /// Log 1 of every N events in unfiltered categories; 1 keeps every event.
    /// </summary>
    public int DefaultSampleRate { get; set; } = 1;

    /// <summary>
    /// Per-category filter overrides (case-insensitive).
    /// Use <see cref="LogPipeline.SetCategoryFilter"/> or assign directly at startup.
    /// </summary>
    public Dictionary<string, CategoryConfig> CategoryFilters { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Create a config from environment variables:
    /// TURNIP_LOG_LEVEL, TURNIP_LOG_SAMPLE_RATE, TURNIP_LOG_CATEGORY_FILTERS.
    /// </summary>
    public static LogConfig FromEnvironment()
    {
        var config = new LogConfig();

        var levelEnv = Environment.GetEnvironmentVariable("TURNIP_LOG_LEVEL");
        // An unset, blank or unparseable value leaves the Information default in place.
        if (!string.IsNullOrWhiteSpace(levelEnv)
            && Enum.TryParse<LogSeverity>(levelEnv, ignoreCase: true, out var level))
            config.MinimumLevel = level;

        var sampleEnv = Environment.GetEnvironmentVariable("TURNIP_LOG_SAMPLE_RATE");
        // Zero, negative or non-numeric values are ignored rather than thrown, so the default of 1
        // stays.
        if (!string.IsNullOrWhiteSpace(sampleEnv)
            && int.TryParse(sampleEnv, out var sampleRate)
            && sampleRate > 0)
            config.DefaultSampleRate = sampleRate;

        var filtersEnv = Environment.GetEnvironmentVariable("TURNIP_LOG_CATEGORY_FILTERS");
        if (!string.IsNullOrWhiteSpace(filtersEnv))
            ParseCategoryFilters(filtersEnv, config.CategoryFilters);

        return config;
    }

    /// <summary>
    /// Push all settings from this config into an existing <see cref="LogPipeline"/>.
    /// </summary>
    public void ApplyTo(LogPipeline pipeline)
    {
        if (pipeline is null) throw new ArgumentNullException(nameof(pipeline));

        // ApplyTo only sets values and never clears filters, so categories already set on the
        // pipeline and absent here are kept.
        pipeline.SetMinimumLevel(MinimumLevel);
        pipeline.SetDefaultSampleRate(DefaultSampleRate);

        // SetCategoryFilter throws on a rate below 1; rates from ParseCategoryFilters are always
        // at least 1.
        foreach (var (category, cfg) in CategoryFilters)
            pipeline.SetCategoryFilter(category, cfg.MinimumLevel, cfg.SampleRate);
    }

    /// <summary>
    /// Parse a raw filter string into per-category configs.
    /// Format: "Category1=Warning,Category2=Debug:3"
    /// - Key:   category name
    /// - Value: minimum severity (parsed by <see cref="LogSeverity"/>)
    /// - Optional ":N": sample rate (log 1 of every N for that category)
    /// Unknown values are silently ignored so a typo does not break startup.
    /// </summary>
    static void ParseCategoryFilters(
        string raw,
        Dictionary<string, CategoryConfig> target)
    {
        foreach (var token in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var entry = token.Trim();
            if (entry.Length == 0)
                continue;

            // Limit 2 keeps any later '=' inside the value, e.g. "A=Warn=x" gives value "Warn=x",
            // which then fails the severity parse and is skipped.
            var parts = entry.Split('=', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                continue;

            var category = parts[0].Trim();
            if (category.Length == 0)
                continue;

            var valuePart = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            // "Category=" or a bare "Category" with no value is skipped rather than treated as a
            // default level.
            if (valuePart.Length == 0)
                continue;

            // Split optional ":N" sample rate; a value of only ':' leaves no part and is skipped.
            var valueParts = valuePart.Split(':', 2, StringSplitOptions.RemoveEmptyEntries);

            // A valid category name with an unknown level is skipped entirely, so an entry such as
            // "Db=Wrn:5" loses its sample rate too.
            if (valueParts.Length == 0 || !Enum.TryParse<LogSeverity>(valueParts[0].Trim(), ignoreCase: true, out var level))
                continue;

            var sampleRate = 1;
            if (valueParts.Length > 1 && int.TryParse(valueParts[1].Trim(), out var parsedRate) && parsedRate > 0)
                sampleRate = parsedRate;

            // A duplicate category overwrites the earlier one: "Db=Debug,db=Error" ends as Error,
            // since the dictionary ignores case.
            target[category] = new CategoryConfig(level, sampleRate);
        }
    }

    // -------------------------------------------------------------------------

    /// <summary>Per-category filter: minimum severity and sampling rate.</summary>
    public readonly struct CategoryConfig
    {
        public CategoryConfig(LogSeverity minimumLevel, int sampleRate)
        {
            MinimumLevel = minimumLevel;
            SampleRate = sampleRate;
        }

        public LogSeverity MinimumLevel { get; }
        public int SampleRate { get; }
    }
}
