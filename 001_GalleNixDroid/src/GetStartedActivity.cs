/*
 * Entry screen showing privacy text with tappable links and a button that opens the email login
 * screen.
 */
using System.Linq.Expressions;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Flurry.Analytics;

namespace GalleNix.Droid
{
    [Activity(Label = "GetStartedActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Portrait)]
    public class GetStartedActivity : Helpers.ActivityBaseEx
    {
        private TextView _privacyText;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.GetStarted);

            _privacyText = FindViewById<TextView>(Resource.Id.tv_privacy);
            // LinkMovementMethod makes the links inside the text respond to taps; each tap on the
            // view also logs a "PRIVACY" event to Flurry.
            _privacyText.MovementMethod = LinkMovementMethod.Instance;
            _privacyText.Click += (sender, e) => {
                FlurryAgent.LogEvent("PRIVACY");
            };
        }

        /// <summary>
        /// Called by name from the layout's onClick attribute through the GetStartedClick export.
        /// </summary>
        [Java.Interop.Export("GetStartedClick")]
        public void GetStarted(View v)
        {
            StartActivity(typeof (EmailLoginActivity));
        }
    }
}
