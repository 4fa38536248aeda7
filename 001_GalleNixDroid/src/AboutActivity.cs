/*
 * Shows the About screen. It sets a toolbar whose up button leads to ChatActivity, and a one-shot
 * pre-draw listener makes the header image square. It also shows the app version from the package
 * manager and a stored date, and wires links for the privacy policy, what's new, the website and
 * emailing feedback. The nested listener reads the activity's image view, so it can only be
 * registered once imgView has been assigned in OnCreate.
 */
using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;
using Android.Views;
using System;
using GalleNix.Droid.Helpers;
using Flurry.Analytics;
using Android.Text.Method;
using Android.Net;
using Common.Helper;
using Android.Support.V7.App;

namespace GalleNix.Droid
{
    [Activity(Label = "About", ParentActivity = typeof(ChatActivity), Theme = "@style/Theme.Norririx", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class AboutActivity : ActivityBaseEx
    {
        /// <summary>
        /// Runs just before the image's next draw, when its measured width is already known.
        /// </summary>
        private class OnPreDraw : Java.Lang.Object, ViewTreeObserver.IOnPreDrawListener
        {
            private AboutActivity parent;

            public OnPreDraw(AboutActivity parent)
            {
                this.parent = parent;
            }

            bool ViewTreeObserver.IOnPreDrawListener.OnPreDraw()
            {
                // Unregistering first makes the resize happen once instead of on every later
                // frame.
                parent.imgView.ViewTreeObserver.RemoveOnPreDrawListener(this);
                int width = parent.imgView.MeasuredWidth;
                // Height is set equal to the measured width, so an image measured 720 wide gets
                // height 720, giving a square box.
                parent.imgView.LayoutParameters.Height = width;
                // Returning true lets the current draw proceed.
                return true;
            }
        }

        private ImageView imgView;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.About);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            //let the window draw the system bar backgrounds
            if (Android.OS.Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            }

            imgView = FindViewById<ImageView>(Resource.Id.AboutImage);
            // Registered only after imgView is set, because the listener reads parent.imgView.
            imgView.ViewTreeObserver.AddOnPreDrawListener(new OnPreDraw(this));
            
            var tvVersion = FindViewById<TextView>(Resource.Id.AboutVersion);
            var tvAboutDate = FindViewById<TextView>(Resource.Id.AboutDate);
            var tvPrivacyPolicy = FindViewById<TextView>(Resource.Id.privacy);
            var tvSend = FindViewById<TextView>(Resource.Id.AboutSend);
            var tvWhatsNew = FindViewById<TextView>(Resource.Id.whatsnew);

            // LinkMovementMethod makes links inside the text clickable; the Click handler only
            // logs a PRIVACY analytics event.
            tvPrivacyPolicy.MovementMethod = LinkMovementMethod.Instance;
            tvPrivacyPolicy.Click += (sender, e) => { FlurryAgent.LogEvent("PRIVACY"); };

            tvWhatsNew.MovementMethod = LinkMovementMethod.Instance;
            tvSend.Click += (sender, e) => 
            {
                Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://www.messaging-app.example"));
                StartActivity(browserIntent);
            };

            // The version name comes from the installed package info and is shown as "version "
            // followed by that name.
            var versionName = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            var versionNumber = PackageManager.GetPackageInfo(PackageName, 0).VersionCode;

            var version = "version " + versionName;
            tvVersion.Text = version;

            var aboutDate = ClientSettings.AboutDate;
            // Formats as a two-digit day, the full month name and a four-digit year, using the
            // current culture's month names.
            tvAboutDate.Text = aboutDate.ToString("dd-MMMM-yyyy");
        }

        /// <summary>
        /// Exported under this name so the layout can call the method by name through Java interop.
        /// </summary>
        [Java.Interop.Export("SendFeedbackClick")]
        public void SendFeedback(View v)
        {
            // ACTION_SENDTO with a mailto URI targets email apps, and the subject line is
            // prefilled.
            var send = new Intent(Intent.ActionSendto);
            send.SetType("text/plain");
            send.SetData(Android.Net.Uri.Parse("mailto:feedback@messaging-app.example"));
            send.PutExtra(Intent.ExtraSubject, "Feedback of GalleNix, Android version");

            // If no app can handle the chooser, the ActivityNotFoundException is caught and the
            // tap does nothing.
            try
            {
                StartActivity(Intent.CreateChooser(send, "Send email using:"));
            }
            catch (Android.Content.ActivityNotFoundException)
            {
            }
        }
    }
}
