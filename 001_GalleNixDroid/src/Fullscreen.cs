/*
 * Shows the chat view model's items full screen in landscape, in a horizontal, reversed
 * RecyclerView filled by a MessagesCustomAdapter. While the activity is resumed it follows the
 * view model's new-item and collection-change events, and when a network is connected it starts
 * the chat service and the hub. OnPause removes both handlers and stops the service and the hub.
 * An empty-state text is shown whenever ChatItems is null or empty, and a new item moves its
 * sender to the top of Contacts and scrolls the list when the sender is the selected contact.
 */
namespace GalleNix.Droid
{
	using Android.App;
	using Android.Content.PM;
	using Android.Net;
	using Android.OS;
	using Android.Support.V7.Widget;
	using Android.Views;
	using Android.Widget;
	using GalleNix.Droid.Helpers;
	using Common.Services.Interfaces;
	using Common.ViewModel;
	using Flurry.Analytics;
	using CommonServiceLocator;
	using System;
	using System.Collections.Specialized;
	using System.Linq;

	[Activity(Label = "Fullscreen", ParentActivity = typeof(ChatActivity), Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Landscape)]
	public class Fullscreen : ActivityBaseEx
	{
		private RecyclerView fullScreenRecyclerView;
		private MessagesCustomAdapter adapter;
		private TextView emptyView;
		private IAccountService _accountService;

		public ChatViewModel Vm
		{
			get
			{
				return App.Locator.Chat;
			}
		}

		public Fullscreen()
			 : base()
		{
			_accountService = ServiceLocator.Current.GetInstance<IAccountService>();
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.fullscreen);

			Window.DecorView.SystemUiVisibility = StatusBarVisibility.Hidden;
			Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

			fullScreenRecyclerView = FindViewById<RecyclerView>(Resource.Id.full_screen_recyclerview);
			fullScreenRecyclerView.HasFixedSize = true;
			fullScreenRecyclerView.SetItemAnimator(new DefaultItemAnimator());
			LinearLayoutManager manager = new LinearLayoutManager(this, LinearLayoutManager.Horizontal, true);		//True - reverse layout
			fullScreenRecyclerView.SetLayoutManager(manager);
			adapter = new MessagesCustomAdapter(this, true);
			fullScreenRecyclerView.SetAdapter(adapter);

			emptyView = FindViewById<TextView>(Resource.Id.empty_textview);
		}

		protected async override void OnStart()
		{
			base.OnStart();

			Flurry.Analytics.FlurryAgent.LogEvent("FULLSCREEN");
		}

		protected async override void OnResume()
		{
			base.OnResume();

			// Checked on resume because collection changes that happen while the activity is
			// paused are not observed.
			if (Vm.ChatItems == null || !Vm.ChatItems.Any())
			{
				emptyView.Visibility = ViewStates.Visible;
			}
			else
			{
				emptyView.Visibility = ViewStates.Gone;
			}

			// Subscribing here and unsubscribing in OnPause keeps exactly one handler of each
			// while the activity is in the foreground.
			Vm.NewChatItemArrived += NewChatItemReceivedAsync;
			Vm.ChatItemsCollectionChanged += Vm_ChatItemsCollectionChanged;

			// Network state	
			ConnectivityManager connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
			var info = connectivityManager.ActiveNetworkInfo;

			// With no active network, neither the service nor the hub is started here, though
			// OnPause stops them anyway.
			if (info != null && info.IsConnected)
			{
				// Start service and attempt to esablish signalR connection if not connected yet
				Vm.StartChatServiceAsync();
				await Vm.StartHub();
			}
		}

		protected override void OnPause()
		{
			base.OnPause();

			// Force garbage collector
			GC.Collect();

			Vm.ChatItemsCollectionChanged -= Vm_ChatItemsCollectionChanged;

			Vm.NewChatItemArrived -= NewChatItemReceivedAsync;
			Vm.StopChatService();
			Vm.StopHub();
		}

		protected override void OnDestroy()
		{
			adapter.Release();
			base.OnDestroy();
		}

		public async void NewChatItemReceivedAsync(Common.Models.ChatItem chatItem, string imagePath)
		{
			Vm.NewChatItemReceivedAsync(chatItem, imagePath, addedItem =>
			{
				// Analytics. If not found from contacts, sender does not exist in current contact list
				if (Vm.Contacts.FirstOrDefault(c => c.Id == chatItem.ContactId) == null)
				{
					FlurryAgent.LogEvent("NEW_CONTACT_AUTOMATICALLY");
				}

				var contact = Vm.Contacts.FirstOrDefault(c => c.Id == chatItem.ContactId);
				if (contact != null)
				{
					// If updatable contact is not first in the list, move it to the top.
					if (Vm.Contacts.IndexOf(contact) != 0)
					{
						Vm.Contacts.Remove(contact);
						Vm.Contacts.Insert(0, contact);
					}
				}

				//Is this message from current opened contact => scroll to end
				if (Vm.SelectedContact != null && chatItem.ContactId == Vm.SelectedContact.Id)
				{
					// With the reversed layout, position 0 sits at the starting end of the row,
					// which is the right edge in a left-to-right layout.
					fullScreenRecyclerView.SmoothScrollToPosition(0);
				}
			});
		}

		private void Vm_ChatItemsCollectionChanged(NotifyCollectionChangedEventArgs obj)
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
	}
}
