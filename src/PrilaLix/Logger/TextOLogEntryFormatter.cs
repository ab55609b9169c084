/*
 * Formats an entry through OLogEntry.ToString, using file extension txt.
 */
namespace PrilaLix.Logger;

public class TextOLogEntryFormatter : IOLogEntryFormatter
{
    public string FormatFileExtention => "txt";

    public string FormatLogEntry(OLogEntry logEntry)
    {
        return logEntry.ToString();
    }
}
