using System.Data;
using System.Data.SqlClient;

namespace PrilaLix.Logger;

/// <summary>
/// Provides functionality for asynchronously logging messages to a database table.
/// </summary>
public class ODatabaseLogger : OLoggerBase
{
    private readonly string _connectionString;
    private readonly string _tableName;

    /// <summary>
    /// Compared against the summed character lengths of the buffered entries' fields, not their
    /// encoded byte size.
    /// </summary>
    private readonly int _maxLogFileSizeBytes;

    private readonly object _lock = new();

    private readonly Queue<OLogEntry> _logBufferQueue = new();

    /// <summary>
    /// Starts at default(DateTime), so the first Log call always sees a date change and triggers a
    /// flush.
    /// </summary>
    private DateTime _currentLogDate;

    private readonly OLogLevel _minLoggingLevel;

    /// <summary>
    /// Initializes a new instance of the <see cref="ODatabaseLogger"/> class.
    /// </summary>
    /// <param name="connectionString">Database connection string.</param>
    /// <param name="tableName">Name of the table in the database to log messages to.</param>
    /// <param name="maxLogFileSizeBytes">Maximum size of the log buffer before flushing to the database.</param>
    public ODatabaseLogger(string connectionString, string tableName, int maxLogFileSizeBytes)
    {
        _connectionString = connectionString;
        _maxLogFileSizeBytes = maxLogFileSizeBytes;
        _tableName = tableName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ODatabaseLogger"/> class.
    /// </summary>
    /// <param name="minLoggingLevel">Minimum logging level to log messages.</param>
    /// <param name="connectionString">Database connection string.</param>
    /// <param name="tableName">Name of the table in the database to log messages to.</param>
    /// <param name="maxLogBufferSizeInBytes">Maximum size of the log buffer before flushing to the database.</param>
    public ODatabaseLogger(OLogLevel minLoggingLevel, string connectionString, string tableName, int maxLogBufferSizeInBytes)
    {
        _minLoggingLevel = minLoggingLevel;
        _connectionString = connectionString;
        _tableName = tableName;
        _maxLogFileSizeBytes = maxLogBufferSizeInBytes;
    }

    /// <summary>
    /// Asynchronously logs a message to the database table.
    /// </summary>
    /// <param name="logLevel">Log level.</param>
    /// <param name="message">Log message.</param>
    /// <param name="exception">Optional exception to include in the log entry.</param>
    public override void Log(OLogLevel logLevel, string message, Exception? exception = null)
    {
        // Skip logging if the log level is lower than the minimum logging level.
        if (logLevel < _minLoggingLevel)
            return;

        // The same lock is taken again by FlushBufferToLogTarget, so the background flush waits
        // until this call releases it.
        lock (_lock)
        {
            // Enqueue asynchronous log write operation which writes to the service log buffer.
            try
            {
                // Add the log entry to the service log buffer.
                _logBufferQueue.Enqueue(CreateLogEntry(logLevel, message, exception));

                // Check if the service log buffer has reached its maximum size.
                if (_logBufferQueue.Sum(log => log.Level.Length + log.Message.Length + log.Source.Length + (log.Exception?.Length ?? 0)) > _maxLogFileSizeBytes ||
                    DateTime.Today != _currentLogDate)
                {
                    // Empty the service log buffer to the service log file.
                    // Update the service log files date when this happens.
                    Task.Run(() =>
                    {
                        // Runs on a thread-pool task, so any exception from the database write
                        // surfaces on that task and not to the caller of Log.
                        FlushBufferToLogTarget();
                    });

                    // Set before the background flush has run; entries logged meanwhile join the
                    // same queue and are drained by that flush.
                    _currentLogDate = DateTime.Today;
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original stack trace and exception type are
                // dropped.
                throw new Exception($"Log Buffer Queue:{ex?.Message}");
            }
        }
    }

    /// <summary>
    /// Perform full flush of messages from log buffer to log target.
    /// </summary>
    public override void Flush()
    {
        // Call to FlushBufferToLogTarget to write the log buffer to the file.
        FlushBufferToLogTarget();
    }

    /// <summary>
    /// Drains the log buffer messages to the log target.
    /// </summary>
    private void FlushBufferToLogTarget()
    {
        // Holds the lock for every insert, so all Log calls block until the whole queue has been
        // written.
        lock (_lock)
        {
            // Repeat while there are log entries in the service log buffer.
            while (_logBufferQueue.Count > 0)
            {
                // Retrieve the oldest service log in the service log buffer.
                var logEntry = _logBufferQueue.Dequeue();
                // Log the entry's message to the service log file.
                WriteLog(logEntry);
            }
        }
    }

    /// <summary>
    /// Opens a new connection for each entry; a failure leaves the remaining entries in the queue
    /// for the next flush.
    /// </summary>
    private void WriteLog(OLogEntry logEntry)
    {
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                // The table name cannot be a parameter, so it is bracket-quoted by QuoteTableName
                // while all values go through parameters.
                var command = new SqlCommand($"INSERT INTO {QuoteTableName(_tableName)} (Timestamp, LogLevel, Source, Message, Exception) VALUES (@timestamp, @logLevel, @source, @message, @exception)", connection);

                command.Parameters.AddWithValue("@timestamp", logEntry.Timestamp);
                command.Parameters.AddWithValue("@logLevel", logEntry.Level);
                command.Parameters.AddWithValue("@source", logEntry.Source);
                command.Parameters.AddWithValue("@message", logEntry.Message);
                // A null exception text must be sent as DBNull, because AddWithValue with null
                // would leave the parameter without a value.
                command.Parameters.AddWithValue("@exception", (object?)logEntry.Exception ?? DBNull.Value);

                connection.Open();
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Quotes each dot-separated part, for example "dbo.Logs" becomes "[dbo].[Logs]"; existing
    /// outer brackets are stripped first and inner "]" is doubled.
    /// </summary>
    private static string QuoteTableName(string tableName)
    {
        return string.Join(".", tableName.Split('.').Select(part => $"[{part.Trim('[', ']').Replace("]", "]]")}]"));
    }
}
