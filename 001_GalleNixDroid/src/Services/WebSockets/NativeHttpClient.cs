/*
 * SignalR HTTP client that sends requests through ModernHttpClient's native handler with gzip
 * decompression enabled. HubService gives one to each long-polling transport.
 */
using ModernHttpClient;
using Microsoft.AspNet.SignalR.Client.Http;
using System.Net.Http;
using System.Net;

namespace GalleNix.Droid.Services.WebSockets
{
    public class NativeHttpClient : DefaultHttpClient
    {
        protected override HttpMessageHandler CreateHandler()
        {
            var clientHandler = new NativeMessageHandler();
            clientHandler.AutomaticDecompression = DecompressionMethods.GZip;
            return clientHandler;
        }
    }
}
