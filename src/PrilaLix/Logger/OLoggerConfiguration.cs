namespace PrilaLix.Logger;

/// <summary>
/// Provides a factory-based configuration system to build different types of loggers:
/// - OFileTextLogger: Custom text-based file logger.
/// - ODatabaseLogger: Custom database logger.
/// </summary>
public class OLoggerConfiguration
{
    /// <summary>
    /// The connection string default is only a placeholder; LogToDatabase must be called before
    /// database logging works.
    /// </summary>
    private string _logDirectory = "LOGs";
    private string _tableName = "LOGs";
    private string _connectionString = "LOGs";
    /// <summary>
    /// JSON is on by default, so text or database logging is only built after
    /// UseJsonLogging(false).
    /// </summary>
    private bool _useJsonLogging = true;
    private bool _useTextLogging = false;
    private bool _useDatabaseLogging = false;
    /// <summary>
    /// The limit is in characters of buffered entries, as the loggers measure it.
    /// </summary>
    private int _maxLogBufferSizeInBytes = 2048;
    private OLogLevel _minLoggingLevel;

    // Chainable methods to apply different logging options.
    public OLoggerConfiguration MinLoggingLevel(OLogLevel minLoggingLevel)
    {
        _minLoggingLevel = minLoggingLevel;
        return this;
    }

    public OLoggerConfiguration UseDatabaseLogging(bool useDatabaseLogging)
    {
        _useDatabaseLogging = useDatabaseLogging;
        return this;
    }

    public OLoggerConfiguration LoggingDirectory(string logDirectory)
    {
        _logDirectory = logDirectory;
        return this;
    }

    public OLoggerConfiguration UseJsonLogging(bool useJsonLogging)
    {
        _useJsonLogging = useJsonLogging;
        return this;
    }
    public OLoggerConfiguration UseTextLogging(bool useTextLogging)
    {
        _useTextLogging = useTextLogging;
        return this;
    }

    public OLoggerConfiguration MaxLogBufferSizeInBytes(int maxLogBufferSizeInBytes)
    {
        _maxLogBufferSizeInBytes = maxLogBufferSizeInBytes;
        return this;
    }

    public OLoggerConfiguration LogToDatabase(string connectionString, string tableName)
    {
        _connectionString = connectionString;
        _tableName = tableName;

        _useDatabaseLogging = true;

        return this;
    }

    /// <summary>
    /// Builds and returns a new logger according to the configurations that have been set into the LoggerFactory.
    /// </summary>
    /// <returns></returns>
    public OLoggerBase Build()
    {
        if (_useJsonLogging)
        {
            return new OFileTextLogger(_minLoggingLevel, _logDirectory, _maxLogBufferSizeInBytes,new JsonOLogEntryFormatter());
        }

        if (_useTextLogging)
        {
            return new OFileTextLogger(_minLoggingLevel, _logDirectory, _maxLogBufferSizeInBytes, new TextOLogEntryFormatter());
        }
        if (_useDatabaseLogging)
        {
            return new ODatabaseLogger(_minLoggingLevel, _connectionString, _tableName, _maxLogBufferSizeInBytes);
        }

        return null;
    }
}
