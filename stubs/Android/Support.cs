// Stands in for the Android support libraries as Xamarin binds them: Android.Support.V4 (App, View, Widget) and V7 (AppCompat, Toolbar, RecyclerView).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Util;
using Android.Views;

namespace Android.Support.V4.App
{
    public class FragmentActivity : Activity
    {
        FragmentManager sfm;
        public FragmentManager SupportFragmentManager => sfm ??= new FragmentManager();
    }
    public class Fragment : Java.Lang.Object { }
    public class FragmentManager : Java.Lang.Object
    {
        internal FragmentManager() { }
        /// <summary>
        /// Always null here, since no fragment is ever stored; Android returns the fragment added
        /// under that tag.
        /// </summary>
        public Fragment FindFragmentByTag(string tag) => null;
        public FragmentTransaction BeginTransaction() => new FragmentTransaction();
        public void PopBackStack() { }
    }
    public class FragmentTransaction : Java.Lang.Object
    {
        internal FragmentTransaction() { }
        public FragmentTransaction Remove(Fragment fragment) => this;
        /// <summary>
        /// Does nothing and returns 0, so no fragment is ever removed.
        /// </summary>
        public int Commit() => 0;
    }
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            internal readonly Notification N = new Notification();
            public Builder(Context context) { }
            Builder Put(string key, string value) { N.Extras.PutString(key, value); return this; }
            public Builder SetContentTitle(string title) => Put("android.title", title);
            public Builder SetContentText(string text) => Put("android.text", text);
            /// <summary>
            /// Priority, icon, lights, vibration, sound and category are dropped here; only title,
            /// text, intent, auto-cancel, ticker and number reach the Notification.
            /// </summary>
            public Builder SetPriority(int pri) => this;
            public Builder SetShowWhen(bool show) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetLights(int argb, int onMs, int offMs) => this;
            public Builder SetVibrate(long[] pattern) => this;
            public Builder SetSound(Android.Net.Uri sound) => this;
            public Builder SetCategory(string category) => this;
            public Builder SetContentIntent(PendingIntent intent) { N.ContentIntent = intent; return this; }
            public Builder SetAutoCancel(bool autoCancel) { N.AutoCancel = autoCancel; return this; }
            public Builder SetTicker(string tickerText) { N.TickerText = tickerText; return this; }
            public Builder SetNumber(int number) { N.Number = number; return this; }
        }
        public class InboxStyle : Java.Lang.Object
        {
            readonly Builder b;
            readonly List<string> lines = new List<string>();
            public InboxStyle(Builder builder) { b = builder; }
            public InboxStyle SetBigContentTitle(string title) { b.N.Extras.PutString("android.title.big", title); return this; }
            public InboxStyle AddLine(string cs) { lines.Add(cs); return this; }
            public InboxStyle SetSummaryText(string cs) { b.N.Extras.PutString("android.summaryText", cs); return this; }
            public Notification Build() { b.N.Extras.PutStringArray("android.textLines", lines.ToArray()); return b.N; }
        }
    }
}

