/*
 * Receives GCM message, registration and retry broadcasts, plus boot completion, and hands them to
 * GcmService through the Gcm.Client base receiver.
 */
using Android.App;
using Android.Content;
using Gcm.Client;

namespace GalleNix.Droid.Helpers
{
    [BroadcastReceiver(Permission = Gcm.Client.Constants.PERMISSION_GCM_INTENTS)]
    [IntentFilter(new string[] { Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE }, Categories = new string[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new string[] { Gcm.Client.Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new string[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new string[] { Gcm.Client.Constants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new string[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new string[] { Intent.ActionBootCompleted })]
    public class GcmBroadcastReceiver : GcmBroadcastReceiverBase<GcmService>
    {
        // Sender IDs that the GcmService constructor passes to its base.
        public static string[] SENDER_IDS = new string[] { "YOUR_GCM_SENDER_ID" };
    }
}
