/*
 * Adapts a web socket to a blocking, read-only Stream, so byte readers such as BinaryReader can
 * take its binary messages as one continuous byte sequence. Read waits on the socket, passes over
 * text and empty messages, answers a close from the server, and returns 0 once the socket is no
 * longer open. Every length, position, seek and write member throws NotSupportedException.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;

namespace Quatezo.Common.IO.WebSockets
{
    /// <summary>
    /// A read-only stream of the bytes of a web socket's binary messages; Read gives 0 once the
    /// server closes. Disposing it disposes the socket.
    /// </summary>
    internal class WebSocketStream : Stream
    {
        private readonly WebSocket _socket;

        public WebSocketStream(WebSocket socket)
        {
            _socket = socket;
        }

        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return false; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Message boundaries are not kept, and each call fills at most count bytes. For example,
        /// two 10-byte messages read with count 16 give 10 and then 10, and one 20-byte message
        /// gives 16 and then 4.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_socket.State == WebSocketState.Open)
            {
                var result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), CancellationToken.None)
                    .GetAwaiter().GetResult();
                // Answering the server's close takes the socket out of Open, so the loop ends and
                // Read returns 0 as end of stream.
                if (result.MessageType == WebSocketMessageType.Close)
                    _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
                else if (result.MessageType == WebSocketMessageType.Binary && result.Count > 0)
                    return result.Count;
            }

            return 0;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _socket.Dispose();
            base.Dispose(disposing);
        }
    }
}
