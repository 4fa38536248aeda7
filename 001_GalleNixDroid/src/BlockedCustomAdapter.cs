namespace GalleNix.Droid
{
	using System;
	using System.Collections.Specialized;
	using System.Linq;
	using Android.Support.V7.Widget;
	using Android.Views;
	using Android.Widget;
	using Common.Models;
	using Common.Services.Interfaces;
	using Common.ViewModel;
	using GalaSoft.MvvmLight.Views;
	using CommonServiceLocator;
	using Squareup.Picasso;
	using Java.IO;

	/// <summary>
	/// Adapter for the blocked-contacts list; it reads its rows straight from the shared
	/// BlockedContacts view model and follows that model's collection events.
	/// </summary>
	public class BlockedCustomAdapter : RecyclerView.Adapter
	{
		private Android.Content.Context _context;

		private IResources _resources;

		public BlockedCustomAdapter(Android.Content.Context context)
		{
			_context = context;
			_resources = ServiceLocator.Current.GetInstance<IResources>();

			// The subscription is never removed here, so the view model keeps this adapter alive
			// for as long as the view model itself lives.
			Vm.ContactsCollectionChanged += ContactsCollectionChanged;
		}

		public BlockedContactViewModel Vm
		{
			get
			{
				return App.Locator.BlockedContacts;
			}
		}

		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			var vh = holder as BlockedContactsViewHolder;

			vh.NameTextView.SetText(Vm.BlockedContacts[position].Name, TextView.BufferType.Normal);
			vh.EmailTextView.SetText(Vm.BlockedContacts[position].Email, TextView.BufferType.Normal);

			var imageView = vh.ImageView;
			// A null path gives Picasso a null file, so the placeholder image is shown instead of
			// the contact's picture.
			var file = Vm.BlockedContacts[position].ImagePath == null ? null : new File(Vm.BlockedContacts[position].ImagePath);
			Picasso.With(imageView.Context).Load(file).Fit().CenterCrop().Placeholder(Resource.Drawable.queue_placeholder).Error(Resource.Drawable.queue_placeholder).Into(imageView);
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			return new BlockedContactsViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.blocked_row_item, parent, false), BlockedItemClicked);
		}

		public override int ItemCount
		{
			get
			{
				return Vm.BlockedContacts.Count;
			}
		}

		public async void BlockedItemClicked(int position)
		{
			// The position is captured when the row is tapped; if the list changes before the user
			// confirms, the same index may point at another contact.
			await ServiceLocator.Current.GetInstance<IDialogService>().ShowMessage("Unblock\n" + Vm.BlockedContacts[position].Name + "\n" + Vm.BlockedContacts[position].Email + "?", "Unblock", _resources.GetString("Yes"), _resources.GetString("No"), async confirmed =>
			{
				if (confirmed)
				{
					// The contact is read before unblocking, because unblocking may remove it from
					// BlockedContacts, and it is still needed after that to add to Chat.Contacts.
					var contact = Vm.BlockedContacts[position];
					if (await Vm.UnblockContact(Vm.BlockedContacts[position]))
					{
						App.Locator.Chat.Contacts.Add(contact);
					}
				}
			});

		}

		public class BlockedContactsViewHolder : RecyclerView.ViewHolder
		{
			private TextView nameTextView;
			private TextView emailTextView;
			private ImageView imageView;

			public BlockedContactsViewHolder(View v, Action<int> ClickListener)
				 : base(v)
			{
				v.Clickable = true;
				nameTextView = (TextView)v.FindViewById(Resource.Id.nameActual);
				emailTextView = (TextView)v.FindViewById(Resource.Id.email);
				imageView = (ImageView)v.FindViewById(Resource.Id.imageViewComment);

				// AdapterPosition is read at click time, not at bind time, so a tap uses the row's
				// current index after inserts or removals.
				v.Click += (sender, e) => ClickListener(base.AdapterPosition);
			}

			public TextView NameTextView { get { return nameTextView; } }
			public TextView EmailTextView { get { return emailTextView; } }
			public ImageView ImageView { get { return imageView; } }
		}

		private void ContactsCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				// Targeted notifications keep the item animations; any other action, such as
				// Reset, Move or Replace, redraws the whole list.
				NotifyItemRangeInserted(e.NewStartingIndex, e.NewItems.Count);
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				NotifyItemRemoved(e.OldStartingIndex);
			}
			else
			{
				NotifyDataSetChanged();
			}
		}
	}
}
