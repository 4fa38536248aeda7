/*
 * Shows a horizontal strip of pictures inside the chat screen in one of two modes. Images mode
 * reads up to 500 device photos from MediaStore through a loader. The other mode fetches smiley
 * images for two set ids from the image provider and marks them all purchased if the activity
 * reports a purchase. Tapping an item opens ImageViewer. A long press or an upward swipe starts a
 * drag carrying the image path as plain text, unless the item must be paid for and is not yet
 * purchased. The host must be ChatActivity, which is cast for purchase state, buying, billing and
 * fragment swapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;

using Common.Models;
using Common.Services.Interfaces;

using CommonServiceLocator;

using Squareup.Picasso;

using FragmentTransaction = Android.App.FragmentTransaction;
using Object = Java.Lang.Object;
using Android.Graphics;

namespace GalleNix.Droid
{
    public class ImagesFragment : Fragment, LoaderManager.ILoaderCallbacks, IBuyable
    {
        private const string TAG = "ImageTag";
        private IImageProvider _imageProvider;
        private GestureDetectorCompat gestureDetector;
        /// <summary>
        /// Images is the default, so a fragment recreated through the empty constructor comes back
        /// in Images mode.
        /// </summary>
        private ImagesMode mode = ImagesMode.Images;

        private RecyclerView rv;
        private PhotoAlbumAdapter mAdapter;
        private TextView emptyText;
        private ImageButton buyButton;

        /// <summary>
        /// Queries all columns of external images, newest first by the datetaken column; id and
        /// args are not used.
        /// </summary>
        public Loader OnCreateLoader(int id, Bundle args)
        {
            return new CursorLoader(Activity, MediaStore.Images.Media.ExternalContentUri, null, null,
                null, "datetaken DESC");
        }

        /// <summary>
        /// Dropping the album makes ItemCount report zero, so the list empties.
        /// </summary>
        public void OnLoaderReset(Loader loader)
        {
            mAdapter.mPhotoAlbum = null;
            mAdapter.NotifyDataSetChanged();
        }

        public void OnLoadFinished(Loader loader, Object data)
        {
            ICursor cursor = data.JavaCast<ICursor>();
            ObservableCollection<Picture> photoAlbum = new ObservableCollection<Picture>();

            // Moving to -1 puts the cursor before the first row, so the first MoveToNext lands on
            // row 0 even if the cursor was read before.
            cursor.MoveToPosition(-1);
            // Positions 0 to 499 are read, so at most 500 photos are listed; the projection is all
            // columns, in no fixed order, so the file path column is looked up by name.
            while (cursor.MoveToNext() && cursor.Position < 500)
            {
                // A Picture is built from the file path read out of that column.
                photoAlbum.Add(new Picture(cursor.GetString(cursor.GetColumnIndex(MediaStore.Images.Media.InterfaceConsts.Data))));
            }

            // The whole album is replaced on each load rather than merged.
            mAdapter.mPhotoAlbum = photoAlbum;
            mAdapter.NotifyDataSetChanged();

            // Visibility of noimages text
            if (photoAlbum != null && photoAlbum.Any())
            {
                emptyText.Visibility = ViewStates.Gone;
            }
            else
            {
                emptyText.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// The billing connection belongs to the host ChatActivity; any other host makes the cast
        /// throw.
        /// </summary>
        private Xamarin.InAppBilling.InAppBillingServiceConnection ServiceConnection
        {
            get
            {
                return ((ChatActivity)Activity).serviceConnection;
            }
        }

        public ImagesFragment()
        {

        }

        /// <summary>
        /// Creates the fragment in the given mode.
        /// </summary>
        /// <param name="mode"></param>
        public ImagesFragment(ImagesMode mode)
        {
            this.mode = mode;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Resolved here because OnCreate runs before OnCreateView, where Smileys mode calls
            // the provider.
            _imageProvider = ServiceLocator.Current.GetInstance<IImageProvider>();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            System.GC.Collect();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.ImagesFragment, container, false);
            view.SetTag(view.Id, TAG);
            rv = view.FindViewById<RecyclerView>(Resource.Id.rv_picture);
            emptyText = view.FindViewById<TextView>(Resource.Id.tv_noimages);
            Button switchButton = view.FindViewById<Button>(Resource.Id.btn_switch);
            ImageButton backToStartButton = view.FindViewById<ImageButton>(Resource.Id.backToStart);
            ImageButton FullScreenButton = view.FindViewById<ImageButton>(Resource.Id.FullScreen);
            buyButton = view.FindViewById<ImageButton>(Resource.Id.buyButton);
            buyButton.Click += buyButtonClick;

            // An earlier purchase disables the buy button from the start; Bought disables it after
            // a later one.
            if (((ChatActivity)Activity).IsPurchased)
            {
                 buyButton.Enabled = false;
            }

            backToStartButton.Click += backToStartButton_Click;
            FullScreenButton.Click += FullScreenButton_Click;
            // The label names the other mode: the store string in Images mode, the my-stuff string
            // otherwise.
            switchButton.Text = mode == ImagesMode.Images? Resources.GetString(Resource.String.store) :  Resources.GetString(Resource.String.my_stuff);
            switchButton.Click += switchButton_Click;
            rv.HasFixedSize = true;
            // reverseLayout true puts item 0 at the end of the horizontal strip, with later items
            // running toward the start.
            ExtendedLinearLayout layoutManager = new ExtendedLinearLayout(Activity, (int)Orientation.Horizontal, true);
            rv.SetItemAnimator(new DefaultItemAnimator());
            // Intercepted touches go to the gesture detector to spot upward swipes, while Handled
            // stays false so normal scrolling still works.
            rv.InterceptTouchEvent += rv_InterceptTouchEvent;
            GestureDetector.SimpleOnGestureListener gestureDetectorListener = new GestListener(this);
            gestureDetector = new GestureDetectorCompat(rv.Context, gestureDetectorListener);

            rv.SetLayoutManager(layoutManager);
            if (mode == ImagesMode.Images)
            {
                // Images mode starts with no album and zero items; loader 0 on the activity's
                // LoaderManager fills it in OnLoadFinished.
                mAdapter = new PhotoAlbumAdapter(null, Activity);
                Activity.LoaderManager.InitLoader(0, null, this);
            }
            else
            {
                List<string> SetIds = new List<string>();
                SetIds.Add("Free");
                SetIds.Add("IdSmileySet001");
                var soxSets = SetIds;
                // Result waits synchronously for the provider's task before the adapter is built.
                var images = _imageProvider.GetSmileysImages(soxSets, 0).Result;
                if (((ChatActivity)Activity).IsPurchased)
                {
                    // Marking every image purchased hides all per-item buy buttons when items are
                    // bound.
                    foreach (var item in images)
                    {
                        item.Purchased = true;
                    }
                }
                
                mAdapter = new PhotoAlbumAdapter(images, Activity);
            }

            // Per-item buy taps and the top buy button both end in ChatActivity.BuyIA; the set id
            // is not passed on.
            mAdapter.OnBuyClicked += MAdapter_OnBuyClicked;
            rv.SetAdapter(mAdapter);

            return view;
        }

        private void FullScreenButton_Click(object sender, System.EventArgs e)
        {
            ((ChatActivity)Activity).StartActivity(typeof(Fullscreen));
        }

        private void MAdapter_OnBuyClicked(string setId)
        {
            ((ChatActivity)Activity).BuyIA();
        }

        /// <summary>
        /// The null set id is ignored by MAdapter_OnBuyClicked, which always calls BuyIA.
        /// </summary>
        private void buyButtonClick(object sender, System.EventArgs e)
        {
            // Just buy one of them, their all the same anyway
            MAdapter_OnBuyClicked(null); 
        }

        /// <summary>
        /// Resets this strip and the activity's CDRecyclerView to position 0, which the reversed
        /// layout places at the far end.
        /// </summary>
        private void backToStartButton_Click(object sender, System.EventArgs e)
        {
           rv.StopScroll();
           rv.ScrollToPosition(0);
           Activity.FindViewById<RecyclerView>(Resource.Id.CDRecyclerView).StopScroll();
           Activity.FindViewById<RecyclerView>(Resource.Id.CDRecyclerView).ScrollToPosition(0);
        }

        /// <summary>
        /// Puts the activity's other fragment instance into container_smileys: ChatFrag from Images
        /// mode, ImagesFrag otherwise.
        /// </summary>
        private void switchButton_Click(object sender, System.EventArgs e)
        {
            FragmentTransaction transaction = FragmentManager.BeginTransaction();
            if (mode == ImagesMode.Images)
            {
                transaction.Replace(Resource.Id.container_smileys, ((ChatActivity)Activity).ChatFrag);
            }
            else
            {
                transaction.Replace(Resource.Id.container_smileys, ((ChatActivity)Activity).ImagesFrag);
            }
            transaction.Commit();
        }

        private void rv_InterceptTouchEvent(object sender, RecyclerView.InterceptTouchEventEventArgs e)
        {
            gestureDetector.OnTouchEvent(e.Event);
            e.Handled = false;
        }

        /// <summary>
        /// Disables the buy button in both modes, but only Smileys mode with an adapter updates
        /// items. Each ToBePaid item is marked purchased and rebound alone, so its buy button
        /// hides.
        /// </summary>
        public void Bought()
        {
            buyButton.Enabled = false;
            if (mode != ImagesMode.Smileys)
            {
                return;
            }
            if (mAdapter == null)
            {
                return;
            }
            for (int i = 0; i < mAdapter.mPhotoAlbum.Count; i++)
            {
                if (mAdapter.mPhotoAlbum[i].ToBePaid)
                {
                    mAdapter.mPhotoAlbum[i].Purchased = true;
                    mAdapter.NotifyItemChanged(i);
                }
            }
        }

        private class GestListener : GestureDetector.SimpleOnGestureListener
        {
            private ImagesFragment parent;

            public GestListener(ImagesFragment parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// Fires when vertical travel exceeds horizontal travel and the finger has moved up
            /// more than 100 pixels, since y grows downward. For example, a start at y 400 and
            /// current y 250 with a 30 pixel x shift gives 150 &gt; 30 and 150 &gt; 100, so a drag
            /// starts from the child under the starting point.
            /// </summary>
            public override bool OnScroll(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                float distanceX = Math.Abs(e1.GetX() - e2.GetX());
                if (Math.Abs(e1.GetY() - e2.GetY()) > distanceX && e1.GetY() - e2.GetY() > 100)
                {
                    View view = parent.rv.FindChildViewUnder(e1.GetX(), e1.GetY());
                    if (view != null)
                    {
                        View.DragShadowBuilder shadow = new View.DragShadowBuilder(view);
                        int position = parent.rv.GetChildAdapterPosition(view);
                        PhotoAlbumAdapter adapter = parent.rv.GetAdapter() as PhotoAlbumAdapter;
                        // This is the same lock rule as a long press: items that must be paid for
                        // and are not purchased cannot be dragged.
                        if (!(adapter.mPhotoAlbum[position].ToBePaid && !adapter.mPhotoAlbum[position].Purchased))
                        {
                            ClipData data = ClipData.NewPlainText("path",adapter.mPhotoAlbum[position].Path);
                            view.StartDrag(data, shadow, view, 0);
                        }
                    }
                    Log.Debug("gestListener", "fling!!!");
                }
                return base.OnFling(e1, e2, velocityX, velocityY);
            }
        }
    }

    public class ExtendedLinearLayout : LinearLayoutManager
    {
        int width;
        public ExtendedLinearLayout(Context context, int orientation, bool reverseLayout) : base(context, orientation, reverseLayout)
        {
            // The screen size in pixels is read from the default display of the window manager.
            IWindowManager manager = Application.Context.GetSystemService(Context.WindowService)
                            .JavaCast<IWindowManager>();
            Display display = manager.DefaultDisplay;

            Point point = new Point();
            display.GetSize(point);
            // Twice the screen width; for a 1080 pixel screen this is 2160.
            width = point.X*2;
        }

        protected override int GetExtraLayoutSpace(RecyclerView.State state)
        {
            // Asks the RecyclerView to lay out items six screen widths beyond the visible area,
            // for example 3 × 2160 = 6480 pixels on a 1080 pixel screen.
            return 3 * width;
        }
    }

    /// <summary>
    /// PhotoViewHolder
    /// </summary>
    public class PhotoViewHolder : RecyclerView.ViewHolder
    {
        public ImageView Image { get; private set; }
        public ImageButton BuyButton { get; private set; }
        /// <summary>
        /// Each listener reads AdapterPosition when the click happens, so it reports the item's
        /// current position rather than its position when bound.
        /// </summary>
        public PhotoViewHolder(View itemView, Action<int> ClickListener, Action<object, int> LongClickListener, Action<int> BuyClickListener) : base(itemView)
        {
            Image = itemView.FindViewById<ImageView>(Resource.Id.img);
            BuyButton = itemView.FindViewById<ImageButton>(Resource.Id.buyButton);
            BuyButton.Click += (sender, e) => BuyClickListener(AdapterPosition);
            Image.LongClick += (sender, e) => LongClickListener(sender, AdapterPosition);
            Image.Click += (sender, e) => ClickListener(AdapterPosition);
        }
    }

    /// <summary>
    /// PhotoAlbumAdapter
    /// </summary>
    public class PhotoAlbumAdapter : RecyclerView.Adapter
    {
        RecyclerView rv;

        /// <summary>
        /// Public so ImagesFragment can replace and read the list directly; null counts as no
        /// items.
        /// </summary>
        public ObservableCollection<Picture> mPhotoAlbum;
        Context context;

        /// <summary>
        /// Counts binds; at the 31st bind it exceeds 30, resets to 0 and forces a collection, so
        /// collection runs once every 31 binds.
        /// </summary>
        int gcCounter = 0;

        public PhotoAlbumAdapter(ObservableCollection<Picture> photoAlbum, Context context)
        {
            mPhotoAlbum = photoAlbum;
            this.context = context;
        }

        public override void OnAttachedToRecyclerView(RecyclerView recyclerView)
        {
            base.OnAttachedToRecyclerView(recyclerView);
            rv = recyclerView;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new PhotoViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.ImageItem, parent, false), OnClick, OnLongClick, OnBuyClick);
        }

        /// <summary>
        /// Raises OnBuyClicked with the item's set id; with no subscriber nothing happens.
        /// </summary>
        private void OnBuyClick(int position)
        {
            var soxSetId = mPhotoAlbum[position].SetId;
            OnBuyClicked?.Invoke(soxSetId);

        }

        public event System.Action<string> OnBuyClicked;

        /// <summary>
        /// The sender is the item's ImageView, which becomes both the drag shadow and the drag's
        /// local state.
        /// </summary>
        private void OnLongClick(object arg1, int arg2)
        {
            var v = arg1 as View;
            // Create a shadow to show under drag
            View.DragShadowBuilder shadow = new View.DragShadowBuilder(v);
            
            if (!(mPhotoAlbum[arg2].ToBePaid  && !mPhotoAlbum[arg2].Purchased))
            {
                ClipData data = ClipData.NewPlainText("path", mPhotoAlbum[arg2].Path);
                v.StartDrag(data, shadow, v, 0);
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Garbe collection taken to easier setting and to reduce OutOfMemoryException count.
            gcCounter++;
            if (gcCounter > 30)
            {
                gcCounter = 0;
                System.GC.Collect();
            }
            PhotoViewHolder photoHolder = holder as PhotoViewHolder;
            
            // Asset items load by URL and show the buy button only while payment is due and no
            // purchase exists.
            if (mPhotoAlbum[position].Path.Contains("file:///android_asset/"))
            {
                Picasso.With(context).Load(mPhotoAlbum[position].Path).Fit().CenterCrop().Into(photoHolder.Image);
                if (mPhotoAlbum[position].ToBePaid && !mPhotoAlbum[position].Purchased)
                {
                    photoHolder.BuyButton.Visibility = ViewStates.Visible;
                }
                else
                {
                    photoHolder.BuyButton.Visibility = ViewStates.Gone;
                }
            }
            else 
            {
                // Device photos are plain paths, so "file:" is prefixed for Picasso to read them
                // as file URIs, and a placeholder shows while they load.
                Picasso.With(context).Load("file:"+mPhotoAlbum[position].Path).Fit().CenterCrop().Placeholder(Resource.Drawable.ic_autorenew_black_24dp).Into(photoHolder.Image);
            }
        }

        public override int ItemCount
        {
            get
            {
                // A null album yields zero items instead of throwing.
                if (mPhotoAlbum != null)
                {
                    return mPhotoAlbum.Count;
                }
                return 0;
            }
        }

        void OnClick(int position)
        {
            // The path is passed as "image_path", the extra ImageViewer reads.
            var imageIntent = new Intent(this.context, typeof(ImageViewer));
            imageIntent.PutExtra("image_path", this.mPhotoAlbum[position].Path);
            this.context.StartActivity(imageIntent);
        }

    }

    /// <summary>
    /// SpacesItemDecoration
    /// </summary>
    public class SpacesItemDecoration : RecyclerView.ItemDecoration
    {

        private int space;

        public SpacesItemDecoration(int space)
        {
            this.space = space;
        }

        public override void GetItemOffsets(Rect outRect, View view, RecyclerView parent, RecyclerView.State state)
        {
            // Every child except position 0 gets the spacing on both its left and right sides.
            if (parent.GetChildPosition(view) != 0) /* remove DividerItem in First Item */
            {
                outRect.Left = space;
                outRect.Right = space;
            }
        }
    }
}
