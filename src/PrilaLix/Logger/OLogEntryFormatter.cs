namespace PrilaLix.Logger;

/// <summary>
/// Defines a interface for converting <see cref="OLogEntry"/> values
/// to a string we can log.
/// </summary>
public interface IOLogEntryFormatter
{
    /// <summary>
    /// Gets the file extension to use for files logging in this format.
    /// </summary>
    string FormatFileExtention { get; }

    /// <summary>
    /// Converts the <see cref="OLogEntry"/> to a string that we can write.
    /// </summary>
    /// <param name="logEntry">Log entry value we want to log.</param>
    /// <returns>String representing the log entry.</returns>
    string FormatLogEntry(OLogEntry logEntry);
}

/// <summary>
/// The importance of the log entry to us.
/// </summary>
public enum OLogLevel
{
    /// <summary>
    /// A trace log entry.
    /// </summary>
    Trace,

    /// <summary>
    /// A debug log entry.
    /// </summary>
    Debug,

    /// <summary>
    /// A informational important log entry.
    /// </summary>
    Information,

    /// <summary>
    /// An entry logging a warning.
    /// </summary>
    Warning,

    /// <summary>
    /// logging a potential problem that could be okay.
    /// </summary>
    Problem,

    /// <summary>
    /// logging an error.
    /// </summary>
    Error,

    /// <summary>
    /// logging a critical problem.
    /// </summary>
    Critical,

    /// <summary>
    /// Do not log anything.
    /// </summary>
    None
}
