/*
 * Shows the received chat messages in a landscape, full-screen, horizontal list and lets the user
 * delete one by long-pressing it. The activity and its MessagesAllReceivedAdapter read the same
 * shared ChatViewModel, so the list, the empty-state text and the contact order all follow that
 * view model. View-model events are hooked up in OnResume and unhooked in OnPause. The chat
 * service and hub are started on resume only when a network is connected, and are stopped on every
 * pause. When a new item arrives, the sender's contact moves to the front of the contacts and the
 * list scrolls back to position 0.
 */
using System;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Widget;
using Android.Views;
using GalleNix.Droid.Helpers;

using Common.ViewModel;
using Flurry.Analytics;
using Android.Content;
using CommonServiceLocator;
using Common.Services.Interfaces;
using Android.Net;

namespace GalleNix.Droid
{
    /// <summary>
    /// Locked to landscape, and Up navigation returns to ChatActivity.
    /// </summary>
    [Activity(Label = "AllReceived", Theme = "@style/Theme.Norririx", ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape, ParentActivity = typeof(ChatActivity))]
    public class AllReceived : ActivityBaseEx
    {
        RecyclerView allReceivedRecyclerView;
        TextView emptyView;

        #region Properties

        IAccountService _accountService;

        /// <summary>
        /// Comes from App.Locator on every read, so it is the same instance the adapter uses.
        /// </summary>
        public ChatViewModel Vm
        {
            get { return App.Locator.Chat; }
        }
        #endregion


        public AllReceived()
        {
            _accountService = ServiceLocator.Current.GetInstance<IAccountService>();
        }

        #region Lifecycle methods

        private bool isCleanMode;
        /// <summary>
        /// Only the new-item callback reads this, to skip scrolling; its value comes from the field
        /// default or from restored state.
        /// </summary>
        private bool isPaused;
        private MessagesAllReceivedAdapter adapter;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            this.SetContentView(Resource.Layout.AllReceived);

            this.Window.DecorView.SystemUiVisibility = Android.Views.StatusBarVisibility.Hidden;
            this.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            isCleanMode = false;

            allReceivedRecyclerView = FindViewById<RecyclerView>(Resource.Id.all_received_listview);
            allReceivedRecyclerView.HasFixedSize = true;
            allReceivedRecyclerView.SetItemAnimator(new DefaultItemAnimator());
            // The third argument is reverseLayout, so position 0 sits at the end edge (the right,
            // in a left-to-right layout) and higher positions extend away from it.
            var layoutManager = new LinearLayoutManager(this, LinearLayoutManager.Horizontal, true);
            allReceivedRecyclerView.SetLayoutManager(layoutManager);

            // The adapter subscribes itself to the view model's list changes here, and that
            // subscription lasts until Release in OnDestroy.
            adapter = new MessagesAllReceivedAdapter(this, isCleanMode);
            allReceivedRecyclerView.SetAdapter(adapter);

            emptyView = FindViewById<TextView>(Resource.Id.empty_view_all_received);
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Checked again on every resume because list changes made while paused were not
            // observed by this activity.
            if (Vm.ChatItemsReceivedOnly == null || !Vm.ChatItemsReceivedOnly.Any())
            {
                emptyView.Visibility = ViewStates.Visible;

            }
            else
            {
                emptyView.Visibility = ViewStates.Gone;
            }
            // Each handler added here is removed in OnPause, so repeated resume and pause cycles
            // never attach a handler twice.
            Vm.NewChatItemArrived += NewChatItemReceivedAsync;
            adapter.ItemLongClicked += MessageLongClicked;
            Vm.ChatItemsReceivedCollectionChanged += Vm_ChatItemsReceivedCollectionChanged;


            var connectivityManager = GetSystemService(Context.ConnectivityService).JavaCast<ConnectivityManager>();

