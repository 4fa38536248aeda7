/*
 * Binds the shared chat view model's contacts to a RecyclerView, one row per contact showing a
 * first name, a picture, the selection and a new-messages marker. Each row holder subscribes to
 * the contact it shows and repaints itself when that contact's properties change. The adapter
 * turns view model collection changes into insert, remove or full-refresh notifications. A row
 * click loads a contact's chat, or, on the row already selected, opens the contact's info screen;
 * while a filter is on, a click selects the contact in the full list and ends filtering. Release
 * drops the subscriptions.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Common;
using Common.Models;
using Common.ViewModel;
using GalaSoft.MvvmLight;
using Java.IO;
using Org.Json;
using Squareup.Picasso;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.OS;
using System.Diagnostics;
using Android.Content.PM;
using Android.Net;
namespace GalleNix.Droid
{
	public class ContactsCustomAdapter : RecyclerView.Adapter, IFilterable
	{
		/// <summary>
		/// Caches the row's views once per inflated row; the properties below hand them to the
		/// adapter's bind step.
		/// </summary>
		public class ContactViewHolder : RecyclerView.ViewHolder
		{
			TextView textView;
			ImageView imageView;
			ContactListItem _owner;
			View hasMessagesView;
			LinearLayout contactLayout;

			public TextView TextView
			{
				get { return textView; }
			}

			public ImageView ImageView
			{
				get { return imageView; }
			}

			/// <summary>
			/// Setting a new item moves the PropertyChanged subscription so the holder reacts only
			/// to the contact it currently shows; null leaves it following none.
			/// </summary>
			public ContactListItem Owner
			{
				get { return _owner; }
				set
				{
					// Rebinding to the same contact changes nothing.
					if (_owner != value)
					{
						if (_owner != null)
						{
							_owner.PropertyChanged -= SomethingChangedInContact;
						}
	
						_owner = value;
						if (_owner != null)
						{
							_owner.PropertyChanged += SomethingChangedInContact;
						}

					}
				}
			}

			public View HasMessagesView
			{
				get { return hasMessagesView; }
			}

			public LinearLayout ContactLayout
			{
				get { return contactLayout; }
			}

			public void SomethingChangedInContact(object sender, PropertyChangedEventArgs e)
			{
				var sentFromContact = sender as ContactListItem;
				// Each branch reacts to one property name and uses the same colours as
				// OnBindViewHolder: a selected row gets an accent background with black text,
				// otherwise a transparent background with accent text.
				if (e.PropertyName == "IsSelected")
				{
					if (sentFromContact.IsSelected == true)
					{
						Log.Debug("contactItem", sentFromContact.Email + " selected");
						ContactLayout.SetBackgroundColor(Application.Context.Resources.GetColor(Resource.Color.accent));
						TextView.SetTextColor(Color.Black);
					}
					else
					{
						ContactLayout.SetBackgroundColor(Color.Transparent);
						TextView.SetTextColor(Application.Context.Resources.GetColor(Resource.Color.accent));

					}
				}
				if (e.PropertyName == "HasNewMessages")
				{
					if (sentFromContact.HasNewMessages == true)
					{
						HasMessagesView.SetBackgroundColor(Application.Context.Resources.GetColor(Resource.Color.accent));
					}
					else
					{
						HasMessagesView.SetBackgroundColor(Color.Transparent);
					}
				}
				if(e.PropertyName== "ImagePath")
				{
					// An item without an image path loads no file, and the generic user image
					// serves both as placeholder and on error.
					var imagePath = sentFromContact.ImagePath == null ? null : new File(sentFromContact.ImagePath);
					Picasso.With(imageView.Context)
					   .Load(imagePath)
					   .Fit()
					   .CenterCrop()
					   .Placeholder(Resource.Drawable.genericUser)
					   .Error(Resource.Drawable.genericUser)
					   .Into(imageView);
				}
				if(e.PropertyName== "Name")
				{
					textView.Text = GetFirstName(sentFromContact.Name);
				}
			}

			/// <summary>
			/// Returns the text before the first space, so "Ann Marie Lee" gives "Ann"; null, empty
			/// and single-word names come back unchanged.
			/// </summary>
			string GetFirstName(string fullName)
			{
				if (!string.IsNullOrEmpty(fullName) && fullName.Contains(" "))
				{
					return fullName.Substring(0, fullName.IndexOf(" "));
				}
				return fullName;
			}


			public ContactViewHolder(View v, Action<int> OnClickAction)
				: base(v)
			{
				v.Clickable = true;

				textView = (TextView)v.FindViewById(Resource.Id.contactNameTextView);

				imageView = (ImageView)v.FindViewById(Resource.Id.contactImage);
				contactLayout = (LinearLayout)v.FindViewById(Resource.Id.contactLayout);
				hasMessagesView = v.FindViewById(Resource.Id.hasMessagesView);
				// The click reports the holder's adapter position as read at click time, so it
				// stays correct after rows move.
				v.Click += (sender, e) => OnClickAction(this.AdapterPosition);
			}
		}




		public const string TAG = "CustomAdapter";
		RecyclerView _recyclerView;
		private Filter _filter;
		public ChatViewModel Vm
		{
			get
			{
				// Read from the app-wide locator on every access rather than stored.
				return App.Locator.Chat;
			}
		}
		/// <summary>
		/// Raised after a click while filtering, with the clicked contact's index in the full
		/// contact list.
		/// </summary>
		public event Action<int> FilterForceCleared;

		public bool FilterTurnedOn
		{
			get;
			set;
		}

		/// <summary>
		/// Starts as the view model's own contact collection. ItemCount, binding and clicks all
		/// index into this collection.
		/// </summary>
		public ObservableCollection<ContactListItem> FilteredContacts
		{
			get;
			set;
		}

		Context context;
		/// <summary>
		/// Every holder created is kept here so Release can unhook each one from its contact.
		/// </summary>
		readonly List<ContactViewHolder> holders = new List<ContactViewHolder>();

		public ContactsCustomAdapter(Context context)
		{
			// Subscribed until Release, which the owning screen calls when it is destroyed.
			Vm.ContactsCollectionChanged += ContactsCollectionChanged;
			FilteredContacts = Vm.Contacts;
			this.context = context;
		}

		/// <summary>
		/// Stops following the view model and, row by row, its items, so the shared view model no
		/// longer keeps this adapter, its rows and its context.
		/// </summary>
		public void Release()
		{
			Vm.ContactsCollectionChanged -= ContactsCollectionChanged;
			foreach (var holder in holders)
			{
				holder.Owner = null;
			}
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup viewGroup, int viewType)
		{
			var holder = new ContactViewHolder(LayoutInflater.From(viewGroup.Context).Inflate(Resource.Layout.contact, viewGroup, false), ContactItemClicked);
			holders.Add(holder);
			return holder;
		}

		public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
		{
			var holder = viewHolder as ContactViewHolder;
			holder.TextView.Text = GetFirstName(FilteredContacts[position].Name);

			// If the recycled row still shows a loaded bitmap, its pending Picasso request is
			// cancelled and the image cleared before the new load. The using block disposes the
			// managed wrapper.
			using (var bmpD = holder.ImageView.Drawable as BitmapDrawable)
			{
				if (bmpD != null)
				{
					Picasso.With(context).CancelRequest(holder.ImageView);
					holder.ImageView.SetImageDrawable(null);
				}
			}

			using (var imagePath = FilteredContacts[position].ImagePath == null ? null : new File(FilteredContacts[position].ImagePath))
			{
				Picasso.With(context)
					   .Load(imagePath)
					   .Fit()
					   .CenterCrop()
					   .Placeholder(Resource.Drawable.genericUser)
					   .Error(Resource.Drawable.genericUser)
					   .Into(holder.ImageView);
			}

			// While filtering, rows are drawn neutral and follow no contact, so property changes are
			// not reflected.
			if (FilterTurnedOn == false)
			{
				// Paints the current selection and message state directly, because the holder
				// hears only later changes once Owner is set below.
				if (FilteredContacts[position].IsSelected == true)
				{
					holder.ContactLayout.SetBackgroundColor(Application.Context.Resources.GetColor(Resource.Color.accent));
					holder.TextView.SetTextColor(Color.Black);
				}
				else
				{
					holder.ContactLayout.SetBackgroundColor(Color.Transparent);
					holder.TextView.SetTextColor(Application.Context.Resources.GetColor(Resource.Color.accent));
				}
				if (FilteredContacts[position].HasNewMessages == true)
				{
					holder.HasMessagesView.SetBackgroundColor(Application.Context.Resources.GetColor(Resource.Color.accent));
				}
				else
				{
					holder.HasMessagesView.SetBackgroundColor(Color.Transparent);
				}
				holder.Owner = FilteredContacts[position];
			}
			else
			{
				holder.ContactLayout.SetBackgroundColor(Color.Transparent);
				holder.TextView.SetTextColor(Application.Context.Resources.GetColor(Resource.Color.accent));
				holder.HasMessagesView.SetBackgroundColor(Color.Transparent);
				holder.Owner = null;
			}
		}


		public async void ContactItemClicked(int position)
		{
			if (FilterTurnedOn == false)
			{
				// SingleOrDefault throws if more than one contact is selected, so at most one may
				// be marked selected at a time.
				var currentSelected = FilteredContacts.SingleOrDefault(c => c.IsSelected == true);
				int prevIndex = FilteredContacts.IndexOf(currentSelected);
				// With nothing selected, or with another contact selected (compared by email), the
				// clicked contact's chat is loaded. A click on the row already selected opens the
				// contact info screen with its email and name.
				if (currentSelected == null)
				{
					await Vm.ReadChatItemsAsync(FilteredContacts[position]);
				}

				else if (currentSelected.Email != FilteredContacts[position].Email)
				{
					await Vm.ReadChatItemsAsync(FilteredContacts[position]);
				}

				else if (prevIndex == position)
				{
					var intent = new Intent(context, typeof(ContactInfoActivity));
					intent.PutExtra("contactId", currentSelected.Email);
					intent.PutExtra("contactName", currentSelected.Name);
					context.StartActivity(intent);
				}
			}
			else
			{
				// While filtering, the selection is set on the full list, matched by email,
				// because filtered positions need not match full-list positions.
				var previousSelected = Vm.Contacts.SingleOrDefault(c => c.IsSelected == true);
				if (previousSelected != null)
					previousSelected.IsSelected = false;
				Vm.Contacts.FirstOrDefault(c => c.Email == FilteredContacts[position].Email).IsSelected = true;
				await Vm.ReadChatItemsAsync(FilteredContacts[position]);

				// Filtering is turned off only when a listener exists. The listener gets the newly
				// selected contact's full-list index; for example, it gets 7 when filtered row 0
				// is the eighth contact.
				if (FilterForceCleared != null)
				{
					var indexToReturn = Vm.Contacts.IndexOf(Vm.Contacts.FirstOrDefault(c => c.IsSelected == true));
					FilterTurnedOn = false;

					FilterForceCleared(indexToReturn);
				}
			}
		}

		// This is called when a RecyclerView object is attached to the RecyclerView
		public override void OnAttachedToRecyclerView(RecyclerView recyclerView)
		{
			_recyclerView = recyclerView;
			base.OnAttachedToRecyclerView(recyclerView);
		}

		public override int ItemCount
		{
			get
			{
				return FilteredContacts.Count;
			}

		}

		string GetFirstName(string fullName)
		{
			if (!string.IsNullOrEmpty(fullName) && fullName.Contains(" "))
			{
				return fullName.Substring(0, fullName.IndexOf(" "));
			}
			return fullName;
		}

		private void ContactsCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// While filtering, view model changes are not forwarded; the row count then follows
			// FilteredContacts.
			if (!FilterTurnedOn)
			{
				// An add becomes a ranged insert at the new index, a removal becomes one removed
				// row at the old index, and any other action (replace, move, reset) becomes a full
				// refresh.
				if (e.Action == NotifyCollectionChangedAction.Add)
					NotifyItemRangeInserted(e.NewStartingIndex, e.NewItems.Count);
				else if (e.Action == NotifyCollectionChangedAction.Remove)
					NotifyItemRemoved(e.OldStartingIndex);
				else
					NotifyDataSetChanged();
			}

		}

		public Filter Filter
		{
			get
			{
				// Created on first use with this adapter passed to it, then reused.
				if (_filter == null)
				{
					_filter = new CustomFilter(this);
				}
				return _filter;
			}
		}
	}
}
