using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;

namespace Quatezo.Common.IO.WebSockets
{
    public class WebSocketClient
    {
        private readonly Uri _uri;

        public WebSocketClient(Uri uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// Cookies sent with the connect request, when set.
        /// </summary>
        public CookieContainer CookieContainer { get; set; }

        /// <summary>
        /// Connects and gives a read-only stream of the bytes of the binary messages received.
        /// </summary>
        public Stream OpenStream(CancellationToken cancellationToken)
        {
            var socket = new ClientWebSocket();
            socket.Options.Cookies = CookieContainer;

            try
            {
                socket.ConnectAsync(_uri, cancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                socket.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }

            return new WebSocketStream(socket);
        }
    }
}
