using System.Diagnostics;

namespace PrilaLix.Logger;

/// <summary>
/// Base class for all the OLoggers.
/// </summary>
public abstract class OLoggerBase
{
    /// <summary>
    /// Gets or sets a value indicating whether the Logger is active or not.
    /// </summary>
    public bool LogActive { get; set; }
    /// <summary>
    /// Logs a message to the specified log level.
    /// </summary>
    /// <param name="logLevel">Log level to write message to.</param>
    /// <param name="message">Message to log.</param>
    /// <param name="exception">Optional exception to include in the log entry.</param>
    public abstract void Log(OLogLevel logLevel, string message, Exception? exception = null);

    /// <summary>
    /// Perform a Flush of messages from Buffer to the log target.
    /// </summary>
    public abstract void Flush();

    /// <summary>
    /// Source takes frame 2, the caller of the public Log method; calling this from a different
    /// depth records the wrong method.
    /// </summary>
    protected virtual OLogEntry CreateLogEntry(OLogLevel level, string message, Exception? exception = null)
    {
        var stackTrace = new StackTrace();

        return new OLogEntry
        {
            Timestamp = DateTime.UtcNow,
            Level = level.ToString(),
            Message = message,
            Source = $"{stackTrace.GetFrame(2).GetMethod()?.DeclaringType?.Name}\\{stackTrace.GetFrame(2).GetMethod().Name}", 
            Exception = exception?.ToString()
        };
    }
}
