/*
 * Holds one log record, and ToString renders it as a single text line.
 */
namespace PrilaLix.Logger;

public class OLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Level { get; set; }
    public string Message { get; set; }
    
    public string Source { get; set; }
    public string Exception { get; set; }

    public override string ToString()
    {
        // The timestamp uses round-trip format O. A null Exception adds nothing; otherwise it
        // follows after one space.
        return $"{Timestamp:O} [{Level}] {Source}: {Message}{(Exception == null ? "" : " " + Exception)}";
    }
}