namespace Android.Support.V4.View
{
    public class GestureDetectorCompat : Java.Lang.Object
    {
        public GestureDetectorCompat(Context context, GestureDetector.IOnGestureListener listener) { }
        /// <summary>
        /// Always false here, so the listener's OnScroll and OnFling are never called.
        /// </summary>
        public bool OnTouchEvent(MotionEvent e) => false;
    }
}
namespace Android.Support.V4.Widget { public static class Placeholder { } }
namespace Android.Support.V7.Widget.Helper { public static class Placeholder { } }

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        ActionBar bar;
        public ActionBar SupportActionBar => bar;
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            bar = toolbar == null ? null : new ActionBar(toolbar, Phone.Label(this));
            InvalidateOptionsMenu();
        }
    }
    public class ActionBar : Java.Lang.Object
    {
        readonly Android.Support.V7.Widget.Toolbar toolbar;
        internal bool ShowTitle = true;
        internal ActionBar(Android.Support.V7.Widget.Toolbar toolbar, string label) { this.toolbar = toolbar; toolbar.Title ??= label; }
        public string Title { get => toolbar.Title; set => toolbar.Title = value; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { }
        public void SetHomeButtonEnabled(bool enabled) { }
        public void SetHomeAsUpIndicator(int resId) { }
        public void SetDisplayShowTitleEnabled(bool showTitle) => ShowTitle = showTitle;
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        internal readonly Menu menu = new Menu();
        public Toolbar(Context context) : base(context) { }
        public Toolbar(Context context, IAttributeSet attrs) : base(context) { }
        public string Title { get; set; }
        public IMenu Menu => menu;
        public void InflateMenu(int resId) => AppRes.InflateMenu(resId, menu);
    }

    public class DefaultItemAnimator : RecyclerView.ItemAnimator { }
    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0, Vertical = 1;
        public LinearLayoutManager(Context context) : this(context, Vertical, false) { }
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; }
        public int Orientation { get; }
        protected virtual int GetExtraLayoutSpace(RecyclerView.State state) => 0;
    }

    public class RecyclerView : ViewGroup
    {
        Adapter adapter;
        readonly List<ViewHolder> holders = new List<ViewHolder>();
        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, IAttributeSet attrs) : base(context) { }
        public bool HasFixedSize { get; set; }
        public event EventHandler<InterceptTouchEventEventArgs> InterceptTouchEvent;
        public void SetLayoutManager(LayoutManager layout) { if (layout != null) layout.rv = this; }
        public void SetAdapter(Adapter adapter) { this.adapter = adapter; if (adapter != null) { adapter.rv = this; adapter.OnAttachedToRecyclerView(this); } Bind(); }
        public Adapter GetAdapter() => adapter;
        public void SetItemAnimator(ItemAnimator animator) { }
        /// <summary>
        /// Scrolling calls are ignored here; nothing is laid out or scrolled.
        /// </summary>
        public void SmoothScrollToPosition(int position) { }
        public void ScrollToPosition(int position) { }
        public void StopScroll() { }
        public void SmoothScrollBy(int dx, int dy) { }
        /// <summary>
        /// Always null here, where Android returns the topmost child under the point.
        /// </summary>
        public View FindChildViewUnder(float x, float y) => null;
        public int GetChildAdapterPosition(View child) => holders.FirstOrDefault(h => h.ItemView == child)?.AdapterPosition ?? -1;
        public int GetChildPosition(View child) => GetChildAdapterPosition(child);
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);
        /// <summary>
        /// Android creates holders only for visible positions and recycles them; here every item
        /// gets one, an old holder being reused only at the same position with the same view type,
        /// and the layout manager takes no part.
        /// </summary>
        internal void Bind()
        {
            var old = holders.ToList();
            holders.Clear();
            RemoveAllViews();
            for (int i = 0; i < (adapter?.ItemCount ?? 0); i++)
            {
                var type = adapter.GetItemViewType(i);
                var h = i < old.Count && old[i].ItemViewType == type ? old[i] : adapter.OnCreateViewHolder(this, type);
                h.ItemViewType = type;
                h.AdapterPosition = i;
                adapter.OnBindViewHolder(h, i);
                holders.Add(h);
                AddView(h.ItemView);
            }
            foreach (var h in old.Except(holders)) h.AdapterPosition = -1;
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal RecyclerView rv;
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public abstract int ItemCount { get; }
            public virtual int GetItemViewType(int position) => 0;
            public virtual void OnAttachedToRecyclerView(RecyclerView recyclerView) { }
            public void NotifyDataSetChanged() => Changed();
            /// <summary>
            /// Each change notice here rebinds the whole list later through Phone.Ui, instead of
            /// updating only the given positions.
            /// </summary>
            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Changed();
            public void NotifyItemRemoved(int position) => Changed();
            public void NotifyItemChanged(int position) => Changed();
            void Changed() { var r = rv; if (r != null) Phone.Ui(r.Bind); }
        }
        public abstract class ViewHolder : Java.Lang.Object
        {
            internal int ItemViewType;
            public ViewHolder(View itemView) { ItemView = itemView; }
            public View ItemView { get; }
            public int AdapterPosition { get; internal set; } = -1;
        }
        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView rv;
            public virtual void OnMeasure(Recycler recycler, State state, int widthSpec, int heightSpec) { }
            public void SetMeasuredDimension(int widthSize, int heightSize) { }
            public int ItemCount => rv?.adapter?.ItemCount ?? 0;
            public int ChildCount => rv?.ChildCount ?? 0;
            public int PaddingLeft => 0;
            public int PaddingRight => 0;
            public int PaddingTop => 0;
            public int PaddingBottom => 0;
        }
        public class Recycler : Java.Lang.Object
        {
            readonly RecyclerView rv;
            internal Recycler(RecyclerView rv) { this.rv = rv; }
            public View GetViewForPosition(int position)
            {
                // Creates and binds a new holder on each call, where Android first reuses scrapped
                // or recycled views.
                var h = rv.adapter.OnCreateViewHolder(rv, rv.adapter.GetItemViewType(position));
                rv.adapter.OnBindViewHolder(h, position);
                return h.ItemView;
            }
            public void RecycleView(View view) { }
        }
        public class State : Java.Lang.Object { }
        public new class LayoutParams : MarginLayoutParams { public LayoutParams(int width, int height) : base(width, height) { } }
        public abstract class ItemDecoration : Java.Lang.Object { public virtual void GetItemOffsets(Rect outRect, View view, RecyclerView parent, State state) { } }
        public abstract class ItemAnimator : Java.Lang.Object { }
        public class InterceptTouchEventEventArgs : EventArgs
        {
            public InterceptTouchEventEventArgs(MotionEvent e) { Event = e; }
            public MotionEvent Event { get; }
            public bool Handled { get; set; }
        }
    }
}
