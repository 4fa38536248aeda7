// Stands in for Android.App as Xamarin binds it: activities, application, fragments and dialogs, services, notifications, loaders, manifest attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class Activity : ContextWrapper
    {
        internal bool Created, Started, Resumed, Finishing, Destroyed;
        internal Activity ResultTo;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal readonly FrameLayout Decor, Content;
        internal Menu Menu;
        internal readonly List<Fragment> Deferred = new List<Fragment>();
        FragmentManager fm;
        LoaderManager lm;
        Window window;

        public Activity()
        {
            Decor = new FrameLayout(this);
            Content = new FrameLayout(this) { Id = Android.Resource.Id.Content };
            Decor.AddView(Content);
        }
        public Intent Intent { get; set; }
        public Window Window => window ??= new Window(Decor);
        public FragmentManager FragmentManager => fm ??= new FragmentManager(this);
        public LoaderManager LoaderManager => lm ??= new LoaderManager();
        public MenuInflater MenuInflater => new MenuInflater();
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public void SetContentView(int layoutResID) { Content.RemoveAllViews(); Content.AddView(LayoutInflater.Inflate(layoutResID, Content, false)); }
        public View FindViewById(int id) => Decor.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public void RunOnUiThread(Action action) => Phone.Ui(action);
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }
        public void Finish() => Phone.Current.Finish(this, false);
        public void FinishAffinity() => Phone.Current.Finish(this, true);
        public void StartActivityForResult(Intent intent, int requestCode) => Phone.Current.StartActivity(this, intent, requestCode);
        public void InvalidateOptionsMenu() => Phone.Current.Post(() => { if (!Destroyed) Phone.Current.BuildMenu(this); });

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        protected virtual void OnNewIntent(Intent intent) { }
        public virtual void OnBackPressed() { if (!FragmentManager.PopBackStackImmediate()) Finish(); }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnConfigurationChanged(Configuration newConfig) { }

        internal void Create()
        {
            // The saved-state bundle is always null here, and OnSaveInstanceState and
            // OnRestoreInstanceState are never called, so an activity always starts as new.
            // Android passes the saved bundle when it recreates an activity.
            OnCreate(null);
            Created = true;
            foreach (var f in Deferred.ToList()) f.OnActivityCreated(null);
            Deferred.Clear();
            Start();
            OnPostCreate(null);
        }
        internal void Start() { if (Started) return; Started = true; OnStart(); }
        internal void Resume() { if (Resumed) return; Start(); Resumed = true; OnResume(); }
        internal void Pause() { if (!Resumed) return; Resumed = false; OnPause(); }
        internal void Stop() { Pause(); if (!Started) return; Started = false; OnStop(); }
        internal void Destroy() { Stop(); if (Destroyed) return; Destroyed = true; OnDestroy(); }
        internal void NewIntent(Intent i) => OnNewIntent(i);
        internal void DeliverResult(int requestCode, Result code, Intent data) => OnActivityResult(requestCode, code, data);
        internal void CreateMenu(Menu m)
        {
            OnCreateOptionsMenu(m);
            foreach (var f in MenuFragments) f.OnCreateOptionsMenu(m, MenuInflater);
            OnPrepareOptionsMenu(m);
            foreach (var f in MenuFragments) f.OnPrepareOptionsMenu(m);
        }
        internal bool SelectMenuItem(IMenuItem item)
        {
            if (OnOptionsItemSelected(item) || MenuFragments.Any(f => f.OnOptionsItemSelected(item))) return true;
            var parent = GetType().GetCustomAttributes(typeof(ActivityAttribute), true).OfType<ActivityAttribute>().FirstOrDefault()?.ParentActivity;
            if (item.ItemId != Android.Resource.Id.Home || parent == null) return false;
            Phone.Current.NavigateUp(this, parent);
            return true;
        }
        List<Fragment> MenuFragments => fm == null ? new List<Fragment>() : fm.Added.Where(f => f.HasMenu).ToList();
    }

    public class Application : ContextWrapper
    {
        public static Context Context => Phone.Current?.App;
        public static SynchronizationContext SynchronizationContext => Phone.Current?.UiContext;
        public Application() { }
        /// <summary>
        /// Both arguments are ignored; in Xamarin this constructor ties the managed object to its
        /// existing Java peer.
        /// </summary>
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }
        public virtual void OnCreate() { }
    }

    public class Fragment : Java.Lang.Object
    {
        internal Activity activity;
        internal FragmentManager Manager;
        internal int ContainerId;
        internal string Tag;
        internal View view;
        internal bool HasMenu;
        public Activity Activity => activity;
        public FragmentManager FragmentManager => Manager;
        public Resources Resources => Phone.Current.Resources;
        /// <summary>
        /// Only stored; the stub never reads it, while Android keeps such a fragment across
        /// activity recreation.
        /// </summary>
        public bool RetainInstance { get; set; }
        public void SetHasOptionsMenu(bool hasMenu) { HasMenu = hasMenu; activity?.InvalidateOptionsMenu(); }
        public virtual void OnAttach(Activity activity) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnDestroyView() { }
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual void OnPrepareOptionsMenu(IMenu menu) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
    }

    public class DialogFragment : Fragment
    {
        internal Dialog dialog;
        public DialogFragment() { }
        public Dialog Dialog => dialog;
        public bool Cancelable { get; set; } = true;
        public bool ShowsDialog { get; set; } = true;
        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);
        public void Show(FragmentManager manager, string tag) { ShowsDialog = true; manager.BeginTransaction().Add(0, this, tag).Commit(); }
        public void Dismiss() => Phone.Ui(() => Manager?.Remove(this, true));
    }

    public class Dialog : Java.Lang.Object
    {
        internal readonly Context Owner;
        internal readonly List<KeyValuePair<string, Action>> Actions = new List<KeyValuePair<string, Action>>();
        internal DialogFragment Fragment;
        public Dialog(Context context) { Owner = context; }
        public Window Window { get; } = new Window(null);
        public string TitleText { get; private set; }
        public string MessageText { get; internal set; }
        public View ContentView { get; private set; }
        public IReadOnlyList<string> Buttons => Actions.Select(a => a.Key).ToList();
        public void SetTitle(string title) => TitleText = title;
        /// <summary>
        /// Always true and changes nothing; Android returns whether the feature is supported.
        /// </summary>
        public bool RequestWindowFeature(int featureId) => true;
        public void SetContentView(View view) => ContentView = view;
        public void Show() => Phone.Current.ShowDialog(this);
        public void Dismiss() => Phone.Current.HideDialog(this);
    }

    public enum FragmentTransit { None = 0, FragmentOpen = 4097 }
    class FragmentOp { public char Kind; public int Container; public Fragment F; public string Tag; public List<Fragment> Removed = new List<Fragment>(); }

    public class FragmentManager : Java.Lang.Object
    {
        readonly Activity act;
        internal readonly List<Fragment> Added = new List<Fragment>();
        readonly List<List<FragmentOp>> back = new List<List<FragmentOp>>();
        internal FragmentManager(Activity activity) { act = activity; }
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        public Fragment FindFragmentById(int id) => Added.LastOrDefault(f => f.ContainerId == id);
        public T FindFragmentById<T>(int id) where T : Fragment => (T)FindFragmentById(id);
        public Fragment FindFragmentByTag(string tag) => Added.LastOrDefault(f => f.Tag == tag);
        public void PopBackStack() => Phone.Ui(() => PopBackStackImmediate());
        /// <summary>
        /// Internal in this stub, while Android's FragmentManager has it public.
        /// </summary>
        internal bool PopBackStackImmediate()
        {
            if (back.Count == 0) return false;
            var e = back[back.Count - 1];
            back.RemoveAt(back.Count - 1);
            for (int i = e.Count - 1; i >= 0; i--)
            {
                if (e[i].Kind != 'r') Remove(e[i].F, false);
                foreach (var r in e[i].Removed) Add(r, r.ContainerId, r.Tag, null);
            }
            return true;
        }
        internal void Execute(List<FragmentOp> ops, bool addToBack)
        {
            foreach (var o in ops)
            {
                if (o.Kind != 'a') foreach (var f in Added.Where(x => o.Kind == 'r' ? x == o.F : x.ContainerId == o.Container && x != o.F).ToList()) { o.Removed.Add(f); Remove(f, false); }
                if (o.Kind != 'r') Add(o.F, o.Container, o.Tag, null);
            }
            if (addToBack) back.Add(ops);
        }
        internal View Add(Fragment f, int container, string tag, ViewGroup layoutParent)
        {
            if (Added.Contains(f)) return f.view;
            var parent = layoutParent ?? (container == 0 ? null : act.FindViewById(container) as ViewGroup);
            if (container != 0 && parent == null) throw new ArgumentException("No view found for id 0x" + container.ToString("x") + " (" + AppRes.Name("id", container) + ") for fragment " + f.GetType().Name);
            f.activity = act; f.Manager = this; f.ContainerId = container; f.Tag = tag ?? f.Tag;
            Added.Add(f);
            var d = f as DialogFragment;
            if (d != null) d.ShowsDialog = container == 0;
            f.OnAttach(act);
            f.OnCreate(null);
            if (d != null && d.ShowsDialog) { d.dialog = d.OnCreateDialog(null); d.dialog.Fragment = d; }
            var v = f.view = f.OnCreateView(act.LayoutInflater, parent, null);
            if (d?.dialog != null) { d.dialog.SetContentView(v); d.dialog.Show(); }
            else if (v != null && layoutParent == null && parent != null) parent.AddView(v);
            if (act.Created) f.OnActivityCreated(null); else act.Deferred.Add(f);
            if (f.HasMenu) act.InvalidateOptionsMenu();
            return v;
        }
        internal void Remove(Fragment f, bool dismissed)
        {
            if (!Added.Remove(f)) return;
            if (dismissed) back.RemoveAll(e => e.Any(o => o.F == f));
            if (f is DialogFragment d && d.dialog != null) { d.dialog.Dismiss(); d.dialog = null; }
            f.OnDestroyView();
            (f.view?.Parent as ViewGroup)?.RemoveView(f.view);
            f.view = null;
            if (f.HasMenu) act.InvalidateOptionsMenu();
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager fm;
        readonly List<FragmentOp> ops = new List<FragmentOp>();
        bool back;
        internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }
        FragmentTransaction Op(char kind, int container, Fragment f, string tag) { ops.Add(new FragmentOp { Kind = kind, Container = container, F = f, Tag = tag }); return this; }
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Op('a', containerViewId, fragment, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Op('p', containerViewId, fragment, null);
        public FragmentTransaction Remove(Fragment fragment) => Op('r', 0, fragment, null);
        /// <summary>
        /// The transit is ignored, so no animation runs.
        /// </summary>
        public FragmentTransaction SetTransition(FragmentTransit transit) => this;
        /// <summary>
        /// The name is dropped; Android keeps it so a named entry can be popped.
        /// </summary>
        public FragmentTransaction AddToBackStack(string name) { back = true; return this; }
        /// <summary>
        /// Always returns 0; Android returns the back stack entry's identifier when AddToBackStack
        /// was called, and a negative number otherwise.
        /// </summary>
        public int Commit() { Phone.Ui(() => fm.Execute(ops, back)); return 0; }
    }

    public class LoaderManager : Java.Lang.Object
    {
        internal LoaderManager() { }
        public interface ILoaderCallbacks : IJavaObject
        {
            Loader OnCreateLoader(int id, Bundle args);
            void OnLoadFinished(Loader loader, Java.Lang.Object data);
            void OnLoaderReset(Loader loader);
        }
        public Loader InitLoader(int id, Bundle args, ILoaderCallbacks callbacks)
        {
            // Every call asks the callbacks for a new loader; Android reuses an existing loader
            // with the same id.
            var loader = callbacks.OnCreateLoader(id, args);
            // The query runs inside a posted UI-thread action rather than on a background thread,
            // and loaders other than CursorLoader deliver null data.
            Phone.Current.Post(() => callbacks.OnLoadFinished(loader, (loader as CursorLoader)?.LoadInBackground()));
            return loader;
        }
    }

    /// <summary>
    /// OnBind is virtual and returns null here; Android declares it abstract, so every real service
    /// must implement it.
    /// </summary>
    public abstract class Service : ContextWrapper { public virtual IBinder OnBind(Intent intent) => null; }
    public abstract class IntentService : Service
    {
        protected abstract void OnHandleIntent(Intent intent);
        internal void Handle(Intent intent) => OnHandleIntent(intent);
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager() { }
        public void Notify(int id, Notification notification) => Phone.Current.Notify(id, notification);
    }
    public class Notification : Java.Lang.Object
    {
        internal bool AutoCancel;
        public Bundle Extras { get; } = new Bundle();
        public PendingIntent ContentIntent { get; internal set; }
        public int Number { get; internal set; }
        public string TickerText { get; internal set; }
    }
    public enum NotificationPriority { Min = -2, Low = -1, Default = 0, High = 1, Max = 2 }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 134217728 }
    public class PendingIntent : Java.Lang.Object
    {
        readonly Context context;
        readonly Intent intent;
        PendingIntent(Context context, Intent intent) { this.context = context; this.intent = intent; }
        /// <summary>
        /// The request code and flags are ignored and the intent is copied, so each call makes an
        /// independent PendingIntent. Android matches intents by request code and uses
        /// UpdateCurrent to refresh an existing one's extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, new Intent(intent));
        public void Send() => context.StartActivity(new Intent(intent));
        public override string ToString() => intent.ToString();
    }
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public Type ParentActivity { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ApplicationAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ServiceAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
    }
}
