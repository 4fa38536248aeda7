/*
 * Adapts a WebSocketSharp socket to SignalR's IRequest so the transport can pass request headers
 * on to the connection; the user agent, accept and abort members take input but have no effect.
 */
using System.Collections.Generic;
using Microsoft.AspNet.SignalR.Client.Http;
using WebSocketSharp;

namespace Microsoft.AspNet.SignalR.Client.Transports
{
    internal class WebSocketRequest : IRequest
    {
        private readonly WebSocket _webSocket;

        public WebSocketRequest(WebSocket webSocket)
        {
            _webSocket = webSocket;
        }

        public string UserAgent
        {
            get { return null; }
            set {}
        }

        public string Accept
        {
            get { return null; }
            set {}
        }

        public void Abort()
        {
        }

        public void SetRequestHeaders(IDictionary<string, string> headers)
        {
            // Creates the socket's header dictionary on first use; later calls add to it, and a
            // repeated key overwrites the earlier value.
            var requestHeaders = _webSocket.Headers ?? (_webSocket.Headers = new Dictionary<string, string>());
            foreach (var header in headers)
            {
                requestHeaders[header.Key] = header.Value;
            }
        }

    }
}
