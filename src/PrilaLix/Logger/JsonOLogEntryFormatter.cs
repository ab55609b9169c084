/*
 * Writes each public property of a log entry as one JSON string, using file extension json.
 */
using System.Text.Json;

namespace PrilaLix.Logger;

public class JsonOLogEntryFormatter : IOLogEntryFormatter
{
    public string FormatFileExtention => "json";

    public string FormatLogEntry(OLogEntry logEntry)
    {
        return JsonSerializer.Serialize(logEntry);
    }
}