            var activeConnection = connectivityManager.ActiveNetworkInfo;
            // With no active connected network, neither service is started, but OnPause still
            // calls both stop methods.
            if ((activeConnection != null) && activeConnection.IsConnected)
            {
                Vm.StartChatServiceAsync();

                await Vm.StartHub();
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutBoolean("isClean", isCleanMode);
            outState.PutBoolean("isPaused", isPaused);
            base.OnSaveInstanceState(outState);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            // The keys must match the ones written in OnSaveInstanceState.
            isCleanMode = savedInstanceState.GetBoolean("isClean");
            isPaused = savedInstanceState.GetBoolean("isPaused");
            base.OnRestoreInstanceState(savedInstanceState);
        }

        /// <summary>
        /// The position comes from the holder's AdapterPosition, which can be -1 (NO_POSITION)
        /// while a layout is pending; such a press is ignored.
        /// </summary>
        private async void MessageLongClicked(int position)
        {
            if (position < 0)
            {
                return;
            }
            // The item is looked up when pressed, so a list change while the dialog is open does
            // not change which message is deleted.
            var message = Vm.ChatItemsReceivedOnly[position];
            // The callback receives whether YES was chosen, and the delete runs only in that case.
            await Dialog.ShowMessage("Delete this message?", "Delete", "YES", "NO",
                async (confirmed)=>
                    {
                        if (confirmed)
                        {
                            await Vm.DeleteOneMessage(message);
                        }
                    });

        }

        protected override void OnPause()
        {
            base.OnPause();
            GC.Collect();

            // Mirrors OnResume, so a paused activity receives no view-model events and ignores
            // long presses.
            Vm.ChatItemsReceivedCollectionChanged -= Vm_ChatItemsReceivedCollectionChanged;
            Vm.NewChatItemArrived -= NewChatItemReceivedAsync;
            adapter.ItemLongClicked -= MessageLongClicked;
            Vm.StopChatService();
            Vm.StopHub();


        }

        protected override void OnDestroy()
        {
            // Unhooks the adapter from the shared view model before the activity is torn down.
            adapter.Release();
            base.OnDestroy();
        }
        #endregion

        /// <summary>
        /// The view model handles the incoming item and then runs the callback, which only reorders
        /// contacts and scrolls.
        /// </summary>
        public async void NewChatItemReceivedAsync(Common.Models.ChatItem chatItem, string imagePath)
        {
            Vm.NewChatItemReceivedAsync(chatItem, imagePath, addedItem =>
                {
                    // This lookup runs after the item has been handled, and the event is logged
                    // when the sender is not among the contacts.
                    if (Vm.Contacts.FirstOrDefault(c => c.Id == chatItem.ContactId) == null)
                    {
                        FlurryAgent.LogEvent("NEW_CONTACT_AUTOMATICALLY");
                    }

                    var contactVm = Vm.Contacts.FirstOrDefault(c => c.Id == chatItem.ContactId);

                    // Moves the sender to the front. For example, contacts [A, B, C] with a
                    // message from C become [C, A, B], while a sender already at index 0 is left
                    // as is.
                    if(contactVm != null && Vm.Contacts.IndexOf(contactVm) != 0)
                    {
                        Vm.Contacts.Remove(contactVm);
                        Vm.Contacts.Insert(0, contactVm);
                    }

                    // Scrolling is skipped when the restored isPaused value is true.
                    if (!isPaused)
                    {
                        allReceivedRecyclerView.SmoothScrollToPosition(0);
                    }

                });
        }

        /// <summary>
        /// Uses the same empty check as OnResume, so the empty text stays in step with the list
        /// while the activity is resumed.
        /// </summary>
        void Vm_ChatItemsReceivedCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs obj)
        {
            if (Vm.ChatItemsReceivedOnly == null || !Vm.ChatItemsReceivedOnly.Any())
            {
                emptyView.Visibility = ViewStates.Visible;

            }
            else
            {
                emptyView.Visibility = ViewStates.Gone;
            }

        }

    }
}
