/*
 * Holds one event-log row: the event text, its user and its time.
 */
using System;

namespace Pelmemex.Blackberry.ViewModels
{
    public class EventLogVM
    {
        public string Event { get; set; }
        public string User { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
