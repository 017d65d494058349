namespace Turnip.Logging;

/// <summary>
/// Minimum severity level for log events.
/// </summary>
public enum LogSeverity
{
    /// <summary>
    /// Filtering compares these numbers with &lt; and &gt;=, so the order of members sets severity;
    /// do not reorder.
    /// </summary>
    Trace,       // 0
    Debug,       // 1
    Information, // 2
    Warning,     // 3
    Error,       // 4
    Critical     // 5
}
