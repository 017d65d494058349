using System;
using System.IO;
using System.Text;
using Turnip.Logging.Formatters;

namespace Turnip.Logging.Services;

/// <summary>
/// Thread-safe rolling file log service.
/// <para>
/// Writes one formatted line per event and applies:
/// </para>
/// <list type="bullet">
/// <item>UTC date rolling (daily boundary) — no line spans two days.</item>
/// <item>Max retained-file count — oldest files are deleted one at a time, never in bulk.</item>
/// <item>Optional max-bytes-per-file size cap (0 = disabled).</item>
/// </list>
/// <para>
/// Each line is written via <c>StreamWriter.WriteLine</c>; concurrent
/// tasks serialize on the same <c>_lock</c>.
/// </para>
/// </summary>
public sealed class RollingFileLogService : ILogService
{
    private readonly ILogFormatter _formatter;
    private readonly string _directory;
    private readonly string _baseName;
    private readonly string _extension;
    private readonly long _maxBytes;
    private readonly int _maxRetainedFiles;
    private readonly bool _rollDaily;
    /// <summary>
    /// With true, every line is flushed, so sizes on disk match _currentSizeBytes; this costs one
    /// write call per line.
    /// </summary>
    private readonly bool _autoFlush;
    private readonly object _lock = new();
    private StreamWriter _writer;
    private DateTime _currentDateUtc;
    private int _currentIndex;
    private long _currentSizeBytes;
    private bool _disposed;

    public RollingFileLogService(
        ILogFormatter formatter,
        string filePath,
        long maxBytes = 0,
        int maxRetainedFiles = 0,
        bool rollDaily = true,
        bool autoFlush = true)
        : this(
            formatter,
            directory: Path.GetDirectoryName(filePath) ?? string.Empty,
            fileName: Path.GetFileName(filePath),
            maxBytes: maxBytes,
            maxRetainedFiles: maxRetainedFiles,
            rollDaily: rollDaily,
            autoFlush: autoFlush)
    {
    }

    public RollingFileLogService(
        ILogFormatter formatter,
        string directory,
        string fileName,
        long maxBytes = 0,
        int maxRetainedFiles = 0,
        bool rollDaily = true,
        bool autoFlush = true)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("File name is required.", nameof(fileName));

        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        // The fallback is read once at construction, so a later change of working directory does
        // not move the files.
        _directory = string.IsNullOrWhiteSpace(directory)
            ? Environment.CurrentDirectory
            : directory;
        _baseName = Path.GetFileNameWithoutExtension(fileName);
        _extension = Path.GetExtension(fileName);
        _maxBytes = maxBytes;
        _maxRetainedFiles = maxRetainedFiles;
        _rollDaily = rollDaily;
        _autoFlush = autoFlush;

        _currentDateUtc = DateTime.UtcNow.Date;
        Directory.CreateDirectory(_directory);

        // The size of an existing file for today is included, so a restart goes on counting toward
        // _maxBytes.
        _writer = CreateWriter(GetFilePath(_currentDateUtc, _currentIndex), _autoFlush, out _currentSizeBytes);
    }

    /// <summary>
    /// Write a formatted log event to the active roll file.
    /// </summary>
    public void Log(LogEvent logEvent)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(RollingFileLogService));

        // Format before acquiring the lock so formatter work stays off the critical path.
        var message = _formatter.Format(logEvent);
        // WriteLine ends each line with Environment.NewLine, so that is what is counted.
        var messageBytes = Encoding.UTF8.GetByteCount(message) +
                           Encoding.UTF8.GetByteCount(Environment.NewLine);

        lock (_lock)
        {
            // Checked again under the lock because Dispose may have run between the first check
            // and taking the lock.
            if (_disposed)
                throw new ObjectDisposedException(nameof(RollingFileLogService));

            var now = DateTime.UtcNow.Date;
            var shouldRollByDate = _rollDaily && now != _currentDateUtc;
            // One line larger than _maxBytes still rolls and then gets written into the new file,
            // which then exceeds the cap.
            var shouldRollBySize = _maxBytes > 0 && (_currentSizeBytes + messageBytes) > _maxBytes;

            // A date roll resets the index to 0 and takes priority over a size roll in the same
            // call.
            if (shouldRollByDate)
            {
                _currentDateUtc = now;
                _currentIndex = 0;
            }
            else if (shouldRollBySize)
            {
                // Without daily rolling the date part stays "current", so indexes keep rising for
                // as long as the process runs.
                _currentIndex++;
            }

            if (shouldRollByDate || shouldRollBySize)
                RollToNewFile();

            _writer.WriteLine(message);
            _currentSizeBytes += messageBytes;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        lock (_lock)
        {
            if (_disposed)
                return;

            _writer.Dispose();
            _disposed = true;
        }
    }

    private void RollToNewFile()
    {
        _writer.Dispose();
        // A size roll after a restart starts at index 0 again, so it reopens and appends to an
        // earlier index file before moving on.
        _writer = CreateWriter(GetFilePath(_currentDateUtc, _currentIndex), _autoFlush, out _currentSizeBytes);

        // Retention runs only on a roll, never at startup, so leftover files stay until the first
        // roll.
        if (_maxRetainedFiles > 0)
            ApplyRetention();
    }

    private void ApplyRetention()
    {
        // Delete one file at a time so a failure on one file never prevents others from being removed.
        var searchPattern = _baseName + "_*" + _extension;
        // The pattern also matches unrelated files such as "app_backup.log" in the same directory.
        var files = Directory.GetFiles(_directory, searchPattern, SearchOption.TopDirectoryOnly);

        if (files.Length <= _maxRetainedFiles)
            return;

        // Ordinal sort; not guaranteed strictly chronological when index suffixes exceed 9999.
        Array.Sort(files, StringComparer.Ordinal);
        // The active file is counted too, so N retained means the current file plus N-1 older
        // ones.
        var toDelete = files.Length - _maxRetainedFiles;

        for (var index = 0; index < toDelete; index++)
        {
            try
            {
                File.Delete(files[index]);
            }
            catch (IOException)
            {
                // Best-effort: failures in retention do not propagate to callers.
            }
            catch (UnauthorizedAccessException)
            {
                // Best-effort: failures in retention do not propagate to callers.
            }
        }
    }

    private string GetFilePath(DateTime dateUtc, int index)
    {
        // yyyyMMdd sorts by date with ordinal ordering, which retention relies on.
        var datePart = _rollDaily ? dateUtc.ToString("yyyyMMdd") : "current";
        // Index 0 has no suffix; after that come four digits, e.g. app_20240101_0003.log.
        var indexPart = index > 0 ? $"_{index:D4}" : string.Empty;
        return Path.Combine(_directory, $"{_baseName}_{datePart}{indexPart}{_extension}");
    }

    private static StreamWriter CreateWriter(string filePath, bool autoFlush, out long sizeBytes)
    {
        var stream = new FileStream(
            path: filePath,
            mode: FileMode.Append,
            access: FileAccess.Write,
            share: FileShare.Read);

        // Append mode puts the position at the end, so Length gives the existing size to count
        // toward the cap.
        sizeBytes = stream.Length;
        return new StreamWriter(stream) { AutoFlush = autoFlush };
    }
}
