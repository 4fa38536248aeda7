// Stands in for Android.Views (+InputMethods), Android.Util and Android.Text as Xamarin binds them: the view tree, its events, inflaters, menus, windows.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    [Flags] public enum WindowManagerFlags { Fullscreen = 1024, DrawsSystemBarBackgrounds = int.MinValue }
    [Flags] public enum StatusBarVisibility { Visible = 0, Hidden = 1 }
    [Flags] public enum SoftInput { StateVisible = 4, AdjustResize = 16 }
    public enum WindowFeatures { NoTitle = 1 }
    [Flags] public enum GravityFlags { Left = 3, CenterHorizontal = 1 }
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = int.MinValue }
    public enum DragAction { Started = 1, Location = 2, Drop = 3, Ended = 4, Entered = 5, Exited = 6 }
    public interface IViewParent : IJavaObject { }

    public class View : Java.Lang.Object
    {
        internal ViewGroup parent;
        internal ViewTreeObserver observer;
        internal string OnClickName;
        bool enabled = true;
        int measuredWidth, measuredHeight;
        readonly Dictionary<int, Java.Lang.Object> tags = new Dictionary<int, Java.Lang.Object>();
        public View(Context context) { Context = context; }
        public Context Context { get; }
        public virtual int Id { get; set; }
        public IViewParent Parent => parent;
        public View RootView => parent == null ? this : parent.RootView;
        public ViewStates Visibility { get; set; }
        public virtual bool Enabled { get => enabled; set => enabled = value; }
        public bool Clickable { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Resources Resources => Context.Resources;
        public Drawable Background { get; private set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public ViewTreeObserver ViewTreeObserver => RootView.observer ??= new ViewTreeObserver();
        public IBinder WindowToken => ViewTreeObserver.Token;
        /// <summary>
        /// Width and Height are always 0 here, unlike Android, where they give the laid-out size;
        /// only MeasuredWidth and MeasuredHeight change, through Measure.
        /// </summary>
        public int Width => 0;
        public int Height => 0;
        public int MeasuredWidth => measuredWidth;
        public int MeasuredHeight => measuredHeight;
        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<FocusChangeEventArgs> FocusChange;
        public event EventHandler<DragEventArgs> Drag;

        public View FindViewById(int id) => Find(id);
        public T FindViewById<T>(int id) where T : View => (T)Find(id);
        internal virtual View Find(int id) => Id == id ? this : null;
        /// <summary>
        /// Always true here, even for a view that cannot take focus, for which Android returns
        /// false.
        /// </summary>
        public bool RequestFocus() { Phone.Current.Focus(this); return true; }
        internal void RaiseFocus(bool has) => FocusChange?.Invoke(this, new FocusChangeEventArgs(has));
        public void SetTag(int key, Java.Lang.Object tag) => tags[key] = tag;
        /// <summary>
        /// Padding is ignored here.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        [Obsolete("deprecated")] public virtual void SetBackgroundDrawable(Drawable d) => Background = d;
        /// <summary>
        /// Only records the clip data on the phone and returns true; the shadow, local state and
        /// flags are ignored.
        /// </summary>
        public bool StartDrag(ClipData data, DragShadowBuilder shadowBuilder, Java.Lang.Object myLocalState, int flags) { Phone.Current.Dragging = data; return true; }
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);
        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.Unspecified ? 0 : MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Unspecified ? 0 : MeasureSpec.GetSize(heightMeasureSpec));
        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { this.measuredWidth = measuredWidth; this.measuredHeight = measuredHeight; }
        public virtual bool PerformClick()
        {
            if (Click == null && OnClickName == null) return false;
            Click?.Invoke(this, EventArgs.Empty);
            if (OnClickName != null) AppRes.InvokeOnClick(this, OnClickName);
            return true;
        }
        public bool PerformLongClick() { var h = LongClick; h?.Invoke(this, new LongClickEventArgs(true)); return h != null; }
        public bool DispatchDragEvent(DragEvent e) { var h = Drag; h?.Invoke(this, new DragEventArgs(e)); return h != null; }

        public static class MeasureSpec
        {
            public static int GetSize(int measureSpec) => measureSpec & 0x3fffffff;
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3fffffff) | (int)mode;
        }
        public class DragShadowBuilder : Java.Lang.Object { public DragShadowBuilder(View view) { } }
        public class LongClickEventArgs : EventArgs { public LongClickEventArgs(bool handled) { Handled = handled; } public bool Handled { get; set; } }
        public class FocusChangeEventArgs : EventArgs { public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; } public bool HasFocus { get; } }
        public class DragEventArgs : EventArgs { public DragEventArgs(DragEvent e) { Event = e; } public DragEvent Event { get; } public bool Handled { get; set; } }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public void AddView(View child) => AddView(child, -1);
        public void AddView(View child, int index)
        {
            child.parent?.RemoveView(child);
            child.LayoutParameters ??= GenerateLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            // A child that already has a parent is moved here, where Android throws
            // IllegalStateException.
            children.Insert(index < 0 || index > children.Count ? children.Count : index, child);
            child.parent = this;
        }
        public void RemoveView(View view)
        {
            if (!children.Remove(view)) return;
            view.parent = null;
            Phone.Current?.Detached(view);
        }
        internal void RemoveAllViews() { foreach (var c in children.ToList()) RemoveView(c); }
        public int IndexOfChild(View child) => children.IndexOf(child);
        internal override View Find(int id) => Id == id ? this : children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
        internal virtual LayoutParams GenerateLayoutParams(int width, int height) => new MarginLayoutParams(width, height);
        public static int GetChildMeasureSpec(int spec, int padding, int childDimension)
        {
            if (childDimension >= 0) return MeasureSpec.MakeMeasureSpec(childDimension, MeasureSpecMode.Exactly);
            var mode = MeasureSpec.GetMode(spec);
            return MeasureSpec.MakeMeasureSpec(Math.Max(0, MeasureSpec.GetSize(spec) - padding), childDimension == LayoutParams.MatchParent || mode == MeasureSpecMode.Unspecified ? mode : MeasureSpecMode.AtMost);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => AppRes.Inflate(context, resource, root, attachToRoot);
    }
    public class MenuInflater : Java.Lang.Object
    {
        internal MenuInflater() { }
        public void Inflate(int menuRes, IMenu menu) => AppRes.InflateMenu(menuRes, (Menu)menu);
    }
    public interface IMenu : IJavaObject
    {
        IMenuItem GetItem(int index);
        IMenuItem FindItem(int id);
        int Size();
    }
    public interface IMenuItem : IJavaObject
    {
        int ItemId { get; }
        bool IsEnabled { get; }
        Java.Lang.ICharSequence TitleFormatted { get; }
        IMenuItem SetEnabled(bool enabled);
    }
    class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public IMenuItem GetItem(int index) => Items[index];
        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
        public int Size() => Items.Count;
    }
    class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal MenuItem(int id, string title, bool enabled) { ItemId = id; TitleFormatted = (Java.Lang.ICharSequence)(Java.Lang.Object)(title ?? ""); IsEnabled = enabled; }
        public int ItemId { get; }
        public bool IsEnabled { get; private set; }
        public Java.Lang.ICharSequence TitleFormatted { get; }
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
    }

    public class Window : Java.Lang.Object
    {
        internal WindowManagerFlags Flags;
        internal Window(View decor) { DecorView = decor; }
        public View DecorView { get; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        /// <summary>
        /// The mode is ignored here.
        /// </summary>
        public void SetSoftInputMode(SoftInput mode) { }
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        internal readonly IBinder Token = new Binder();
        readonly List<IOnPreDrawListener> preDraw = new List<IOnPreDrawListener>();
        readonly List<IOnGlobalLayoutListener> layout = new List<IOnGlobalLayoutListener>();
        internal ViewTreeObserver() { }
        public interface IOnPreDrawListener : IJavaObject { bool OnPreDraw(); }
        public interface IOnGlobalLayoutListener : IJavaObject { void OnGlobalLayout(); }
        public void AddOnPreDrawListener(IOnPreDrawListener listener) => preDraw.Add(listener);
        public void RemoveOnPreDrawListener(IOnPreDrawListener victim) => preDraw.Remove(victim);
        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener) => layout.Add(listener);
        internal void LayoutPass()
        {
            foreach (var l in layout.ToList()) l.OnGlobalLayout();
            // OnPreDraw results are ignored here, whereas in Android a false return cancels that
            // drawing pass.
            foreach (var l in preDraw.ToList()) l.OnPreDraw();
        }
    }

    public class GestureDetector : Java.Lang.Object
    {
        public interface IOnGestureListener : IJavaObject { }
        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
        }
    }
    public class MotionEvent : Java.Lang.Object
    {
        readonly float x, y;
        internal MotionEvent(float x, float y) { this.x = x; this.y = y; }
        public float GetX() => x;
        public float GetY() => y;
    }
    public class DragEvent : Java.Lang.Object
    {
        internal DragEvent(DragAction action, ClipData data) { Action = action; ClipData = data; }
        public DragAction Action { get; }
        public ClipData ClipData { get; }
    }
    public interface IWindowManager : IJavaObject { Display DefaultDisplay { get; } }
    class WindowManager : Java.Lang.Object, IWindowManager { public Display DefaultDisplay { get; } = new Display(); }
    public class Display : Java.Lang.Object
    {
        internal Display() { }
        /// <summary>
        /// Always the fixed metrics of this stub's DisplayMetrics, not a real screen size.
        /// </summary>
        public void GetSize(Point outSize) { var m = Phone.Current.Resources.DisplayMetrics; outSize.X = m.WidthPixels; outSize.Y = m.HeightPixels; }
    }
}

