using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Quatezo.Common.Utilities.Networking
{
    /// <summary>
    /// Reads a text/event-stream. Only data fields are kept; comments and other fields are skipped.
    /// </summary>
    public class ServerSentEventStreamReader : IDisposable
    {
        private readonly StreamReader _reader;

        public ServerSentEventStreamReader(Stream stream)
        {
            _reader = new StreamReader(stream, Encoding.UTF8);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }

        /// <summary>
        /// Reads up to the blank line that ends the next event with data. Cancelling disposes the
        /// stream, and the call then throws OperationCanceledException.
        /// </summary>
        public ServerSentEvent ReadEvent(CancellationToken cancellationToken)
        {
            StringBuilder data = null;
            try
            {
                using (cancellationToken.Register(delegate { _reader.BaseStream.Dispose(); }))
                {
                    while (true)
                    {
                        // ReadLine ends a line at LF, CRLF or CR.
                        string line = _reader.ReadLine();
                        if (line == null)
                            throw new EndOfStreamException();

                        if (line.Length == 0 && data != null)
                            return new ServerSentEvent(data.ToString(), DateTime.Now);

                        if (!line.StartsWith("data:", StringComparison.Ordinal))
                            continue;

                        string value = line.StartsWith("data: ", StringComparison.Ordinal)
                            ? line.Substring(6)
                            : line.Substring(5);
                        data = data == null ? new StringBuilder(value) : data.Append('\n').Append(value);
                    }
                }
            }
            catch (Exception)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
        }
    }
}
