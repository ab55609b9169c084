namespace PrilaLix.Logger;

/// <summary>
/// Provides functionality for asynchronously logging messages to text file.
/// </summary>
public class OFileTextLogger : OLoggerBase
{
    private readonly string _logDirectory;
    private readonly int _maxLogFileSizeBytes;

    private readonly IOLogEntryFormatter _logEntryFormatter;
    private readonly object _lock = new();

    private readonly Queue<string> _logBufferQueue = new();

    private DateTime _currentLogDate;

    private readonly OLogLevel _minLoggingLevel;

    /// <summary>
    /// Cached by GetLogFilePath; the getter returns it once set, even after the date has changed.
    /// </summary>
    private string? _logFileFullPath;

    public string? LogFilePath
    {
        get => !string.IsNullOrWhiteSpace(_logFileFullPath)
                ? _logFileFullPath
                : GetLogFilePath();
        // The private setter ignores assigned values; the path is only changed by GetLogFilePath.
        private set
        {
            // Do nothing.
        }
    }

    public OFileTextLogger(OLogLevel minLoggingLevel, string logDirectory, int maxLogFileSizeBytes, IOLogEntryFormatter logEntryFormatter)
    {
        _logEntryFormatter = logEntryFormatter;
        _logDirectory = logDirectory;
        _maxLogFileSizeBytes = maxLogFileSizeBytes;
        _currentLogDate = DateTime.Today;
        _minLoggingLevel = minLoggingLevel;
    }

    /// <summary>
    /// Asynchronously logs a message to a text file.
    /// </summary>
    /// <param name="logLevel">Log level.</param>
    /// <param name="message">Log message.</param>
    /// <param name="exception">Optional exception to include in the log entry.</param>
    public override void Log(OLogLevel logLevel, string message, Exception? exception = null)
    {
        // Skip logging if the log level is lower than the minimum logging level.
        if (logLevel < _minLoggingLevel)
            return;

        // Skip debug if a debugger is not attached.
        if (logLevel == OLogLevel.Debug &&
            !System.Diagnostics.Debugger.IsAttached)
            return;

        // Built on the caller's thread so the stack frame used for Source is still the caller's.
        var logEntry = CreateLogEntry(logLevel, message, exception);

        // Enqueue asynchronous log write operation which writes to the service log buffer.
        Task.Run(() =>
        {
            // Each entry is queued from its own task, so entries can reach the file out of call
            // order.
            WriteLog(_logEntryFormatter.FormatLogEntry(logEntry));
        });
    }

    /// <summary>
    /// Perform full flush of messages from log buffer to log target.
    /// </summary>
    public override void Flush()
    {
        // Call to FlushBufferToLogTarget to write the log buffer to the file.
        FlushBufferToLogTarget();
    }

    private void WriteLog(string logEntry)
    {
        lock (_lock)
        {
            // Attempt to write log to the service log file...
            try
            {
                _logBufferQueue.Enqueue(logEntry);

                // Check if the service log buffer has reached its maximum size.
                if (_logBufferQueue.Sum(log => log.Length) > _maxLogFileSizeBytes ||
                    DateTime.Today != _currentLogDate)
                {
                    // Empty the service log buffer to the service log file.
                    // Update the service log files date when this happens.
                    FlushBufferToLogTarget();
                    // Updated after flushing, so the first entry of a new day is written into a
                    // file named for that day.
                    _currentLogDate = DateTime.Today;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"WriteLog:{ex.Message}");
            }
        }
    }

    /// <summary>
    /// Drains the log buffer messages to the log target.
    /// </summary>
    private void FlushBufferToLogTarget()
    {
        // Reentrant with the lock already held by WriteLog, since .NET monitors allow the same
        // thread to enter again.
        lock (_lock)
        {
            // Check if there are journal entries in the journal buffer.
            if (_logBufferQueue.Count > 0)
            {
                // Open the user's designated log file with Append mode.
                using var stream = new FileStream(GetLogFilePath(), FileMode.Append, FileAccess.Write, FileShare.Read);

                // Write all the journal entries to the log file.
                using var streamWriter = new StreamWriter(stream);
                // Check if there are journal entries in the journal buffer.
                while (_logBufferQueue.Count > 0)
                {
                    // Retrieve the message at the front of the journal buffer.
                    var logEntry = _logBufferQueue.Dequeue();
                    // Write the journal entry to the designated journal log file.
                    streamWriter.WriteLine(logEntry);
                }
            }
        }
    }

    /// <summary>
    /// Generates a path to the service log for the day's session.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    private string GetLogFilePath()
    {
        if (_logDirectory == null)
        {
            // Only null is rejected; an empty or whitespace directory reaches
            // Directory.CreateDirectory unchecked.
            throw new ArgumentException("Invalid log directory path for logging", nameof(_logDirectory));
        }

        // Create the directory to the service log files if it doesn't already exist.
        if (!Directory.Exists(_logDirectory))
        {
            Directory.CreateDirectory(_logDirectory);
        }

        // The date in the name is in UTC, while the rollover check in WriteLog uses local
        // DateTime.Today.
        _logFileFullPath = $"OLOG_{DateTime.UtcNow:yyyy_MM_dd}.{_logEntryFormatter.FormatFileExtention}";
        _logFileFullPath = Path.Combine(_logDirectory, _logFileFullPath);

        // Check if the service log file exists without locking it.
        if (File.Exists(_logFileFullPath))
        {
            // If it exists, use the path. Otherwise, we'll create a new filename.
            try
            {
                // Attempt to open the file without locking it.
                using var fileStream = new FileStream(_logFileFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                
                return _logFileFullPath;
            }
            catch (IOException)
            {
                // If the file is locked by another process, generate a new filename for a new log file.
                return Path.Combine(_logDirectory, $"OLOG_{DateTime.UtcNow:yyyy_MM_dd}_{Guid.NewGuid():N}.{_logEntryFormatter.FormatFileExtention}");
            }
        }

        return _logFileFullPath;
    }
}
