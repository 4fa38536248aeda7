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

			// Subscribed until Release, which the owning screen calls when it is destroyed.
			Vm.ContactsCollectionChanged += ContactsCollectionChanged;
		}

		/// <summary>
		/// Stops following the view model, so the shared view model no longer keeps this adapter
		/// and its context.
		/// </summary>
		public void Release()
		{
			Vm.ContactsCollectionChanged -= ContactsCollectionChanged;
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
			// A tap while a layout is pending has no position (-1) and is ignored.
			if (position < 0)
			{
				return;
			}
			// The contact is read when the row is tapped, so a list change before the user confirms
			// does not change which contact is unblocked. It is still needed after unblocking, which
			// may remove it from BlockedContacts, to add to Chat.Contacts.
			var contact = Vm.BlockedContacts[position];
			await ServiceLocator.Current.GetInstance<IDialogService>().ShowMessage("Unblock\n" + Vm.BlockedContacts[position].Name + "\n" + Vm.BlockedContacts[position].Email + "?", "Unblock", _resources.GetString("Yes"), _resources.GetString("No"), async confirmed =>
			{
				if (confirmed)
				{
					if (await Vm.UnblockContact(contact))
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
