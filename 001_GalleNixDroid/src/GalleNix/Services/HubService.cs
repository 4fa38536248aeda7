/*
 * Keeps a SignalR long-polling connection to the chat hub alive and turns hub pushes into plain
 * events. InitializeHubConnection refreshes the OAuth token, puts it in the Authorization header
 * and starts the connection. The Closed handler then waits three seconds and restarts it,
 * refreshing the token first if the last start failed with 401. _isAuthError carries that 401 to
 * the next restart, and _stopCalled tells the Closed handler that StopHub caused the close.
 */
using System;
using System.Threading.Tasks;
using Common.Model;
using Common.Services.Interfaces;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using System.Net.Http;
using Common.Helper;
using GalleNix.Droid.Services.WebSockets;

namespace GalleNix.Services
{
    public class HubService : IHubService
    {
        /// <summary>
        /// Raised for each "newMessage" push from the hub, with no payload.
        /// </summary>
        public event Action NewMessageArrived;
        public event Action HubConnected;
        public event Action AuthFailed;

        private readonly IHubProxy _hubProxy;
        private readonly HubConnection _hubConnection;
        private readonly ITokenStorage _tokenStorage;
        private readonly ICommunicationService _commService;
        /// <summary>
        /// Set when a start fails with HTTP 401. The next restart in hubConnection_Closed refreshes
        /// the token first, then clears the flag.
        /// </summary>
        private bool _isAuthError = false;
        private bool _stopCalled = false;


        public HubService(ITokenStorage tokenStorage, ICommunicationService commService)
        {
            _commService = commService;
            _tokenStorage = tokenStorage;
            _hubConnection = new HubConnection(ClientServerCommon.Settings.ServerAddress);
            _hubConnection.Headers.Add("Version", "1.1");
            _hubProxy = _hubConnection.CreateHubProxy("ChatHub");
            // A transport that cannot connect within 10 seconds makes Start fail.
            _hubConnection.TransportConnectTimeout = TimeSpan.FromSeconds(10);
            // The handler takes no arguments, so any data sent with newMessage is ignored here.
            _hubProxy.On("newMessage", NewEventOccured);
            _hubConnection.Closed += hubConnection_Closed;
            _hubConnection.StateChanged += hubConnection_StateChanged;
            _hubConnection.Error += _hubConnection_Error;
        }

        private void _hubConnection_Error(Exception obj)
        {
        }

        #region RaiseEvents
        /// <summary>
        /// Each raiser copies the delegate first, so a subscriber removed between the null check
        /// and the call cannot cause a null invoke.
        /// </summary>
        private void RaiseNewMessageArrived()
        {
            var newMessageArrived = NewMessageArrived;
            if (newMessageArrived != null) newMessageArrived();
        }

        private void RaiseHubConnected()
        {
            var hubConnected = HubConnected;
            if (hubConnected != null) hubConnected();
        }

        private void RaiseAuthFailed()
        {
            var authFailed = AuthFailed;
            if (authFailed != null) authFailed();
        }
        #endregion

        private void NewEventOccured()
        {
            RaiseNewMessageArrived();
        }

        public async Task InitializeHubConnection()
        {
            OAuthToken token = null;

            try
            {
                // An OAuthException means the refresh itself was rejected, so the hub is stopped
                // instead of retried.
                token = await _commService.RequestRefresh();
            }
            catch (OAuthException)
            {
                RaiseAuthFailed();
                StopHub();
                return;
            }
            catch (HttpRequestException)
            {
                // A network failure during the refresh is handed to the Closed handler's delayed
                // retry.
                hubConnection_Closed();
                return;
            }

            // Built as "<token_type> <access_token>". For example, a token_type of Bearer gives
            // "Bearer " followed by the access token.
            _hubConnection.Headers["Authorization"] = String.Format("{0} {1}", token.token_type, token.access_token);

            try
            {
                // A new transport is created for each start. ReconnectDelay is the wait SignalR
                // uses between its own reconnect attempts.
                LongPollingTransport transport = new LongPollingTransport(new NativeHttpClient())
                {
                    ReconnectDelay = TimeSpan.FromSeconds(2)
                };
                await _hubConnection.Start(transport);
            }
            catch (HttpClientException ex)
            {
                // A 401 is only remembered here. The token is refreshed on the next restart in
                // hubConnection_Closed.
                if (ex.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized) _isAuthError = true;
            }
            catch (Exception)
            { }
        }

        public void StopHub()
        {
            try
            {
                // Set before Stop so the Closed handler that Stop triggers skips reconnecting and
                // resets the flag; a connection that is not started raises no Closed, so it stays
                // unset then.
                _stopCalled = _hubConnection.State != ConnectionState.Disconnected;
                _hubConnection.Stop(TimeSpan.FromSeconds(0.5));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Raises HubConnected on every transition into Connected, including the one after each
        /// restart.
        /// </summary>
        async void hubConnection_StateChanged(StateChange obj)
        {
            if (obj.NewState == ConnectionState.Connected)
            {
                RaiseHubConnected();
            }
        }

        /// <summary>
        /// Each HttpRequestException re-enters this method, so a network failure keeps retrying
        /// every three seconds.
        /// </summary>
        async void hubConnection_Closed()
        {
            if (_stopCalled) 
            {
                _stopCalled = false;
                return;
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3));

                if (_isAuthError)
                {
                    // The header is built from what LoadToken returns after the refresh. The flag
                    // is cleared only once the refresh has succeeded.
                    await _commService.RequestRefresh();
                    _isAuthError = false;

                    var token = _tokenStorage.LoadToken();
                    _hubConnection.Headers["Authorization"] = String.Format("{0} {1}", token.token_type, token.access_token);
                }
                
                LongPollingTransport transport = new LongPollingTransport(new NativeHttpClient())
                {
                    ReconnectDelay = TimeSpan.FromSeconds(2)
                };
                await _hubConnection.Start(transport);
            }
            catch (HttpClientException ex)
            {
                if (ex.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized) _isAuthError = true;
            }
            catch (OAuthException)
            {
                // Refresh rejected: the connection is stopped and listeners are told that
                // authentication failed.
                StopHub();
                RaiseAuthFailed();
            }
            catch (HttpRequestException)
            {
                hubConnection_Closed();
            }
            catch (Exception)
            {
            }

        }
    }
}
