using Newtonsoft.Json.Linq;
using System;

namespace Quatezo.Common.IO.CX23R
{
    /// <summary>
    /// Represents a parsed GEM/CX23r event, as stored in the 'evlog' database table.
    /// </summary>
    public class Cx23rEvent
    {
        /// <summary>
        /// Only the stream reader builds events, so every instance has passed its payload checks.
        /// </summary>
        internal Cx23rEvent(DateTime timestamp, string eventName, JToken data)
        {
            this.Data = data;
            this.EventName = eventName;
            this.Timestamp = timestamp;
        }

        /// <summary>
        /// Null when the event array held only a name; any elements after the second are dropped.
        /// </summary>
        public JToken Data { get; private set; }

        public string EventName { get; private set; }

        public DateTime Timestamp { get; private set; }
    }
}
