/*
 * Binds the view model's received-message list to a RecyclerView, one row per message. Each row
 * shows either text or an image, plus the sender's name and picture. Each holder turns a long
 * press into an ItemLongClicked event for the owning screen, and turns a tap on the contact area
 * into an opening of ContactInfoActivity. Both use the holder's position at the time of the press.
 * Every read goes to the shared view model, and its list-change events become the matching
 * RecyclerView notifications. The subscription is made in the constructor, and Release must be
 * called to remove it.
 */
using System;
using System.Diagnostics;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;

using Common.ViewModel;
using Java.IO;

using Squareup.Picasso;

namespace GalleNix.Droid
{

    public class MessagesAllReceivedAdapter : RecyclerView.Adapter
    {
        #region Properties

        public ChatViewModel Vm
        {
            get { return App.Locator.Chat; }
        }
        #endregion

        /// <summary>
        /// GetItemViewType returns only the two non-clean values; the clean layouts are chosen by
        /// IsCleanMode in OnCreateViewHolder.
        /// </summary>
        private const int RECEIVED_TEXT = 0;
        private const int RECEIVED_IMAGE = 1;
        private const int RECEIVED_TEXT_CLEAN = 2;
        private const int RECEIVED_IMAGE_CLEAN = 3;
        private Context context;
        private bool IsCleanMode { get; set; }
        /// <summary>
        /// Counts image binds, so that a collection can be forced now and then.
        /// </summary>
        private int gcCounter;

        /// <summary>
        /// Raised with the holder's adapter position, which can be -1 while a layout is pending.
        /// </summary>
        public event Action<int> ItemLongClicked;



        #region Holder

        public class AllReceivedMessagesViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Static, so it counts holders across all adapters, and is used only for the debug
            /// log.
            /// </summary>
            private static int holderCount;

            TextView messageTextView;
            public TextView MessageTextView { get { return messageTextView; } }

            ImageView messageImageView;
            public ImageView MessageImageView { get { return messageImageView; } }

            TextView contactTextView;
            public TextView ContactTextView { get { return contactTextView; } }

            ImageView contactImageView;
            public ImageView ContactImageView { get { return contactImageView; } }

            LinearLayout contactLL;
            public LinearLayout ContactLL { get { return contactLL; } }


            public AllReceivedMessagesViewHolder(View v, Action<int> LongClickListener, Action<int> ContactClickListener)
                : base(v)
            {
                messageTextView = v.FindViewById<TextView>(Resource.Id.feedback_edit_text_feedback);
                messageImageView = v.FindViewById<ImageView>(Resource.Id.feedback_image_imageview);
                contactTextView = v.FindViewById<TextView>(Resource.Id.feedback_edit_text_contact);
                contactImageView = v.FindViewById<ImageView>(Resource.Id.feedback_edit_image_contact);
                contactLL = v.FindViewById<LinearLayout>(Resource.Id.llContact);

                // Only one view gets the long-press handler: the message text if the layout has
                // it, otherwise the message image.
                if (messageTextView != null)
                {
                    // AdapterPosition is read at press time, so the index reflects any inserts or
                    // removals made since the bind.
                    messageTextView.LongClick += (sender, e) => LongClickListener(base.AdapterPosition);
                }
                else if (messageImageView != null)
                {
                    messageImageView.LongClick += (sender, e) => LongClickListener(base.AdapterPosition);
                }

                if (contactLL != null)
                {
                    contactLL.Click += (sender, e) => ContactClickListener(base.AdapterPosition);
                }

                Log.Debug("VHPPP!!!", "ctor" + (holderCount++));

            }
        }
        #endregion Holder

        public MessagesAllReceivedAdapter(Context context, bool iscleanMode)
        {
            // Subscribed until Release, which the owning screen calls when it is destroyed.
            Vm.ChatItemsReceivedCollectionChanged += ChatItemsReceivedCollectionChanged;

            this.context = context;
            IsCleanMode = iscleanMode;
        }

