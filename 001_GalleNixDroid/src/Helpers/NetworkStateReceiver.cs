/*
 * Starts or stops the chat service and its hub connection whenever Android reports a connectivity
 * change. App.Init runs first, so that both services can be resolved from SimpleIoc.
 */
using Android.Content;
using Android.Net;
using Android.App;
using Android.Runtime;
using GalaSoft.MvvmLight.Ioc;
using Common.Services.Interfaces;

namespace GalleNix.Droid.Helpers
{
    [BroadcastReceiver]
    [IntentFilter(new[] { "android.net.conn.CONNECTIVITY_CHANGE" })]
    [IntentFilter(new[] { "android.net.wifi.supplicant.CONNECTION_CHANGE" })]
    public class NetworkStateReceiver : BroadcastReceiver
    {
        private readonly IChatService chatService;
        private readonly ITokenStorage tokenStorage;
        public NetworkStateReceiver()
        {
            App.Init();
            chatService = SimpleIoc.Default.GetInstance<IChatService>();
            tokenStorage = SimpleIoc.Default.GetInstance<ITokenStorage>();
        }
        public override void OnReceive(Context context, Intent intent)
        {
            var networkInfo = context.GetSystemService(Context.ConnectivityService).JavaCast<ConnectivityManager>().ActiveNetworkInfo;
            if (networkInfo != null && networkInfo.IsConnected)
            {
                // Online with a stored token: the service is started and the hub connection is
                // initialized again.
                if (tokenStorage.IsTokenPresent)
                {
                    chatService.StartService();
                    chatService.InitializeHubConnection();
                }
            }
            else
            {
                // Offline, or no active network: both are stopped, whether or not a token is
                // stored.
                chatService.StopService();
                chatService.StopHub();
            }
        }
    }
}
