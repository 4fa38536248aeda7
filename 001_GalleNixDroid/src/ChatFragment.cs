/*
 * Runs the chat input panel inside ChatActivity, which it casts its host to for purchases, billing
 * state and the smileys fragment. From there it sends text to the selected contact, swaps in the
 * smileys panel, scrolls the message list back to its first item, opens full screen and starts a
 * purchase. The host calls OnKeyboardOpen and OnKeyboardClosed, which shrink and restore the
 * panel. OnCreateView must run first, because it saves the send button's original layout that
 * OnKeyboardClosed puts back. The flag these calls set also decides whether sending clears the
 * text box.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Common;
using Common.Models;
using Common.Services.Interfaces;
using Common.ViewModel;
using Flurry.Analytics;
using GalaSoft.MvvmLight.Helpers;
using Java.Net;
using CommonServiceLocator;
using Xamarin.InAppBilling;
using Xamarin.InAppBilling.Utilities;

namespace GalleNix.Droid
{
    public class ChatFragment : Fragment, IBuyable
    {
        private const string TAG = "TextTag";

        private EditText editText;
        private LinearLayout bottomPanel;

        private View topview;
        private View topToolbar;
        private RelativeLayout chatRoot;
        private ImageButton sendButton;

        private ViewGroup.LayoutParams initialLayoutParams;
        /// <summary>
        /// Set by OnKeyboardOpen and cleared by OnKeyboardClosed; sendButton_Click reads it to
        /// decide whether to empty the text box.
        /// </summary>
        private bool isKeyBoardOpened;

        private ImageButton buyButton;

        public ChatViewModel Vm => App.Locator.Chat;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Works only while the fragment is attached to a ChatActivity; the cast throws under any
        /// other host.
        /// </summary>
        private InAppBillingServiceConnection ServiceConnection
        {
            get
            {
                return ((ChatActivity)this.Activity).serviceConnection;
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.Chat, container, false);

            view.SetTag(view.Id, TAG);

            bottomPanel = view.FindViewById<LinearLayout>(Resource.Id.chatBottomPanel);
            var switchButton = view.FindViewById<Button>(Resource.Id.chatSwitchButton);
            sendButton = view.FindViewById<ImageButton>(Resource.Id.chatSendButton);
            var backToStartButton = view.FindViewById<ImageButton>(Resource.Id.chatBackToStartButton);
            chatRoot = view.FindViewById<RelativeLayout>(Resource.Id.chatRoot);
            buyButton = view.FindViewById<ImageButton>(Resource.Id.chatBuyButton);
            var fullScreenButton = view.FindViewById<ImageButton>(Resource.Id.fullScreenButton);

            buyButton.Click += buyButtonClick;

            // A purchase made earlier leaves the button disabled from the start; Bought disables
            // it when a purchase completes later.
            if (((ChatActivity)Activity).IsPurchased)
            {
                this.buyButton.Enabled = false;
            }

            sendButton.Click += sendButton_Click;
            fullScreenButton.Click += FullScreenButton_Click;
            // Saved before any keyboard change so OnKeyboardClosed can put the send button back
            // exactly as the layout file defined it.
            initialLayoutParams = sendButton.LayoutParameters;
            switchButton.Click += switchButton_Click;
            backToStartButton.Click += backToStartButton_Click;

            editText = view.FindViewById<EditText>(Resource.Id.chatEditText);
            editText.FocusChange += editText_FocusChange;

            // Both toolbars belong to the activity's layout, not this fragment's view, so they are
            // looked up on Activity and then hidden and shown by the keyboard methods.
            topview = Activity.FindViewById(Resource.Id.mainToolbar);
            topToolbar = Activity.FindViewById(Resource.Id.toolbar);
            return view;
        }

        private void backToStartButton_Click(object sender, EventArgs e)
        {
            // Position 0 is the first item of the activity's message list; sendButton_Click
            // scrolls to the same place after each send.
            Activity.FindViewById<RecyclerView>(Resource.Id.CDRecyclerView).SmoothScrollToPosition(0);
        }

        private void buyButtonClick(object sender, EventArgs e)
        {
            ((ChatActivity)this.Activity).BuyIA();
        }

        public void OnKeyboardOpen(bool isInPortrait)
        {
            // Hides every bar around the panel and collapses it to a single 60dp strip so the
            // input stays visible above the keyboard; isInPortrait is not used here.
            this.isKeyBoardOpened = true;

            this.bottomPanel.Visibility = ViewStates.Gone;
            this.topToolbar.Visibility = ViewStates.Gone;
            this.topview.Visibility = ViewStates.Gone;
            this.chatRoot.LayoutParameters.Height = this.convertDpToPixels(60);
            var padding = this.convertDpToPixels(8);
            this.chatRoot.SetPadding(0, padding, 0, padding);
            // Keeps the send button's current laid-out width but stretches it to the strip's
            // height, pinned to the right edge.
            RelativeLayout.LayoutParams lp = new RelativeLayout.LayoutParams(sendButton.Width, ViewGroup.LayoutParams.MatchParent);
            lp.AddRule(LayoutRules.AlignParentRight);
            this.sendButton.LayoutParameters = lp;
        }

        public void OnKeyboardClosed(bool isInPortrait)
        {
            this.isKeyBoardOpened = false;

            DisplayMetrics displayMetrics = chatRoot.Context.Resources.DisplayMetrics;
            // The smaller side in dp; at 600dp or more both sides are at
            // least tablet sized.
            int smallestWidth = Math.Min(this.ConvertPixelsToDp(displayMetrics.WidthPixels), this.ConvertPixelsToDp(displayMetrics.HeightPixels));

            if (isInPortrait || smallestWidth >= 600)
            {
                this.topToolbar.Visibility = ViewStates.Visible;
            }
            // The bottom panel and main toolbar come back in every case; only the top toolbar
            // depends on orientation and screen size.
            this.bottomPanel.Visibility = ViewStates.Visible;
            this.topview.Visibility = ViewStates.Visible;

            // Brings the panel back to 172dp with 16dp of top padding and none at the bottom, and
            // restores the button layout saved in OnCreateView.
            this.chatRoot.LayoutParameters.Height = this.convertDpToPixels(172);
            this.chatRoot.SetPadding(0, this.convertDpToPixels(16), 0, 0);
            this.sendButton.LayoutParameters = this.initialLayoutParams;
        }

        public int convertDpToPixels(float dp)
        {
            DisplayMetrics metrics = Activity.Resources.DisplayMetrics;
            // DensityDpi / 160 is the scale factor, and the result is truncated. Example: 60dp at
            // 480 dpi is 60 * 3.0 = 180 px.
            int px = (int)(dp * ((int)metrics.DensityDpi / 160.0f));
            return px;
        }

        private int ConvertPixelsToDp(float pixelValue)
        {
            // Divides by the density scale and truncates. Example: 1080 px at density 3.0 gives
            // 360dp.
            var dp = (int)((pixelValue) / Resources.DisplayMetrics.Density);
            return dp;
        }

        private async void sendButton_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(editText.Text))
            {
                // Only one contact may be selected: SingleOrDefault throws if several are, and
                // nothing is sent if none is.
                var contact = Vm.Contacts.SingleOrDefault(c => c.IsSelected);

                if (contact != null)
                {
                    await Vm.AddNewChatItemAsync(contact, editText.Text);

                    // The text is cleared only while the keyboard is marked open; otherwise it
                    // stays in the box after sending.
                    if (this.isKeyBoardOpened)
                    {
                        editText.Text = String.Empty;
                    }

                    FlurryAgent.LogEvent("TEXT_SENT");
                }
            }

            // Runs even when nothing was sent, so a tap on an empty box still hides the keyboard
            // and scrolls to the top.
            HideKeyboard(editText);

            Activity.FindViewById<RecyclerView>(Resource.Id.CDRecyclerView).SmoothScrollToPosition(0);
        }



        private void editText_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus)
            {
                HideKeyboard(sender as View);
            }
        }

        private void HideKeyboard(View view)
        {
            // GetSystemService returns a Java object, so JavaCast is needed to reach the
            // InputMethodManager API.
            InputMethodManager imm = this.Activity.GetSystemService(Context.InputMethodService).JavaCast<InputMethodManager>();
            // Uses the given view's window token, so the view must be attached to a window.
            imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
        }

        private void switchButton_Click(object sender, EventArgs e)
        {
            FragmentTransaction transaction = this.FragmentManager.BeginTransaction();

            // Puts the activity's smileys fragment into the smileys container, replacing whatever
            // it held.
            transaction.Replace(Resource.Id.container_smileys, ((ChatActivity)Activity).SmileysFrag);
            transaction.Commit();
        }

        private void FullScreenButton_Click(object sender, EventArgs e)
        {
            ((ChatActivity)this.Activity).StartActivity(typeof(Fullscreen));
        }

        public void Bought()
        {
            this.buyButton.Enabled = false;
        }
    }
}
