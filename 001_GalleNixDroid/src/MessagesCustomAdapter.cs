/*
 * Shows the shared chat view model's items in a RecyclerView. It picks one of four row layouts by
 * whether an item is text or image and whether the current user created it. Each holder follows
 * its bound item's timestamp changes, and view model collection changes become insert, remove or
 * full-refresh notifications. Clicking a message or an image switches between the normal chat
 * screen and the fullscreen screen, and fullscreen mode also enlarges message text. Release drops
 * the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Java.Lang;
using Android.Support.V7.Widget;
using Squareup.Picasso;
using Common.ViewModel;
using Common.Models;
using GalaSoft.MvvmLight;
using System.Collections.Specialized;
using System.ComponentModel;
using Android.Util;
using Java.IO;
using Java.Net;

namespace GalleNix.Droid
{
	public class MessagesCustomAdapter : RecyclerView.Adapter
	{
		public class MessagesViewHolder : RecyclerView.ViewHolder
		{
			TextView messageTextView;
			TextView timestampTextView;
			ImageView imageView;
			ChatListItem _owner;

			/// <summary>
			/// Static, so the logged count covers holders from all adapter instances.
			/// </summary>
			static int holderCount;
			public TextView MessageTextView
			{
				get { return messageTextView; }
			}
			public TextView TimestampTextView
			{
				get { return timestampTextView; }
			}
			public ImageView ImageView
			{
				get { return imageView; }
			}

			/// <summary>
			/// Setting a new item moves the PropertyChanged subscription, so the holder follows only
			/// the item it shows now; null leaves it following none.
			/// </summary>
			public ChatListItem Owner
			{
				get { return _owner; }
				set
				{
					// There is no equality check: rebinding the same item unsubscribes and
					// resubscribes, which still leaves one handler.
					if (_owner != null)
					{
						_owner.PropertyChanged -= SomethingChangedInMessage;
					}
					_owner = value;
					if (_owner != null)
					{
						_owner.PropertyChanged += SomethingChangedInMessage;
					}
				}
			}

			public void SomethingChangedInMessage(object sender, PropertyChangedEventArgs e)
			{


				ChatListItem message = sender as ChatListItem;

				if (e.PropertyName == "Timestamp")
				{
					TimestampTextView.SetText(message.Timestamp, TextView.BufferType.Normal);
				}
			}

			public MessagesViewHolder(View v, Action ClickListener)
				: base(v)
			{
				// Text layouts and image layouts contain different views, so any of these lookups
				// may be null. Click handlers attach only to the views that were found.
				messageTextView = (TextView)v.FindViewById(Resource.Id.messageTextView);
				timestampTextView = (TextView)v.FindViewById(Resource.Id.timestamp);
				imageView = (ImageView)v.FindViewById(Resource.Id.img_message);
				if (imageView != null)
				{
					imageView.Click += (sender, e) => ClickListener();
				}
				if (messageTextView != null)
				{
					messageTextView.Click += (sender, e) => ClickListener();
				}
				Log.Debug("VH!!!", "ctor" + holderCount++);

			}

		}
		/// <summary>
		/// View type codes returned by GetItemViewType and switched on in OnCreateViewHolder; each
		/// code selects one layout.
		/// </summary>
		const int RECEIVED_TEXT = 0;
		const int RECEIVED_IMAGE = 1;
		const int SENT_TEXT = 2;
		const int SENT_IMAGE = 3;
		public ChatViewModel Vm
		{
			get
			{
				return App.Locator.Chat;
			}
		}
		Context context;
		bool _fullscreenMode;
		readonly List<MessagesViewHolder> holders = new List<MessagesViewHolder>();
		public MessagesCustomAdapter(Context context, bool fullscreen = false)
		{
			// Subscribed until Release, which the owning screen calls when it is destroyed.
			Vm.ChatItemsCollectionChanged += ChatItemsCollectionChanged;

			this.context = context;
			this._fullscreenMode = fullscreen;
		}

		/// <summary>
		/// Stops following the view model and, row by row, its items, so the shared view model no
		/// longer keeps this adapter, its rows and its context.
		/// </summary>
		public void Release()
		{
			Vm.ChatItemsCollectionChanged -= ChatItemsCollectionChanged;
			foreach (var holder in holders)
			{
				holder.Owner = null;
			}
		}

		public override int GetItemViewType(int position)
		{
			// Only TextMessage counts as text; every other item type falls through to the image
			// layouts.
			if (Vm.ChatItems[position].ChatItemType == ChatItemType.TextMessage)
			{
				if ((Vm.ChatItems[position]).CreatedByMe)
				{
					return SENT_TEXT;
				}
				return RECEIVED_TEXT;
			}

			if ((Vm.ChatItems[position]).CreatedByMe)
			{
				return SENT_IMAGE;
			}
			return RECEIVED_IMAGE;
		}
		Squareup.Picasso.Picasso p;

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent,
												 int viewType)
		{
			// This plain view is kept only if the view type matches none of the four codes.
			View v = new View(parent.Context);
			switch (viewType)
			{
				case RECEIVED_TEXT:
					v = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.message_text, parent, false);
					break;
				case RECEIVED_IMAGE:
					v = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.message_image, parent, false);
					break;
				case SENT_TEXT:
					v = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.message_text_me, parent, false);
					break;
				case SENT_IMAGE:
					v = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.message_image_me, parent, false);
					break;
			}
			var holder = new MessagesViewHolder(v, OnClick);
			holders.Add(holder);
			return holder;
		}

		int gcCounter = 0;
		void OnClick()
		{
			// Each click opens the other screen: the fullscreen viewer from the normal chat, and
			// the chat screen from fullscreen mode.
			if (_fullscreenMode == false)
			{
				context.StartActivity(typeof(Fullscreen));
			}
			else
			{
				context.StartActivity(typeof(ChatActivity));
			}
		}
		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			Log.Debug("BIND IT", "binded");
			var vh = holder as MessagesViewHolder;

			if (vh.MessageTextView != null)
			{
				vh.MessageTextView.Text = Vm.ChatItems[position].Message;
				if (_fullscreenMode)
				{
					vh.MessageTextView.SetTextAppearance(context, Android.Resource.Style.TextAppearanceLarge);
					vh.MessageTextView.SetTextColor(context.Resources.GetColor(Resource.Color.whiteTransparent));
				}
			}
			vh.TimestampTextView.Text = Vm.ChatItems[position].Timestamp;

			// The timestamp's layout params must suit its parent in each layout. Image rows use
			// linear params aligned left, text rows use relative params and also pin the user's
			// own messages to the bottom, and any other type uses linear params centred.
			if ((Vm.ChatItems[position]).ChatItemType == ChatItemType.Image)
			{
				LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
				lp.Gravity = GravityFlags.Left;
				vh.TimestampTextView.LayoutParameters = lp;
			}
			else if ((Vm.ChatItems[position]).ChatItemType == ChatItemType.TextMessage)
			{
				RelativeLayout.LayoutParams lp = new RelativeLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
				lp.AddRule(LayoutRules.AlignLeft);
				if ((Vm.ChatItems[position]).CreatedByMe)
				{
					lp.AddRule(LayoutRules.AlignParentBottom);
				}
				vh.TimestampTextView.LayoutParameters = lp;

			}
			else
			{
				LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
				lp.Gravity = GravityFlags.CenterHorizontal;
				vh.TimestampTextView.LayoutParameters = lp;
			}

			// A recycled holder stops following its earlier item's timestamp changes.
			vh.Owner = Vm.ChatItems[position];
			if (vh.ImageView != null)
			{
				// Forces a garbage collection on every 31st bind of a row with an image view, then
				// starts counting again.
				gcCounter++;
				if (gcCounter > 30)
				{
					gcCounter = 0;
					GC.Collect();
				}

				// Half the screen height, capped at 400px: a 1920px-high screen gives 960, which
				// is capped to 400, while a 600px screen gives 300.
				var targetWidth = context.Resources.DisplayMetrics.HeightPixels / 2;
				targetWidth = System.Math.Min(targetWidth, 400);

				// A target height of zero lets Picasso keep the image's aspect ratio. The path is
				// loaded as a file URI, and a broken-image drawable shows on failure.
				Picasso.With(context)
				   .Load("file:" + Vm.ChatItems[position].ImagePath)
				   .Resize(targetWidth, 0)
				   .Error(Resource.Drawable.broken)
				   .Into(vh.ImageView);
			}
		}

		// You must override GetItemCount.
		// It is called by other RecyclerView methods to
		// determine how many data items are available.
		public override int ItemCount
		{
			get { return Vm.ChatItems.Count; }
		}
		private void ChatItemsCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// Uses the same mapping as the contacts list, but always applies it, since this list
			// has no filter.
			if (e.Action == NotifyCollectionChangedAction.Add)
				NotifyItemRangeInserted(e.NewStartingIndex, e.NewItems.Count);
			else if (e.Action == NotifyCollectionChangedAction.Remove)
				NotifyItemRemoved(e.OldStartingIndex);
			else
				NotifyDataSetChanged();
		}
	}
}
