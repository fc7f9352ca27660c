/*
 * Reads one server-sent event per call from the wrapped stream and turns its data into a
 * Cx23rEvent. The data must be a JSON array holding exactly one inner array that starts with a
 * string event name. An optional second element becomes the payload, and any other shape raises
 * InvalidDataException.
 */
using Quatezo.Common.Utilities.Networking;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Common.IO.CX23R
{
    /// <summary>
    /// Provides methods for reading a stream of CX23r/GEM events as formatted as
    /// a base64-encoded SSE stream (as provided by port 11002).
    /// </summary>
    public class Cx23rEventStreamReader : IDisposable
    {
        private ServerSentEventStreamReader _sseReader;

        public Cx23rEventStreamReader(Stream stream) 
        {
            _sseReader = new ServerSentEventStreamReader(stream);
        }

        public void Dispose()
        {
            _sseReader.Dispose();
        }

        public Cx23rEvent ReadEvent()
        {
            return this.ReadEvent(CancellationToken.None);
        }

        public Cx23rEvent ReadEvent(CancellationToken cancellationToken)
        {
            ServerSentEvent sse = _sseReader.ReadEvent(cancellationToken);
            JArray data;
            try {
                // Parse errors are rethrown as InvalidDataException, so callers handle only one
                // exception type.
                data = JArray.Parse(sse.Data);
            } catch(JsonReaderException ex) {
                throw new InvalidDataException("Invalid event stream data array", ex);
            }
            if(data.Count != 1) {
                throw new InvalidDataException("Invalid event stream data array");
            }
            // For example, [["start",{"a":1}]] yields name "start" with payload {"a":1}, and
            // [["stop"]] yields a null payload; elements after the second are ignored.
            data = data[0] as JArray;
            if(data == null || data.Count < 1 || data[0].Type != JTokenType.String) {
                throw new InvalidDataException("Invalid event stream data array");
            }
            return new Cx23rEvent(sse.Timestamp, data[0].ToString(),
                (data.Count == 1) ? null : data[1]);
        }
    }
}
