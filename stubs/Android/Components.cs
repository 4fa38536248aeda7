// Stands in for the app's Xamarin components: Squareup.Picasso, Flurry.Analytics, Xamarin.InAppBilling, Gcm.Client, ModernHttpClient, WebSocketSharp.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Widget;

namespace Squareup.Picasso
{
    public class Picasso : Java.Lang.Object
    {
        static readonly Picasso instance = new Picasso();
        Picasso() { }
        public static Picasso With(Context context) => instance;
        public RequestCreator Load(string uri) => new RequestCreator(uri == null ? null : AppRes.FilePath(uri));
        public RequestCreator Load(Java.IO.File file) => new RequestCreator(file?.Path);
        public RequestCreator Load(int resourceId) => new RequestCreator(null, resourceId);
        /// <summary>
        /// Does nothing; Into sets the image at once rather than in the background as Picasso does,
        /// so there is never a request to cancel.
        /// </summary>
        public void CancelRequest(ImageView view) { }
    }
    public class RequestCreator : Java.Lang.Object
    {
        readonly string path;
        readonly int resource;
        int placeholder, error;
        internal RequestCreator(string path, int resource = 0) { this.path = path; this.resource = resource; }
        /// <summary>
        /// Fit, CenterCrop, CenterInside and Resize only return the creator; the image is never
        /// scaled or cropped.
        /// </summary>
        public RequestCreator Fit() => this;
        public RequestCreator CenterCrop() => this;
        public RequestCreator CenterInside() => this;
        public RequestCreator Resize(int targetWidth, int targetHeight) => this;
        public RequestCreator Placeholder(int placeholderResId) { placeholder = placeholderResId; return this; }
        public RequestCreator Error(int errorResId) { error = errorResId; return this; }
        public void Into(ImageView target)
        {
            var decodes = path != null && File.Exists(path) && new FileInfo(path).Length > 0; // an empty file decodes to nothing: the error image
            var res = resource != 0 ? resource : decodes ? 0 : error != 0 ? error : placeholder;
            target.SetImageDrawable(res != 0 ? AppRes.Drawable(res) : decodes ? new BitmapDrawable(path) : null);
        }
    }
}

namespace Flurry.Analytics
{
    public static class FlurryAgent
    {
        public static List<string> Events { get; } = new List<string>();
        public static void LogEvent(string eventId) { lock (Events) Events.Add(eventId); }
        public static void LogEvent(string eventId, IDictionary<string, string> parameters) => LogEvent(eventId + " " + string.Join(",", parameters));
    }
}

namespace Xamarin.InAppBilling
{
    public delegate void OnConnectedDelegate();
    public delegate void OnProductPurchasedDelegate(int response, Purchase purchase, string purchaseData, string purchaseSignature);
    public static class ItemType { public const string Product = "inapp", Subscription = "subs"; }
    public enum PurchaseState { Purchased = 0, Canceled = 1, Refunded = 2 }
    public class Purchase { public string ProductId { get; internal set; } public PurchaseState PurchaseState { get; internal set; } }

    public class InAppBillingServiceConnection
    {
        /// <summary>
        /// The public key is ignored and Connect always succeeds.
        /// </summary>
        public InAppBillingServiceConnection(Activity activity, string publicKey) { }
        public event OnConnectedDelegate OnConnected;
        public bool Connected { get; private set; }
        public InAppBillingHandler BillingHandler { get; } = new InAppBillingHandler();
        public void Connect() { Connected = true; Phone.Current.Post(() => OnConnected?.Invoke()); }
        public void Disconnect() => Connected = false;
    }
    public class InAppBillingHandler
    {
        static readonly List<string> bought = new List<string>();
        /// <summary>For tests only: marks a product as bought; the stand-in never buys anything by itself.</summary>
        public static void MarkBoughtForTest(string productId) { lock (bought) bought.Add(productId); }
        public event OnProductPurchasedDelegate OnProductPurchased;
        public IList<Purchase> GetPurchases(string itemType) { lock (bought) return bought.ConvertAll(p => new Purchase { ProductId = p }); }
        public void BuyProduct(string sku, string itemType, string payload) { }
        public void HandleActivityResult(int requestCode, Result resultCode, Intent data) { }
    }
}
namespace Xamarin.InAppBilling.Utilities { public static class Placeholder { } }

namespace Gcm.Client
{
    public static class Constants
    {
        public const string PERMISSION_GCM_INTENTS = "@PACKAGE_NAME@.permission.C2D_MESSAGE", INTENT_FROM_GCM_MESSAGE = "com.google.android.c2dm.intent.RECEIVE",
            INTENT_FROM_GCM_REGISTRATION_CALLBACK = "com.google.android.c2dm.intent.REGISTRATION", INTENT_FROM_GCM_LIBRARY_RETRY = "com.google.android.gcm.intent.RETRY",
            EXTRA_REGISTRATION_ID = "registration_id", EXTRA_ERROR = "error";
    }
    public abstract class GcmBroadcastReceiverBase<TService> : BroadcastReceiver where TService : GcmServiceBase
    {
        public override void OnReceive(Context context, Intent intent) => ((GcmServiceBase)Phone.Current.Service(typeof(TService))).Handle(intent);
    }
    public abstract class GcmServiceBase : IntentService
    {
        /// <summary>
        /// Sender ids are ignored.
        /// </summary>
        protected GcmServiceBase(params string[] senderIds) { }
        protected abstract void OnRegistered(Context context, string registrationId);
        protected abstract void OnUnRegistered(Context context, string registrationId);
        protected abstract void OnMessage(Context context, Intent intent);
        protected abstract void OnError(Context context, string errorId);
        protected virtual bool OnRecoverableError(Context context, string errorId) => true;
        protected override void OnHandleIntent(Intent intent)
        {
            var e = intent.Extras;
            // Only message and registration intents are handled; OnUnRegistered is never called
            // and retry intents are dropped.
            if (intent.Action == Constants.INTENT_FROM_GCM_MESSAGE) OnMessage(this, intent);
            else if (intent.Action != Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK) return;
            else if (e?.GetString(Constants.EXTRA_ERROR) is string error) OnError(this, error);
            else OnRegistered(this, e?.GetString(Constants.EXTRA_REGISTRATION_ID));
        }
    }
    public static class GcmClient
    {
        static ISharedPreferences Store => Phone.Current.Preferences("gcm");
        /// <summary>
        /// Both checks are empty and never throw.
        /// </summary>
        public static void CheckDevice(Context context) { }
        public static void CheckManifest(Context context) { }
        public static bool IsRegisteredOnServer(Context context) => Store.GetString("onServer", "") == "true";
        public static void SetRegisteredOnServer(Context context, bool flag) => Store.Edit().PutString("onServer", flag ? "true" : "false").Commit();
        public static void Register(Context context, params string[] senderIds)
        {
            var id = Store.GetString("regId", null);
            // The registration id is made up locally and kept in the gcm preferences, so repeated
            // Register calls report the same id; no server is contacted.
            if (id == null) Store.Edit().PutString("regId", id = "gcm-" + Guid.NewGuid().ToString("N")).Commit();
            Phone.Current.Post(() => Phone.Current.SendBroadcast(new Intent(Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK).PutExtra(Constants.EXTRA_REGISTRATION_ID, id)));
        }
    }
}

namespace ModernHttpClient { public class NativeMessageHandler : System.Net.Http.HttpClientHandler { } }

namespace WebSocketSharp { public class WebSocket { public IDictionary<string, string> Headers { get; set; } } }