        /// <summary>
        /// Stops following the view model, so the shared view model no longer keeps this adapter
        /// and its context.
        /// </summary>
        public void Release()
        {
            Vm.ChatItemsReceivedCollectionChanged -= ChatItemsReceivedCollectionChanged;
        }
        /// <summary>
        /// Text items map to the text layout, and every other item type maps to the image layout.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            if (Vm.ChatItemsReceivedOnly[position].ChatItemType == Common.Models.ChatItemType.Text)
                return RECEIVED_TEXT;
            else
                return RECEIVED_IMAGE;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // This placeholder is kept only if viewType matches neither case.
            var itemView = new View(parent.Context);
            switch (viewType)
            {
                case RECEIVED_TEXT:
                    if (IsCleanMode)
                        itemView = LayoutInflater.From(parent.Context).
                            Inflate(Resource.Layout.ReceivedMessageClean, parent, false);
                    else
                        itemView = LayoutInflater.From(parent.Context).
                            Inflate(Resource.Layout.ReceivedMessage, parent, false);
                    break;
                case RECEIVED_IMAGE:
                    if (IsCleanMode)
                        itemView = LayoutInflater.From(parent.Context).
                            Inflate(Resource.Layout.ReceivedImageClean, parent, false);
                    else
                        itemView = LayoutInflater.From(parent.Context).
                            Inflate(Resource.Layout.ReceivedImage, parent, false);
                    break;
            }
            return new AllReceivedMessagesViewHolder(itemView, OnLongClick, OnContactClick);
        }

        /// <summary>
        /// Does nothing when there is no subscriber, as while the owning activity is paused.
        /// </summary>
        private void OnLongClick(int position)
        {
            if (ItemLongClicked != null)
            {
                ItemLongClicked(position);
            }
        }

        private void OnContactClick(int position)
        {
            // A tap while a layout is pending has no position (-1) and is ignored.
            if (position < 0)
            {
                return;
            }
            // Looks up the contact by the message's ContactId; if no contact matches, nothing is
            // opened.
            var contact = Vm.Contacts.FirstOrDefault(c => c.Id == Vm.ChatItemsReceivedOnly[position].ContactId);
            if (contact != null)
            {
                Intent i = new Intent (context,typeof(ContactInfoActivity));
                // The email is sent under the "contactId" key, and the name falls back to the
                // email when it is empty.
                i.PutExtra ("contactId", contact.Email);
                i.PutExtra ("contactName", string.IsNullOrEmpty(contact.Name)?contact.Email:contact.Name);
                context.StartActivity (i);
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // The cast holds because every holder comes from OnCreateViewHolder above.
            var vh = holder as AllReceivedMessagesViewHolder;

            if (vh.MessageTextView != null)
            {
                vh.MessageTextView.Text = Vm.ChatItemsReceivedOnly[position].Message;
            }
            if (vh.MessageImageView != null)
            {
                // The counter reaches 31 on the 31st image bind, which forces a collection and
                // resets it to 0.
                gcCounter++;
                if (gcCounter > 30)
                {
                    gcCounter = 0;
                    GC.Collect();
                }
                // Half the screen height, capped at 400 pixels. For example, a height of 1080
                // gives min(540, 400) = 400, and a height of 720 gives 360.
                var maxSize = Math.Min(context.Resources.DisplayMetrics.HeightPixels / 2, 400);

                // The "file:" prefix makes the stored local path a URI. Resize with a height of 0
                // sets the width and keeps the aspect ratio, and a failed load shows the broken
                // drawable.
                Picasso.With(context)
                                         .Load("file:" + Vm.ChatItemsReceivedOnly[position].ImagePath)
					.Resize(maxSize, 0)
                                         .Error(Resource.Drawable.broken)
                                         .Into(vh.MessageImageView);
            }

            if (vh.ContactTextView != null)
            {
                var c = Vm.Contacts.FirstOrDefault(cont => cont.Id == Vm.ChatItemsReceivedOnly[position].ContactId);
                if(c != null)
                    vh.ContactTextView.Text = string.IsNullOrEmpty(c.Name)?c.Email:c.Name;
            }


            if (vh.ContactImageView != null)
            {
                var c = Vm.Contacts.FirstOrDefault(cont => cont.Id == Vm.ChatItemsReceivedOnly[position].ContactId);

                if (c != null)
                {
                    // A recycled holder may still show the previous contact's bitmap. Its pending
                    // request is cancelled and the image cleared, so the old picture cannot appear
                    // in this row.
                    using (var drawable = vh.ContactImageView.Drawable as BitmapDrawable)
                    {
                        if (drawable != null)
                        {
                            Picasso.With(context).CancelRequest(vh.ContactImageView);
                            vh.ContactImageView.SetImageDrawable(null);
                        }
                    }

                    // The file is null when the contact has no image path. The placeholder and the
                    // error drawable are the same circle, so a missing picture looks the same
                    // either way.
                    using (var file = c.ImagePath == null ? null : new File(c.ImagePath))
                    {
                        Picasso.With(context).Load(file).Fit().CenterCrop().Placeholder(Resource.Drawable.team_member_circle).Error(Resource.Drawable.team_member_circle).Into(vh.ContactImageView);
                    }
                }
            }
        }

        /// <summary>
        /// Read from the shared list each time, so the list must already be changed when a
        /// notification arrives.
        /// </summary>
        public override int ItemCount
        {
            get { return Vm.ChatItemsReceivedOnly.Count; }
        }

        /// <summary>
        /// Maps list changes to RecyclerView notifications so that only the affected rows are
        /// animated. Replace, Move and Reset fall through to a full refresh.
        /// </summary>
        private void ChatItemsReceivedCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // For example, two items added at index 0 become NotifyItemRangeInserted(0, 2).
                NotifyItemRangeInserted(e.NewStartingIndex, e.NewItems.Count);
                
            }
            else
            {
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                {
                    // Only the single row at OldStartingIndex is reported as removed.
                    this.NotifyItemRemoved(e.OldStartingIndex);
                }
                else
                    NotifyDataSetChanged();
            }
        }
    }

}
