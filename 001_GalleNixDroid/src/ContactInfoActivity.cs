/*
 * Shows one contact's profile. The contact id and display name come from the intent extras, and
 * the view model loads the contact's data. Each phone number is listed twice, once to dial and
 * once to text, and the emails follow, with the one matching the contact id first and highlighted.
 * Taps hand the number or address to the system dialer, messaging app or email chooser. A one-time
 * pre-draw listener sizes the photo to a square once its width is measured, then loads the
 * thumbnail into it.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Support.V7.App;

using Android.Util;
using Android.Views;
using Android.Widget;
using GalleNix.Droid.Helpers;
using Common.Services.Interfaces;
using Java.IO;
using CommonServiceLocator;
using PCLStorage;
using Squareup.Picasso;
using Uri = Android.Net.Uri;
using ViewTreeObserver = Android.Views.ViewTreeObserver;
using Common.ViewModel;

namespace GalleNix.Droid
{
    [Activity(Label = "Profile", Theme = "@style/Theme.Norririx", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ContactInfoActivity : ActivityBaseEx
    {
        private readonly IDeviceContactInfoProvider contactInfoService;

        public ContactInfoActivity()
            : base()
        {
            contactInfoService = ServiceLocator.Current.GetInstance<IDeviceContactInfoProvider>();
        }

        public ContactInfoViewModel Vm => App.Locator.ContactInfo;
        private ImageView imgView;

        protected async override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.ContactInfo);
            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.mainToolbar);
            SetSupportActionBar(toolbar);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            if (Android.OS.Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            }

            // The contactId extra is treated as an email address: it loads the contact and later
            // picks which email comes first and gets the accent colour. Intent.Extras must not be
            // null.
            var email = Intent.Extras.GetString("contactId");
            var name = Intent.Extras.GetString("contactName");

            // Views are filled only after the load finishes; because OnCreate is async void,
            // Android carries on with the lifecycle while this await is pending.
            await Vm.LoadContact(email);
            imgView = FindViewById<ImageView>(Resource.Id.contactInfoImage);

            // Registered after the load so the listener can read Vm.Thumbnail when it fires.
            imgView.ViewTreeObserver.AddOnPreDrawListener(new OnPreDraw(this));

            var nameTextView = FindViewById<TextView>(Resource.Id.contactName);
            nameTextView.Text = GetStyledEmail(name);

            var phoneView = FindViewById<View>(Resource.Id.contactInfoPhonesHeaderDivider);
            var phonesContainer = FindViewById<LinearLayout>(Resource.Id.contactInfoPhonesContainer);

            var smsView = FindViewById<View>(Resource.Id.contactInfoSmsHeaderDivider);
            var smsContainer = FindViewById<LinearLayout>(Resource.Id.contactInfoSmsContainer);

            // One layout object is shared by every row added below; SetMargins takes pixels, so
            // each row gets a 16 px bottom margin.
            var lp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                        ViewGroup.LayoutParams.WrapContent);
            lp.SetMargins(0, 0, 0, 16);

            // With no phone numbers, the phone and SMS headers and containers are both hidden
            // rather than shown empty.
            if (Vm.PhoneNumbers != null && Vm.PhoneNumbers.Any())
            {
                foreach (var phone in Vm.PhoneNumbers)
                {
                    //telephone
                    var phoneLayout = new TextView(this);

                    phoneLayout.SetTextAppearance(this, Android.Resource.Style.TextAppearanceMedium);

                    phoneLayout.SetTextColor(Resources.GetColor(Resource.Color.secondColor));

                    phoneLayout.Text = phone;

                    phoneLayout.Clickable = true;
                    phoneLayout.Click += CallText_Click;

                    phonesContainer.AddView(phoneLayout);
                    phoneLayout.LayoutParameters = lp;

                    //sms
                    var smsLayout = new TextView(this);

                    smsLayout.SetTextAppearance(this, Android.Resource.Style.TextAppearanceMedium);

                    smsLayout.SetTextColor(Resources.GetColor(Resource.Color.secondColor));

                    smsLayout.Text = phone;

                    smsLayout.Clickable = true;
                    smsLayout.Click += SmsText_Click;

                    smsContainer.AddView(smsLayout);
                    smsLayout.LayoutParameters = lp;
                }
            }
            else
            {
                phoneView.Visibility = ViewStates.Gone;
                phonesContainer.Visibility = ViewStates.Gone;

                smsView.Visibility = ViewStates.Gone;
                smsContainer.Visibility = ViewStates.Gone;
            }

            //emails
            var emailContainer = FindViewById<LinearLayout>(Resource.Id.contactInfoEmailsContainer);

            if (Vm.Emails != null && Vm.Emails.Any())
            {
                // Removes duplicates, puts the entry equal to the contact id first (true sorts
                // after false, so descending puts it first), then orders the rest alphabetically.
                // Example: [b, a, x, a] with id x gives [x, a, b].
                var emails = Vm.Emails.Distinct().OrderByDescending(e => e == email).ThenBy(e => e).ToList();

                foreach (String emailMatch in emails)
                {
                    var emailLayout = new TextView(this);

                    emailLayout.SetTextAppearance(this, Android.Resource.Style.TextAppearanceMedium);

                    if (emailMatch == email)
                    {
                        emailLayout.SetTextColor(Resources.GetColor(Resource.Color.secondColor));
                    }
                    else
                    {
                        emailLayout.SetTextColor(Resources.GetColor(Android.Resource.Color.Black));
                    }

                    emailLayout.Text = emailMatch;

                    emailLayout.Clickable = true;
                    emailLayout.Click += Email_Click;

                    emailContainer.AddView(emailLayout);
                    emailLayout.LayoutParameters = lp;
                }
            }
        }

        /// <summary>
        /// Breaks a valid email onto two lines by inserting a newline before its first "@". Names
        /// without "@" return unchanged without calling the account service, and a null name throws
        /// on Contains.
        /// </summary>
        private string GetStyledEmail(string name)
        {
            if (name.Contains("@") && ServiceLocator.Current.GetInstance<IAccountService>().IsValidEmail(name))
            {
                var atPos = name.IndexOf("@");
                name = name.Insert(atPos, "\n");
            }
            return name;
        }

        private void SmsText_Click(object sender, EventArgs e)
        {
            var text = sender as TextView;

            // An "sms" URI with ACTION_VIEW opens a messaging app addressed to the trimmed number.
            StartActivity(new Intent(Intent.ActionView, Uri.FromParts("sms", text.Text.Trim(), null)));
        }

        private void Email_Click(object sender, EventArgs e)
        {
            var emailText = sender as TextView;

            // ACTION_SENDTO with a mailto URI limits the choice to email apps, and the chooser
            // lets the user pick one.
            Intent emailIntent = new Intent(Intent.ActionSendto, Uri.FromParts("mailto", emailText.Text.Trim(), null));

            this.StartActivity(Intent.CreateChooser(emailIntent, "Send email..."));
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // The toolbar's up arrow closes this screen instead of navigating to a parent.
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        private void CallText_Click(object sender, EventArgs e)
        {
            var text = sender as TextView;

            var uri = "tel:" + text.Text.Trim();
            // ACTION_DIAL opens the dialer with the number filled in; it does not place the call
            // itself.
            var intent = new Intent(Intent.ActionDial);
            intent.SetData(Uri.Parse(uri));
            this.StartActivity(intent);
        }

        /// <summary>
        /// Waits for the first pre-draw, when the image view has a measured width, to make the
        /// photo square and load it at that size.
        /// </summary>
        private class OnPreDraw : Java.Lang.Object, ViewTreeObserver.IOnPreDrawListener
        {
            private ContactInfoActivity parent;

            public OnPreDraw(ContactInfoActivity parent)
            {
                this.parent = parent;
            }

            bool ViewTreeObserver.IOnPreDrawListener.OnPreDraw()
            {
                // Removed before anything else so the resize and the image load happen only once.
                this.parent.imgView.ViewTreeObserver.RemoveOnPreDrawListener(this);
                int width = this.parent.imgView.MeasuredWidth;

                this.parent.imgView.LayoutParameters.Height = width;

                var img = new Java.IO.File(parent.Vm.Thumbnail);

                // Loads the thumbnail from its file path, scaled to width by width and
                // center-cropped, and shows the no_photo drawable if loading fails.
                Picasso.With(this.parent.imgView.Context).Load(img).Resize(width, width).CenterCrop()
                        .Error(Resource.Drawable.no_photo).Into(this.parent.imgView);
                // Returning true lets the frame be drawn.
                return true;
            }
        }
    }
}
