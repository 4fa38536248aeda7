/*
 * Handles GCM registration and incoming pushes, and shows the pushes as one stacked inbox
 * notification. On registration, the handle is sent to the notification service under the current
 * account's username, and Gcm.Client records whether that succeeded. Each message that arrives
 * while a token is stored is appended to a static history, and notification 1 is rebuilt from the
 * whole history until Clear empties it. ChatActivity binds through GcmServiceConnection, which
 * gives it the binder.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Common.Services.Interfaces;
using Gcm.Client;
using CommonServiceLocator;
using GalleNix.Droid.Services;
namespace GalleNix.Droid.Helpers
{
    [Service]
    public class GcmService : GcmServiceBase
    {
        private IBinder binder;
        private readonly ITokenStorage tokenStorage;

        public GcmService()
            : base(GcmBroadcastReceiver.SENDER_IDS)
        {
            // Its own TokenStorage over a new StorageService, used only to check whether a token
            // is stored.
            tokenStorage = new TokenStorage(new StorageService());
        }

        public override IBinder OnBind(Intent intent)
        {
            return new GcmServiceBinder(this);
        }

        protected override async void OnRegistered(Context context, string registrationId)
        {
            var notificationService = ServiceLocator.Current
              .GetInstance<INotificationService>();

            var accountService = ServiceLocator.Current
              .GetInstance<IAccountService>();

            var device = new Common.DeviceRegistration
            {
                Platform = "gcm",
                Handle = registrationId,
            };

            // The registration result becomes the registered-on-server flag.
            bool ok = await notificationService.RegisterAsync(device, accountService.GetCurrentAccount().Username, registrationId);

            GcmClient.SetRegisteredOnServer(this, ok);
        }

        protected override void OnUnRegistered(Context context, string registrationId)
        {
        }

        //NEW MESSAGE
        protected override void OnMessage(Context context, Intent intent)
        {
            // Pushes are dropped while no token is stored.
            if (!tokenStorage.IsTokenPresent) return;
            if (intent != null && intent.Extras != null)
            {
                // Every extra is logged, but the notification uses only "msg" and "sender".
                foreach (var key in intent.Extras.KeySet())
                    Log.Debug("broadcast", string.Format("Key: {0}, Value: {1}", key, intent.Extras.GetString(key)));
                createNotification("Message", intent.Extras.GetString("msg"), intent.Extras.GetString("sender"));
            }
        }

        protected override bool OnRecoverableError(Context context, string errorId)
        {
            return true;
        }

        protected override void OnError(Context context, string errorId)
        {

        }

        /// <summary>
        /// Static, so it is shared by all service instances in the process. It holds the text of
        /// every message since the last Clear.
        /// </summary>
        private static List<string> history = new List<string>();
        private void createNotification(string title, string desc, string user)
        {
            Log.Debug("broadcast", "create notification");
            var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
            var uiIntent = new Intent(this, typeof(ChatActivity));
            // ChatActivity can read request code 999 and the sender from the intent of the tapped
            // notification.
            uiIntent.PutExtra("requestCode", 999);
            uiIntent.PutExtra("sender", user);

            Android.Net.Uri sound = Android.Media.RingtoneManager.GetDefaultUri(Android.Media.RingtoneType.Notification);

            // Request code 0 with UpdateCurrent reuses one PendingIntent and replaces its extras,
            // so a tap opens with the latest sender.
            var builder = new NotificationCompat.Builder(this)
                .SetContentTitle(title)
                .SetPriority((int)NotificationPriority.Default)
                .SetShowWhen(true)
                .SetSmallIcon(Android.Resource.Drawable.SymActionEmail)
                .SetContentText(desc)
                .SetLights(new Android.Graphics.Color(0, 0, 255), 500, 500)
                .SetVibrate(new long[] { 100, 250, 100, 250, 100, 250 })
                .SetSound(sound)
                .SetCategory("msg")
                .SetContentIntent(PendingIntent.GetActivity(this, 0, uiIntent, PendingIntentFlags.UpdateCurrent))
                .SetAutoCancel(true); //Set's the notification to automatically cancel when the user clicks it in the panel)

            history.Add(desc);
            var inboxStyle = new NotificationCompat.InboxStyle(builder)
                .SetBigContentTitle("ZENNEVO messages");
            foreach (var singleMessage in history)
                inboxStyle.AddLine(singleMessage);
            // Gives "1 new message" for one entry and "3 new messages" for three.
            var summaryFormat = history.Count > 1 ? "{0} new messages" : "{0} new message";
            inboxStyle.SetSummaryText(string.Format(summaryFormat, history.Count));
            builder.SetTicker(string.Format(summaryFormat, history.Count));
            builder.SetNumber(history.Count);

            // The fixed id 1 makes each call replace the previous notification instead of adding
            // another.
            notificationManager.Notify(1, inboxStyle.Build());
        }

        /// <summary>
        /// After this, the next notification starts again from one line.
        /// </summary>
        public void Clear()
        {
            history.Clear();
        }

        /// <summary>
        /// Returned by OnBind, so a client in the same process gets the service object back through
        /// GetGcmService.
        /// </summary>
        public class GcmServiceBinder : Binder
        {
            private GcmService service;

            public GcmServiceBinder(GcmService service)
            {
                this.service = service;
            }

            public GcmService GetGcmService()
            {
                return service;
            }
        }

    }
    //connection class

    public class GcmServiceConnection : Java.Lang.Object, IServiceConnection
    {
        ChatActivity activity;

        /// <summary>
        /// Completes when the service is connected, which happens only after BindService returns.
        /// </summary>
        public readonly TaskCompletionSource<bool> Connected = new TaskCompletionSource<bool>();

        public GcmServiceConnection(ChatActivity activity)
        {
            this.activity = activity;
        }

        #region IServiceConnection implementation

        /// <summary>
        /// Only a GcmServiceBinder sets Binder and IsBound on the activity and completes Connected.
        /// Any other binder is ignored.
        /// </summary>
        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            if (service is GcmService.GcmServiceBinder)
            {
                var binder = (GcmService.GcmServiceBinder)service;
                activity.Binder = binder;
                activity.IsBound = true;
                Connected.TrySetResult(true);
            }
        }
        public void OnServiceDisconnected(ComponentName name)
        {
            // Only IsBound is cleared. Binder keeps its old value and Connected stays completed.
            activity.IsBound = false;
        }
        #endregion
    }

}