namespace Android.Views.InputMethods
{
    [Flags] public enum ShowFlags { Implicit = 1, Forced = 2 }
    [Flags] public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1 }
    public class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager() { }
        /// <summary>
        /// Both always return true and show or hide nothing here.
        /// </summary>
        public bool ShowSoftInput(View view, ShowFlags flags) => true;
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}

namespace Android.Util
{
    public static class Log
    {
        static readonly bool on = System.Environment.GetEnvironmentVariable("ANDROID_LOG") != null;
        /// <summary>
        /// Writes to standard error only when ANDROID_LOG is set and returns 0, where Android
        /// returns the number of bytes written.
        /// </summary>
        public static int Debug(string tag, string msg) { if (on) Console.Error.WriteLine("D/" + tag + ": " + msg); return 0; }
    }
    public interface IAttributeSet : IJavaObject { string GetAttributeValue(string namespaceUri, string attribute); }
    public enum DisplayMetricsDensity { Xxhigh = 480 }
    public class DisplayMetrics : Java.Lang.Object
    {
        internal DisplayMetrics() { }
        /// <summary>
        /// Fixed values here, the same for every device.
        /// </summary>
        public int WidthPixels => 1080;
        public int HeightPixels => 1920;
        public float Density => 3f;
        public DisplayMetricsDensity DensityDpi => DisplayMetricsDensity.Xxhigh;
    }
}

namespace Android.Text
{
    [Flags] public enum InputTypes { Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, TextVariationEmailAddress = 32, TextVariationPassword = 128, TextFlagMultiLine = 131072 }
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text, int start, int before, int after) { Text = text; Start = start; BeforeCount = before; AfterCount = after; }
        public string Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }
    public class AfterTextChangedEventArgs : EventArgs { }
}
namespace Android.Text.Method
{
    public interface IMovementMethod : IJavaObject { }
    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod { LinkMovementMethod() { } public static IMovementMethod Instance { get; } = new LinkMovementMethod(); }
}
namespace Android.Text.Style { public static class Placeholder { } }
