using System;

namespace Quatezo.Common.Utilities.Networking
{
    public class ServerSentEvent
    {
        internal ServerSentEvent(string data, DateTime timestamp)
        {
            this.Data = data;
            this.Timestamp = timestamp;
        }

        /// <summary>
        /// The event's data lines, joined with LF.
        /// </summary>
        public string Data { get; private set; }

        /// <summary>
        /// The local time at which the event was dispatched.
        /// </summary>
        public DateTime Timestamp { get; private set; }
    }
}
