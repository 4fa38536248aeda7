/*
 * Hosts the main chat screen: a contacts list fragment, a horizontal strip of messages for the
 * selected contact, and a smileys fragment whose items can be dragged onto that strip to send
 * them. The lifecycle methods tie it to a shared ChatViewModel. OnResume subscribes to its events
 * and starts the chat service and hub when a network is up, and OnPause undoes both, so the
 * subscriptions stay paired. OnStart binds to GcmService and, when the launching intent carries
 * request code 999, waits for that binding, clears the service and opens the sender's chat;
 * OnNewIntent does the same for intents that reach the running screen. It also checks in-app
 * purchases of the smiley set, imports device contacts behind a cancellable progress view, swaps
 * the toolbar between its normal and search forms, and carries out the options menu actions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Linq;

using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.InputMethods;
using Android.Widget;
using Gcm;
using Gcm.Client;
using PCLStorage;
using Android.Text;
using Android.Support.V7.Widget;

using Common.ViewModel;
using Common.Services.Interfaces;

using Common;
using Common.Models;
using CommonServiceLocator;
using Flurry.Analytics;
using Xamarin.InAppBilling;
using Android.Views;
using Android.Provider;
using GalleNix.Droid.Helpers;
using com.rengwuxian.materialedittext;

namespace GalleNix.Droid
{
    /// <summary>
    /// The activity handles screen size and orientation changes itself in OnConfigurationChanged
    /// instead of being recreated. It resizes for the soft keyboard, which LayoutListener relies on
    /// to notice the keyboard. As SingleTask it keeps one instance, so later launches arrive
    /// through OnNewIntent.
    /// </summary>
    [Activity(Label = "My email friends",
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation,  
        WindowSoftInputMode = SoftInput.AdjustResize, LaunchMode = LaunchMode.SingleTask, Theme = "@style/Theme.Norririx")]
    public class ChatActivity : ActivityBaseEx
    {
        IAccountService _accountService;       
        IResources _resources;
        /// <summary>
        /// Exists only while AddDeviceContacts runs. The progress stop button cancels through it
        /// and does nothing while it is null.
        /// </summary>
        private CancellationTokenSource _importContactsCTS = null;

        /// <summary>
        /// True while the search toolbar is in place. ChooseToolbar flips it, OnBackPressed uses it
        /// to close search before leaving, and OnCreateOptionsMenu inflates no menu while it is
        /// set.
        /// </summary>
        private bool searchShown = false;
        private View mainParentView;
        private Android.Support.V7.Widget.Toolbar toolbar;
        private TextView emptyView;
        private TextView selectedContactEmail;
        private LinearLayout arrowView;
        private LinearLayout progressView;
        private ProgressBar circularProgressBar;
        private Button progressStopBtn;
        private ISettingsService _settingsService;

        /// <summary>
        /// Binder and IsBound have public setters and are not assigned in this class. OnStart and
        /// OnNewIntent read Binder only after the GCM connection's Connected task completes, and
        /// OnStop unbinds only while IsBound is true.
        /// </summary>
        public GcmService.GcmServiceBinder Binder { get; set; }
        public bool IsBound { get; set; }
        /// <summary>
        /// Set once a purchase of the smiley set is found at startup or completes later, and only
        /// if the smileys container held an IBuyable fragment to unlock.
        /// </summary>
        public bool IsPurchased { get; set; }
        /// <summary>
        /// All three fragments are created in OnCreate, but only SmileysFrag is placed in a
        /// container there; the other two are only exposed through these properties.
        /// </summary>
        public ImagesFragment ImagesFrag { get; private set; }
        public ImagesFragment SmileysFrag { get; private set; }
        public ChatFragment ChatFrag { get; private set; }            

        /// <summary>
        /// App.Init is called before the account, resource-string and settings services are fetched
        /// from ServiceLocator. Views are not touched here because the constructor runs before
        /// OnCreate.
        /// </summary>
        public ChatActivity()
            : base()
        {
            App.Init();
            _accountService = ServiceLocator.Current.GetInstance<IAccountService>();            
            _resources = ServiceLocator.Current.GetInstance<IResources>();
            _settingsService = ServiceLocator.Current.GetInstance<ISettingsService>();
        }

        /// <summary>
        /// Not cached: each access goes through App.Locator.Chat, so the activity always uses
        /// whatever chat view model the locator returns at that moment.
        /// </summary>
        public ChatViewModel Vm { get { return App.Locator.Chat; } }

        /// <summary>
        /// Holds the binding made in OnCreate, which calls SetEmailBinding whenever
        /// Vm.SelectedContact changes.
        /// </summary>
        GalaSoft.MvvmLight.Helpers.Binding emailBinding;

        public InAppBillingServiceConnection serviceConnection { get; set; }

        /// <summary>
        /// Detects the soft keyboard by layout height. With AdjustResize the main view shrinks when
        /// the keyboard opens, so the gap between the root view's height and mainParentView's
        /// height grows.
        /// </summary>
        class LayoutListener: Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
        {
            ChatActivity parent;

            public LayoutListener(ChatActivity parent){
                this.parent = parent;
            }

            public void OnGlobalLayout()
            {
                // For example, a 1920 px root with an 1100 px main view gives a difference of 820,
                // which counts as open; equal heights give 0, which counts as closed.
                int heightDiff = parent.mainParentView.RootView.Height - parent.mainParentView.Height;
            
                // The cast yields null unless the fragment in container_smileys is a ChatFragment,
                // and in that case the listener does nothing.
                var frag = parent.FragmentManager.FindFragmentById(Resource.Id.container_smileys) as ChatFragment;

                bool isPortrait = (parent.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait);

                if (frag != null)
                {
                    // The 100 threshold is in raw pixels, not dp, and the orientation is passed
                    // along so the fragment can lay itself out for either case.
                    if (heightDiff > 100)
	                {          
                        frag.OnKeyboardOpen(isPortrait);               
	                }
	                else
	                {                    
                        frag.OnKeyboardClosed(isPortrait);                    
	                }   
                }
                
            }
        }

        
        private ContactsRecyclerViewFragment crvfrag;
        private MessagesCustomAdapter itemsadapter;
        GcmServiceConnection gcmServiceConnection;

        /// <summary>
        /// Connects to the in-app billing service. The purchase check runs only when OnConnected
        /// fires, not at this call.
        /// </summary>
        void InitIABService()
        {
            serviceConnection = new InAppBillingServiceConnection(this, App.GetLicenseKey());
            serviceConnection.OnConnected += async () => {                

                var purchases = serviceConnection.BillingHandler.GetPurchases(ItemType.Product);                
                if (purchases != null)
                {
                    // Product ids are compared ignoring case, and only the first matching purchase
                    // is examined. A purchase in any state other than Purchased leaves the
                    // fragment locked.
                    var p = purchases.FirstOrDefault(a => a.ProductId.Equals("idsmileyset001", StringComparison.InvariantCultureIgnoreCase));
                    if (p != null && p.PurchaseState == PurchaseState.Purchased)
                    {
                        var fr = FragmentManager.FindFragmentById(Resource.Id.container_smileys) as IBuyable;
                        if (fr != null)
                        {
                            fr.Bought();
                            IsPurchased = true;
                        }
                                
                    }
                }
            };
            serviceConnection.Connect();                                    
        }

        /// <summary>
        /// Does nothing unless billing is connected. The purchase result comes back through
        /// OnActivityResult, which hands every result to BillingHandler.HandleActivityResult; that
        /// in turn raises OnProductPurchased.
        /// </summary>
        public void BuyIA()
        {
            if (serviceConnection != null && serviceConnection.Connected)
            {
                serviceConnection.BillingHandler.OnProductPurchased += ServiceConnection_BillingHandler_OnProductPurchased;     
                serviceConnection.BillingHandler.BuyProduct("idsmileyset001", ItemType.Product, string.Empty);                       
            }
        }

        /// <summary>
        /// Unlocks the smileys fragment the same way as the startup purchase check. None of the
        /// arguments are read.
        /// </summary>
        void ServiceConnection_BillingHandler_OnProductPurchased(int response, Purchase purchase, string purchaseData, string purchaseSignature)
        {
            var fr = FragmentManager.FindFragmentById(Resource.Id.container_smileys) as IBuyable;
            if (fr != null)
            {
                fr.Bought();                
                IsPurchased = true;
            }            
        }                

        /// <summary>
        /// Builds the screen in order: layout, the optional registration arrow, billing, import
        /// progress controls, toolbar, contact list hooks, keyboard listener, fragments, message
        /// strip, the selected-contact binding and GCM registration. Every FindViewById must come
        /// after SetContentView. The contact list hooks expect the crvview fragment and its adapter
        /// to exist by this point.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.activity_chat);

            if (Android.OS.Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            }

            Bundle extras = Intent.Extras;            
            if (extras != null)
            {
                // A "parameter" extra of "registration" shows an arrow; tapping it hides the arrow
                // and offers to import the device contacts. Any other value, or no extras at all,
                // skips this.
                string strLaunchMode = extras.GetString("parameter");
                switch (strLaunchMode)
                {                    
                    case "registration":
                        arrowView = FindViewById<LinearLayout>(Resource.Id.arrowView);
                        arrowView.Visibility = ViewStates.Visible;
                        arrowView.Click += async (sender, args) => {
                            arrowView.Visibility = ViewStates.Gone;

                            LoadDeviceContactsIfNeeded();
                        };

                        break;                    
                }
            }

            InitIABService();


            progressView = FindViewById<LinearLayout>(Resource.Id.circularImportProgress);                
            circularProgressBar = FindViewById<ProgressBar>(Resource.Id.circularProgressBar);
            progressStopBtn = FindViewById<Button>(Resource.Id.progressStopBtn);
            // Cancels the token shared by the device contact read and Vm.AddContactsAsync.
            // AddDeviceContacts then ends through its catch and finally blocks, with no success
            // dialog.
            progressStopBtn.Click += (sender, args) => {
                if (_importContactsCTS != null)
                {
                    _importContactsCTS.Cancel();
                }
            };

            emptyView = FindViewById<TextView>(Resource.Id.listview_empty);
    
            mainParentView = FindViewById(Resource.Id.mainParentView);
            

            selectedContactEmail = FindViewById<TextView>(Resource.Id.selectedContactEmail);

            toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            var display = Resources.DisplayMetrics;
            // The smallest width in dp separates tablets from phones. A 1200x1920 px screen at
            // density 2 gives min(600, 960) = 600, so the toolbar stays in landscape; at density 3
            // it gives 400 and landscape hides it.
            int smallestWidth = Math.Min(ConvertPixelsToDp(display.WidthPixels), ConvertPixelsToDp(display.HeightPixels));
            bool isPortrait = (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait);
            // The toolbar shows in portrait on every device, and in landscape only when the
            // smallest width is 600 dp or more. OnConfigurationChanged applies the same rule on
            // rotation.
            if (isPortrait || (!isPortrait && smallestWidth >= 600))
            {
                toolbar.Visibility = ViewStates.Visible;
                SetSupportActionBar(toolbar);
                SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_list_white_small);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            }
            else
            {
                toolbar.Visibility = ViewStates.Gone;

            }                        

            // The contact adapter reports a forced filter clear, which toggles the toolbar through
            // ChooseToolbar. Its CustomFilter reports a reset, which scrolls back to the selected
            // contact.
            crvfrag = FragmentManager.FindFragmentById<ContactsRecyclerViewFragment>(Resource.Id.crvview);
            var adapter = crvfrag.adapter;                                                
            adapter.FilterForceCleared += ContactsAdapter_FilterForceCleared;
            ((adapter.Filter) as CustomFilter).FilterResetted += Filter_FilterResetted;

            // Runs on every layout pass of the view tree, so each keyboard open or close reaches
            // the fragment in container_smileys.
            mainParentView.ViewTreeObserver.AddOnGlobalLayoutListener(new LayoutListener(this));


            // Only SmileysFrag goes into a container below.
            SmileysFrag = new ImagesFragment(ImagesMode.Smileys);
            ImagesFrag = new ImagesFragment(ImagesMode.Images);
            ChatFrag = new ChatFragment(); 

            var trans = FragmentManager.BeginTransaction();
            trans.Replace(Resource.Id.container_smileys, SmileysFrag);            
            trans.Commit();
                       


            var cdrrv = FindViewById<Android.Support.V7.Widget.RecyclerView>(Resource.Id.CDRecyclerView);
            cdrrv.HasFixedSize = true;
            // Plug the horizontal layout manager:           
            cdrrv.SetItemAnimator(new DefaultItemAnimator());
            // Horizontal and reversed (third argument true), so adapter position 0 is drawn at the
            // right end. OnDrag and NewChatItemReceivedAsync both scroll to position 0 after an
            // item is added.
            var hlayout = new LinearLayoutManager(this, LinearLayoutManager.Horizontal, true);                        
            cdrrv.SetLayoutManager(hlayout);
            // Drops onto the strip are handled by OnDrag, which sends the dropped smiley or image
            // to the selected contact.
            cdrrv.Drag += OnDrag;             
            // Plug the adapter into the RecyclerView:
            itemsadapter = new MessagesCustomAdapter(this, false);
            cdrrv.SetAdapter(itemsadapter);          
            

            // SetEmailBinding runs on every SelectedContact change and fills the header text.
            emailBinding = this.SetBinding(() => Vm.SelectedContact).WhenSourceChanges(SetEmailBinding);

            // Registration with GCM comes last, after the whole screen is built.
            RegisterWithGCM();
        }

        /// <summary>
        /// Asks whether to import the phonebook and starts AddDeviceContacts only on Yes; both
        /// answers are logged to Flurry. Exceptions from showing the dialog are caught and ignored,
        /// which leaves the screen as it was.
        /// </summary>
        private async void LoadDeviceContactsIfNeeded()
        {
            try 
            {
                await Dialog.ShowMessage(_resources.GetString("ContactImportText"), "Import", _resources.GetString("Yes"), _resources.GetString("No"), async (confirmed) => {
                    if (confirmed)
                    {
                        FlurryAgent.LogEvent("SIGNUP_IMPORT_YES");
                        await AddDeviceContacts();
                    }
                    else
                    {
                        FlurryAgent.LogEvent("SIGNUP_IMPORT_NO");
                    }
                });               
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Reads the device contacts and adds them through the view model under one cancellation
        /// token, with an indeterminate spinner shown meanwhile. Errors and cancellation are
        /// caught, so completed stays false and the success dialog is skipped. Even so, the finally
        /// block always hides the spinner and disposes and clears the token source.
        /// </summary>
        private async Task AddDeviceContacts()
        {            
            progressView.Visibility = ViewStates.Visible;
            circularProgressBar.Indeterminate = true;
            var deviceContactsSvc = ServiceLocator.Current.GetInstance<IDeviceContactInfoProvider>();
            _importContactsCTS = new CancellationTokenSource();
            bool completed = false;
            try
            {
                var deviceContacts = await deviceContactsSvc.GetDeviceContacts(_importContactsCTS.Token);
                // A read that ignores the token still stops here if Stop was pressed while it ran.
                _importContactsCTS.Token.ThrowIfCancellationRequested();
                // The provider's order is reversed before the contacts are handed to the view
                // model.
                var deviceContactsList = deviceContacts.Reverse().ToList();
                
                await Vm.AddContactsAsync(deviceContactsList, _importContactsCTS.Token);
                completed = true;
            }            
            catch (Exception ex)
            {
                var m = ex.Message;                
            }
            finally
            {
                circularProgressBar.Indeterminate = false;
                progressView.Visibility = ViewStates.Gone;
                _importContactsCTS.Dispose();
                _importContactsCTS = null;
            }

            // Runs even after a failed or cancelled import. If any contacts exist, the first one
            // is selected and its new-message flag cleared before its chat items are read.
            if (Vm.Contacts.Any())
            {
                var firstContact = Vm.Contacts.FirstOrDefault();
                firstContact.IsSelected = true;
                firstContact.HasNewMessages = false;
                await Vm.ReadChatItemsAsync(firstContact);
            }

            if (completed)
            {
                await Dialog.ShowMessage(_resources.GetString("ContactsBulkAdded"), "Imported", _resources.GetString("Ok"), null);                
            }
        }

        /// <summary>
        /// Shows "Name (Email)" for the selected contact, or empty text when there is none, and
        /// scrolls the contact list to that contact. The contact is matched by email. When no
        /// contact shares the email, IndexOf gives -1, and any exception from the lookup or scroll
        /// is ignored.
        /// </summary>
        private void SetEmailBinding()
        {
            
            if (selectedContactEmail != null)
            {                             
                selectedContactEmail.Text = Vm.SelectedContact == null ? string.Empty : string.Format("{0} ({1})", Vm.SelectedContact.Name, Vm.SelectedContact.Email);                

                if (Vm.SelectedContact != null && crvfrag != null)
                {
                    try
                    {
                        
                        var itemposition = Vm.Contacts.IndexOf(Vm.Contacts.FirstOrDefault(c => c.Email == Vm.SelectedContact.Email));
                        crvfrag.recyclerView.SmoothScrollToPosition(itemposition);
                        
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sets the empty view from the current items, then subscribes the three view model events,
        /// which OnPause removes again so they are not added twice. The chat service and hub start
        /// only with an active connection. StartChatServiceAsync is not awaited; StartHub is.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();

            if (Vm.ChatItems == null || !Vm.ChatItems.Any())
            {
                emptyView.Visibility = ViewStates.Visible;
            }
            else
            {
                emptyView.Visibility = ViewStates.Gone;
            }                            

            Vm.ChatItemsCollectionChanged += Vm_ChatItemsCollectionChanged;
            Vm.NewChatItemArrived += NewChatItemReceivedAsync;
            Vm.CommunicationFailed += Vm_CommunicationFailed;

            var networkInfo = ((ConnectivityManager)GetSystemService(Android.Content.Context.ConnectivityService)).ActiveNetworkInfo;
            if (networkInfo != null && networkInfo.IsConnected)
            {                  
                Vm.StartChatServiceAsync();                
                await Vm.StartHub();
            }          
        }

        /// <summary>
        /// Reacts only to AuthenticationFailed. When online, a blocked-contacts request is tried,
        /// and a failure only shows a network message. When offline, the same request runs on the
        /// UI thread, and if it throws the user is logged out: the account is logged out, the view
        /// model cleared, the stored token deleted, the task's activities finished, and
        /// GetStartedActivity started with reason -1.
        /// </summary>
        private async void Vm_CommunicationFailed(CommunicationError error)
        {
            if (error == CommunicationError.AuthenticationFailed)
            {
                var networkInfo = ((ConnectivityManager)GetSystemService(Android.Content.Context.ConnectivityService)).ActiveNetworkInfo;
                if (networkInfo != null && networkInfo.IsConnected)
                {
                    try
                    {
                        var blockedSvc = ServiceLocator.Current.GetInstance<IBlockedContactsService>();
                        await blockedSvc.GetBlockedContactsAsync();

                    }
                    catch (Exception ex)
                    {
                        Dialog.ShowMessage(_resources.GetString("CheckNetwork"), ex.Message, "OK", null);                                                                                               
                    }
                }
                else
                {
                    this.RunOnUiThread(async () =>
                        {
                            try
                            {
                                var blockedSvc = ServiceLocator.Current.GetInstance<IBlockedContactsService>();
                                await blockedSvc.GetBlockedContactsAsync();
                            }
                            catch (Exception)
                            {
                                _accountService.Logout();
                                Vm.Clear();
                                ServiceLocator.Current.GetInstance<ITokenStorage>().DeleteToken();
                                // FinishAffinity closes this activity and those below it in the
                                // task before the start screen opens, so Back cannot return to the
                                // chat.
                                FinishAffinity();
                                var intent = new Intent(this, typeof(GetStartedActivity));
                                intent.PutExtra("reason", -1);                                
                                StartActivity(intent);
                            }
                            
                        });
                }
            }
        }

        /// <summary>
        /// Keeps the empty-state text in step with the item list on each collection change, using
        /// the same test as OnResume.
        /// </summary>
        void Vm_ChatItemsCollectionChanged(NotifyCollectionChangedEventArgs obj)
        {
            if (Vm.ChatItems == null || !Vm.ChatItems.Any())
            {
                emptyView.Visibility = ViewStates.Visible;
            }
            else
            {
                emptyView.Visibility = ViewStates.Gone;
            }  
        }

        /// <summary>
        /// Releases both adapters and disconnects billing when it is connected. The GCM binding is
        /// handled in OnStop instead.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            crvfrag.adapter.Release();
            itemsadapter.Release();
            if (serviceConnection!=null && serviceConnection.Connected)
            {
                serviceConnection.Disconnect();
            }
        }

        /// <summary>
        /// Mirrors OnResume: removes the same three handlers and stops the chat service and hub, so
        /// no view model events reach the screen while it is paused. It also forces a garbage
        /// collection on every pause.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            
            GC.Collect();

            Vm.NewChatItemArrived -= NewChatItemReceivedAsync;
            Vm.ChatItemsCollectionChanged -= Vm_ChatItemsCollectionChanged;
            Vm.CommunicationFailed -= Vm_CommunicationFailed;
            Vm.StopChatService();
            Vm.StopHub();     
        }

        /// <summary>
        /// While search is open, Back restores the normal toolbar instead of leaving the screen.
        /// </summary>
        public override void OnBackPressed()
        {
            if (searchShown)
            {
                ChooseToolbar();
                return;
            }
            base.OnBackPressed();
        }

        /// <summary>
        /// Binds GcmService on every start, matching the unbind in OnStop, and logs a page event.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();   

            FlurryAgent.LogEvent("CHATPAGE");

            gcmServiceConnection = new GcmServiceConnection(this);
            Intent bindingIntent = new Intent(this, typeof(GcmService));
            this.BindService(bindingIntent, gcmServiceConnection, Bind.AutoCreate);

            if (Intent != null && Intent.Extras != null)
            {
                // requestCode defaults to 0 when the extra is absent, so only intents that carry
                // 999 open a chat.
                int requestCode = Intent.Extras.GetInt("requestCode", 0);

                string senderemail = Intent.Extras.GetString("sender");

                if (requestCode == 999)
                {
                    // The binding above completes only after BindService returns, so it is waited
                    // for; the request code is then taken off, so a later start of this screen does
                    // not open the sender's chat again.
                    await gcmServiceConnection.Connected.Task;
                    Intent.PutExtra("requestCode", 0);
                    Binder.GetGcmService().Clear();

                    if (!string.IsNullOrWhiteSpace(senderemail) && crvfrag != null)
                    {
                        // The sender is matched, ignoring case, against the contacts the list
                        // currently shows. A contact hidden by an active search filter is
                        // therefore not found, and no chat opens.
                        var contact = crvfrag.adapter.FilteredContacts.FirstOrDefault(a => a.Email.Equals(senderemail, StringComparison.InvariantCultureIgnoreCase));
                        if (contact != null)
                        {
                            await Vm.ReadChatItemsAsync(contact);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With SingleTask, a new launch of the running screen arrives here. Extras are read from
        /// the incoming intent, while Activity.Intent keeps the earlier one because SetIntent is
        /// not called.
        /// </summary>
        protected override async void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            if (intent.Extras != null)
            {
                int requestCode = intent.Extras.GetInt("requestCode", 0);                

                string senderemail = intent.Extras.GetString("sender");


                if (requestCode == 999)
                {
                    // As in OnStart, the service connection is waited for; a stopped screen is
                    // unbound until it starts again.
                    await gcmServiceConnection.Connected.Task;
                    Binder.GetGcmService().Clear();

                    if (!string.IsNullOrWhiteSpace(senderemail) && crvfrag != null)
                    {
                        // Uses the same case-insensitive lookup among the filtered contacts as
                        // OnStart.
                        var contact = crvfrag.adapter.FilteredContacts.FirstOrDefault(a => a.Email.Equals(senderemail, StringComparison.InvariantCultureIgnoreCase));
                        if (contact != null)
                        {
                            await Vm.ReadChatItemsAsync(contact);
                        }
                    }
                }               
            }
        }

        /// <summary>
        /// Unbinds only while IsBound is true. Clearing the flag keeps a second OnStop from
        /// unbinding again.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();

            if (IsBound)
            {
                UnbindService(gcmServiceConnection);
                IsBound = false;
            }
        }

        /// <summary>
        /// Uses the standard Android scale px = dp × dpi / 160, truncated toward zero. For example,
        /// -108 dp at 480 dpi gives -108 × 3 = -324 px.
        /// </summary>
        public int convertDpToPixels(float dp){
            DisplayMetrics metrics = Resources.DisplayMetrics;
            int px = (int)(dp * ((int)metrics.DensityDpi / 160f));
            return px;
        }

        
        
        /// <summary>
        /// Every result is passed to the billing handler first so purchase flows can finish.
        /// Request 101 is the contact picker started by the pick_email menu item, and a cancelled
        /// pick or an empty result returns early.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            serviceConnection.BillingHandler.HandleActivityResult(requestCode, resultCode, data);
            if (requestCode == 101 && resultCode == Result.Ok)
            {
                if (data == null || data.Data == null)
                {
                    return; 
                }
                // The last segment of the picked URI is used as the _id in the email data table,
                // so the selection matches at most one row.
                string id = data.Data.LastPathSegment;

                using (ICursor cursor = ContentResolver.Query(ContactsContract.CommonDataKinds.Email.ContentUri, null, "_id=?", new String[] { id }, null))
                {
                    if (cursor.MoveToFirst())
                    {
                        // For email rows, Data1 holds the address. Only the first row is added, as
                        // a contact, through the view model.
                        int emailIdx = cursor.GetColumnIndex(ContactsContract.DataColumns.Data1);
                        var emailName = cursor.GetString(emailIdx);
                        await Vm.AddContactAsync(emailName, false, false);

                        FlurryAgent.LogEvent("NEW_CONTACT_MANUALLY");
                    }

                    cursor.Close();
                }
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            Log.Debug("chatActivity", "OnPrepareOptionsMenu");

            return base.OnPrepareOptionsMenu(menu);
        }

        /// <summary>
        /// Applies OnCreate's toolbar rule on rotation. Portrait always brings back the status bar
        /// and toolbar. Landscape under 600 dp smallest width goes full screen and hides the
        /// toolbar, and landscape on wider screens changes nothing. It uses the toolbar field,
        /// which ChooseToolbar keeps current.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) {
            base.OnConfigurationChanged(newConfig);
            if (newConfig.Orientation == Android.Content.Res.Orientation.Portrait) {

                this.Window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible;                
                this.Window.ClearFlags(WindowManagerFlags.Fullscreen);                            
                toolbar.Visibility = ViewStates.Visible;
            }

            if (newConfig.Orientation == Android.Content.Res.Orientation.Landscape) {
            
                var display = Resources.DisplayMetrics;
                int smallestWidth = Math.Min(ConvertPixelsToDp(display.WidthPixels), ConvertPixelsToDp(display.HeightPixels));

                if (smallestWidth < 600)
                {
                    this.Window.DecorView.SystemUiVisibility = StatusBarVisibility.Hidden;
                    this.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);                
                    toolbar.Visibility = ViewStates.Gone;
                }                
            }        
        }

        /// <summary>
        /// Divides by the density scale and truncates; for example, 1080 px at density 2.625 gives
        /// 411 dp.
        /// </summary>
        private int ConvertPixelsToDp(float pixelValue)
        {
            var dp = (int)((pixelValue) / Resources.DisplayMetrics.Density);
            return dp;
        }

        /// <summary>
        /// While search is shown, no menu items are inflated.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            Log.Debug("chatActivity", "OnCreateOptionsMenu");
            if (!searchShown)
            {
                MenuInflater.Inflate(Resource.Menu.menu_main, menu);                        
            }                        
            return base.OnCreateOptionsMenu(menu);
        }


        /// <summary>
        /// Toggles between the normal and search toolbars by replacing the toolbar view in its
        /// parent at the same index and making the new one the support action bar. Both toolbar
        /// layouts must carry the toolbar id, because each call finds the current one by that id.
        /// </summary>
        private void ChooseToolbar()
        {
            Log.Debug("chatActivity", "homePressed");

            var oldToolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            var parent = (ViewGroup)oldToolbar.Parent;

            var index = parent.IndexOfChild(oldToolbar);
            parent.RemoveView(oldToolbar);
            if (!searchShown)
            {//Not search shown
                View newToolbar = LayoutInflater.Inflate(Resource.Layout.toolbar_search , parent, false);
                parent.AddView(newToolbar, index);
                //change toolbar
                oldToolbar  = (Android.Support.V7.Widget.Toolbar) newToolbar;          
                // Typing filters the contact list, and losing focus clears the filter and hides
                // the keyboard. The keyboard is shown right away so typing can start.
                var input = oldToolbar.FindViewById<MaterialEditText>(Resource.Id.input);
                
                input.TextChanged += SearchInput_TextChanged;
                input.RequestFocus();
                ((InputMethodManager)GetSystemService(Context.InputMethodService))
                    .ShowSoftInput(input, ShowFlags.Implicit);
                input.FocusChange += SearchInput_FocusChange;

                SetSupportActionBar(oldToolbar);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetHomeButtonEnabled(true);
            
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                searchShown = true;
            }
            else
            {//Search shown
                // The filter is cleared and the keyboard hidden before the search input is
                // replaced, while the old view still has its window token.
                var input = oldToolbar.FindViewById<MaterialEditText>(Resource.Id.input);
                ResetFilterAndHideKeyboard(input);
                View newToolbar = LayoutInflater.Inflate(Resource.Layout.toolbar, parent, false);
                parent.AddView(newToolbar, index);
                //change toolbar
                oldToolbar = (Android.Support.V7.Widget.Toolbar)newToolbar;

                SetSupportActionBar(oldToolbar);
                SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_list_white_small);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                searchShown = false;
            }                    
            // The field follows the toolbar now shown, for OnConfigurationChanged.
            toolbar = oldToolbar;
        }

        /// <summary>
        /// Home toggles search. Items that return true end handling here; items that break go on to
        /// the base implementation.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    ChooseToolbar();             
                    return true;
                case Resource.Id.action_email:
                    var fm = this.FragmentManager;
                    var cdf = new EmailDialog { Cancelable = false};
                    cdf.Show(fm, "emaildialog");

                    break;
                case Resource.Id.edit_myprofile:
                    StartActivity(typeof(MyProfileActivity));
                    return true;
                case Resource.Id.add_email:
                    // AddDeviceContacts is started without being awaited, so the import runs on
                    // with its own progress view and dialogs.
                    AddDeviceContacts();
                    FlurryAgent.LogEvent("IMPORT_PHONEBOOK_MANUALLY");
                    break;
                case Resource.Id.pick_email:
                    Intent contactPickerIntent =
                            new Intent(Intent.ActionPick, ContactsContract.Contacts.ContentUri);
                    contactPickerIntent.SetType("vnd.android.cursor.dir/email_v2");
                    StartActivityForResult(contactPickerIntent, 101);
                    break;
                case Resource.Id.remove_email:
                    {
                        // WorkingOnIt is set before the confirm dialog and cleared on every path:
                        // no removable contact (none selected, or an Id of 0 or less), a No
                        // answer, or after the removal task ends on the UI context.
                        Vm.WorkingOnIt = true;
                        var currentContact = Vm.Contacts.SingleOrDefault(c => c.IsSelected);
                        if (currentContact!=null && currentContact.Id > 0)
                        {                    
                            Dialog.ShowMessage(_resources.GetString("ConfirmRemoveContact"), _resources.GetString("Confirm"), 
                            _resources.GetString("Yes"), _resources.GetString("No"), async (confirmed) => {
                                if (confirmed)
                                {
                                    await Vm.RemoveSelectedContactAsync().ContinueWith(t => { Vm.WorkingOnIt = false; }, TaskScheduler.FromCurrentSynchronizationContext()); ;
                                }
                                else
                                {
                                    Vm.WorkingOnIt = false;
                                }
                        });
                            
                        }
                        else
                        {
                            Vm.WorkingOnIt = false;
                        }
                    }
                    break;
                case Resource.Id.block_email:
                    // Blocks the first selected contact, passing null when none is selected.
                    Vm.BlockContact(Vm.Contacts.FirstOrDefault(c => c.IsSelected));
                    break;
                case Resource.Id.delete_discussion_email:
                    Dialog.ShowMessage(_resources.GetString("ConfirmDeleteDiscussion"), _resources.GetString("Confirm"),
                            _resources.GetString("Yes"), _resources.GetString("No"), async (confirmed) => {
                                if (confirmed)
                                {
                                    await Vm.DeleteSelectedDiscussionAsync();
                                }
                            });
                    break;

                case Resource.Id.action_settings:
                    StartActivity(typeof(SettingsActivity));
                    return true;

                case Resource.Id.blocked_contacts:
                    StartActivity(typeof(BlockedContactsActivity));
                    return true;
                case Resource.Id.action_all_received:
                    // Not awaited, so AllReceived may open before loading finishes.
                    Vm.ReadChatItemsAllReceivedAsync();
                    StartActivity(typeof(AllReceived));                    
                    return true;
                case Resource.Id.logout:
                    // A full logout removes the stored username, clears the chat and login view
                    // models, logs out the account, and resets the GCM registered flag so
                    // RegisterWithGCM registers again. It then closes the task and opens the start
                    // screen.
                    ServiceLocator.Current.GetInstance<IStorageService>().Remove("username");                    
                    Vm.Clear();
                    ServiceLocator.Current.GetInstance<Common.ViewModel.LoginViewModel>().Clear();      
                    _accountService.Logout();                    
                    GcmClient.SetRegisteredOnServer(this, false);                    
                    FinishAffinity();    
                    var intent = new Intent(this, typeof(GetStartedActivity));
                    StartActivity(intent);
                    FlurryAgent.LogEvent("LOGOUT");
                    return true;
                case Resource.Id.about:                    
                    StartActivity(typeof(AboutActivity));
                    return true;
                case Resource.Id.remove_all_contacts:
                    Vm.WorkingOnIt = true;
                    // Not awaited. The continuation runs on the captured UI context and clears
                    // WorkingOnIt whether the task succeeds or fails.
                    Vm.RemoveAllContactsAsync().ContinueWith(t =>
                         {
                             Vm.WorkingOnIt = false;
                         }, TaskScheduler.FromCurrentSynchronizationContext());
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }
        
        /// <summary>
        /// Uses the same confirm-then-remove flow as the remove_email item, without touching
        /// WorkingOnIt.
        /// </summary>
        private async Task RemoveContactAsync()
        {
            var currentContact = Vm.Contacts.SingleOrDefault(c => c.IsSelected);
            if (currentContact != null && currentContact.Id > 0)
            {
                await Dialog.ShowMessage(_resources.GetString("ConfirmRemoveContact"), _resources.GetString("Confirm"),
                                    _resources.GetString("Yes"), _resources.GetString("No"), async (confirmed) =>
                {
                    if (confirmed)
                    {
                        await Vm.RemoveSelectedContactAsync();
                    }
                });
            }
        }

        void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each change filters the contact list by the whole current text.
            crvfrag.adapter.Filter.InvokeFilter(e.Text.ToString());
           
            
        }

        void SearchInput_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus)
            {
                // Losing focus ends filtering just as closing search does.
                ResetFilterAndHideKeyboard(sender as MaterialEditText);
            }

        }

        /// <summary>
        /// Empty filter text restores the full list, and the given view supplies the window token
        /// needed to hide the keyboard.
        /// </summary>
        private void ResetFilterAndHideKeyboard(View view)
        {
            crvfrag.adapter.Filter.InvokeFilter(string.Empty);
            InputMethodManager imm = (InputMethodManager)GetSystemService(
                            Context.InputMethodService);
            imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
        }        

        public void ClearFilterView(int position){
            // Jumps the contact list to the given position without animation.
            crvfrag.recyclerView.ScrollToPosition(position);
        }

        

        /// <summary>
        /// The int argument is not read.
        /// </summary>
        void ContactsAdapter_FilterForceCleared(int obj)
        {
            ChooseToolbar();
        }

        void Filter_FilterResetted()
        {
            // After a filter reset, the list scrolls to the selected contact; IndexOf gives -1
            // when none is selected.
            var position = Vm.Contacts.IndexOf(Vm.Contacts.FirstOrDefault(c => c.IsSelected));
            crvfrag.recyclerView.ScrollToPosition(position);
        }
        
        public async void NewChatItemReceivedAsync(ChatItem chatItem, string imagePath)
        {
            // The view model handles the incoming item. In the callback, a Flurry event is logged
            // when the item's contact is not in Vm.Contacts, and the message strip scrolls to
            // position 0 when the item belongs to the open chat.
            Vm.NewChatItemReceivedAsync(chatItem, imagePath, (addedItem) =>
                {
                    var currentContact = Vm.Contacts.FirstOrDefault(c => c.Id == chatItem.ContactId);
                    if (currentContact == null)
                    {
                        FlurryAgent.LogEvent("NEW_CONTACT_AUTOMATICALLY");
                    }                   
                    if (Vm.SelectedContact != null && chatItem.ContactId == Vm.SelectedContact.Id)
                    {
                        var recyclerView = FindViewById<Android.Support.V7.Widget.RecyclerView>(Resource.Id.CDRecyclerView);
                        recyclerView.ScrollToPosition(0);
                    }
                });
        }

        private async void OnDrag(object sender, View.DragEventArgs e)
        {
            if (e.Event.Action != DragAction.Drop)
            {
                return;
            }

            var swipedView = sender as Java.Lang.Object;      
            var recyclerView = swipedView.JavaCast<Android.Support.V7.Widget.RecyclerView>();                            
            var currentContact = Vm.Contacts.SingleOrDefault(c => c.IsSelected);
            if (currentContact == null)
            {
                return;
            }
            //below reaction applies only to single contact selected

            Vm.WorkingOnIt = true;
            var clipItem = e.Event.ClipData.GetItemAt(0);
            var dragData = clipItem.Text;
            var picture = new Picture(dragData);                    
            
            if (dragData.Contains("file:///android_asset/"))
            {
                dragData = dragData.Remove(0, "file:///android_asset/".Length);
                var asst = Assets.Open(dragData);
                var ci = await Vm.AddNewChatItemAsync(currentContact, asst, ChatInfoType.Smiley);

                var parameters = new Dictionary<string, string> {{"smiley_id", dragData}};                
                FlurryAgent.LogEvent("SMILEY_SENT", parameters);
            }
            else
            {                
                var m = await Vm.AddNewChatItemAsync(currentContact, picture, ChatInfoType.Image_Queue);
                FlurryAgent.LogEvent("IMAGE_SENT");
            }


            // Shows the newest end of the reversed strip after sending.
            recyclerView.ScrollToPosition(0);
            // With the revolve setting on, the chatview list also scrolls horizontally by -108 dp,
            // which is -216 px at 320 dpi.
            if (_settingsService.GetRevolveSetting())
            {
                var ch = FindViewById<Android.Support.V7.Widget.RecyclerView>(Resource.Id.chatview);
                if (ch != null)
                {
                    int px = convertDpToPixels(-108);
                    ch.SmoothScrollBy(px, 0);
                }
            }
            Vm.WorkingOnIt = false;
        }

        /// <summary>
        /// CheckDevice and CheckManifest verify the GCM setup first. Registration with the sender
        /// ids is requested only when the device is not already marked as registered on the server;
        /// the logout item clears that mark.
        /// </summary>
        void RegisterWithGCM()
        {
            // Check to ensure everything's setup right
            GcmClient.CheckDevice(this);
            GcmClient.CheckManifest(this);

            // Register for push notifications
            if (!GcmClient.IsRegisteredOnServer(this))
            {
                GcmClient.Register(this, GalleNix.Droid.Helpers.GcmBroadcastReceiver.SENDER_IDS);
            }
        }
            
    }
}
