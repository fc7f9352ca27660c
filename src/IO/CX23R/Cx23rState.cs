using System;
using System.Collections.Generic;

namespace Quatezo.Common.IO.CX23R
{
    /// <summary>
    /// The device state: the latest event of each event name.
    /// </summary>
    public class Cx23rState
    {
        private readonly Dictionary<string, Cx23rEvent> _events = new Dictionary<string, Cx23rEvent>();

        /// <summary>
        /// Raised after each Update and Reset.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// The latest event of that name, or null.
        /// </summary>
        public Cx23rEvent this[string eventName]
        {
            get
            {
                Cx23rEvent e;
                return _events.TryGetValue(eventName, out e) ? e : null;
            }
        }

        public void Reset()
        {
            _events.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Update(Cx23rEvent e)
        {
            _events[e.EventName] = e;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
