// Stands in for the Android system the app runs on (the stand-in's own Android.Host): one UI thread, the activity task, system services, and the API the Device host drives it with.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Android.Host
{
    public sealed class Phone
    {
        public static Phone Current { get; private set; }
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        volatile bool busy;
        internal int Ops;
        internal readonly SynchronizationContext UiContext;
        internal Application App;
        internal string PackageName, VersionName = "1.0";
        internal int VersionCode = 1;
        internal readonly Resources Resources = new Resources();
        internal readonly PackageManager PackageManager = new PackageManager();
        internal readonly ContentResolver ContentResolver = new ContentResolver();
        internal readonly AssetManager Assets = new AssetManager();
        readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>
        {
            [Context.ConnectivityService] = new ConnectivityManager(), [Context.InputMethodService] = new InputMethodManager(),
            [Context.NotificationService] = new NotificationManager(), [Context.WindowService] = new WindowManager()
        };
        readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        readonly Dictionary<string, SharedPrefs> prefs = new Dictionary<string, SharedPrefs>();
        internal readonly List<Activity> Task = new List<Activity>();
        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly SortedDictionary<int, Notification> notifications = new SortedDictionary<int, Notification>();
        readonly List<Intent> external = new List<Intent>();
        Activity pickFrom;
        int pickCode;
        Intent pickIntent;
        View focused;
        volatile bool network = true;
        internal ClipData Dragging;

        Phone(Assembly app, string dataDir)
        {
            AppAssembly = app;
            AppDir = Path.GetDirectoryName(app.Location) is string d && d.Length > 0 ? d : AppContext.BaseDirectory;
            DataDir = Path.GetFullPath(dataDir);
            foreach (var sub in new[] { "files", "gallery", "shared_prefs", Path.Combine("sdcard", "Pictures") }) Directory.CreateDirectory(Path.Combine(DataDir, sub));
            UiContext = new UiSync(this);
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        }

        public Assembly AppAssembly { get; }
        public string AppDir { get; }
        public string DataDir { get; }
        public List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>Starts the phone: loads the app's resources, creates its [Application] and starts its MainLauncher activity.</summary>
        public static Phone Boot(Assembly app, string dataDir)
        {
            var p = Current = new Phone(app, dataDir);
            p.thread.Start();
            p.Send(() =>
            {
                AppRes.Load(app, p.AppDir);
                var manifest = new[] { "AndroidManifest.xml", Path.Combine("Properties", "AndroidManifest.xml") }.Select(f => Path.Combine(p.AppDir, f)).FirstOrDefault(File.Exists);
                var m = manifest == null ? null : XDocument.Load(manifest).Root;
                XNamespace a = "http://schemas.android.com/apk/res/android";
                p.PackageName = (string)m?.Attribute("package") ?? app.GetName().Name.ToLowerInvariant();
                p.VersionName = (string)m?.Attribute(a + "versionName") ?? p.VersionName;
                p.VersionCode = int.TryParse((string)m?.Attribute(a + "versionCode"), out var code) ? code : p.VersionCode;
                var types = AppTypes(app);
                var appType = types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.IsDefined(typeof(ApplicationAttribute)));
                p.App = appType == null ? new Application() : (Application)(appType.GetConstructor(System.Type.EmptyTypes) != null ? Activator.CreateInstance(appType, true) : Activator.CreateInstance(appType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer));
                p.App.OnCreate();
                var launcher = types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true) ?? throw new InvalidOperationException("No [Activity(MainLauncher = true)] in " + app.GetName().Name);
                p.StartActivity(p.App, new Intent(p.App, launcher) { Action = "android.intent.action.MAIN" }, -1);
            });
            return p;
        }
        static Type[] AppTypes(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } }

        // ---- the UI thread ----
        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(UiContext);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                busy = true;
                Guard(action);
                if (queue.Count == 0 && Top?.Decor.observer is ViewTreeObserver o) Guard(o.LayoutPass);
                busy = queue.Count > 0;
            }
        }
        void Guard(Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                lock (Errors) Errors.Add(e);
                Console.Error.WriteLine("E/AndroidRuntime: " + e);
            }
        }
        public bool IsUiThread => Thread.CurrentThread == thread;
        public void Post(Action action) => queue.Add(action);
        public void Send(Action action) => Send<object>(() => { action(); return null; });
        public T Send<T>(Func<T> func)
        {
            if (IsUiThread) return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { result = func(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }
        internal static void Ui(Action action) { var p = Current; if (p == null || p.IsUiThread) action(); else p.Post(action); }

        /// <summary>Waits until the UI thread has nothing queued and the app's async work (async void handlers) has settled, or the app waits for the user (a dialog or a picker); false on timeout.</summary>
        public bool WaitIdle(int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            for (int quiet = 0; sw.ElapsedMilliseconds < timeoutMs; Thread.Sleep(10))
            {
                var idle = queue.Count == 0 && !busy && (Volatile.Read(ref Ops) <= 0 || dialogs.Count > 0 || pickIntent != null);
                quiet = idle ? quiet + 10 : 0;
                if (quiet >= 100) return true;
            }
            return false;
        }

        // ---- what the host reads ----
        internal Activity Top => Task.LastOrDefault();
        public IReadOnlyList<Activity> Activities => Send(() => Task.ToList());
        public Activity TopActivity => Send(() => Top);
        public string Title => Send(() => Top is Activity a ? (a as Android.Support.V7.App.AppCompatActivity)?.SupportActionBar is Android.Support.V7.App.ActionBar bar ? (bar.ShowTitle ? bar.Title : null) : Label(a) : null);
        public IMenu Menu => Send(() => (IMenu)Top?.Menu);
        public IReadOnlyList<Dialog> Dialogs => Send(() => dialogs.Where(d => d.Owner == Top || !(d.Owner is Activity)).ToList());
        public IReadOnlyList<Notification> Notifications => Send(() => notifications.Values.ToList());
        public IReadOnlyList<Intent> ExternalIntents { get { lock (external) return external.ToList(); } }
        public Intent PendingPick => pickIntent;
        /// <summary>The screen's view roots, topmost first: the content of each open dialog, then the top activity's window.</summary>
        public IReadOnlyList<View> Roots => Send(() => Dialogs.Reverse().Select(d => d.ContentView).Where(v => v != null).Concat(Top == null ? new View[0] : new View[] { Top.Decor }).ToList());
        public static IEnumerable<View> Walk(View v)
        {
            yield return v;
            if (v is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) foreach (var c in Walk(g.GetChildAt(i))) yield return c;
        }
        public int IdOf(string idName) => idName == "home" ? Android.Resource.Id.Home : AppRes.Id("id", idName);
        public string NameOf(int id) => id == Android.Resource.Id.Home ? "home" : id == Android.Resource.Id.Content ? "content" : AppRes.Name("id", id);
        /// <summary>The n-th view (0-based, in screen order) with that id name, or null.</summary>
        public View Find(string idName, int n = 0) { var id = IdOf(idName); return Send(() => Roots.SelectMany(Walk).Where(v => v.Id == id && id != 0).ElementAtOrDefault(n)); }
        public static bool IsShown(View v) { for (; v != null; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false; return true; }
        internal static string Label(Activity a) => a.GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? a.GetType().Name;

        // ---- what the host does ----
        public bool Click(View v) => Send(() =>
        {
            if (v == null || !v.Enabled || !IsShown(v)) return false;
            if (v is EditText) v.RequestFocus();
            for (var t = v; t != null; t = t.Parent as View) if (t.PerformClick() || t is EditText) return true; // as a touch: the first view up that takes it
            return false;
        });
        public bool LongClick(View v) => Send(() => v != null && v.Enabled && IsShown(v) && v.PerformLongClick());
        public bool Check(View v) => Send(() => v is CompoundButton && v.Enabled && IsShown(v) && v.PerformClick());
        /// <summary>Focuses a text field, clears it and types the text one character at a time.</summary>
        public bool Type(View v, string text) => Send(() =>
        {
            if (!(v is TextView t) || !v.Enabled || !IsShown(v)) return false;
            t.RequestFocus();
            if (t.Text.Length > 0) t.Text = "";
            foreach (var c in text ?? "") t.Text += c;
            return true;
        });
        /// <summary>Long-presses the source (which starts the drag) and drops what it dragged onto the target.</summary>
        public bool Drag(View from, View onto) => Send(() =>
        {
            Dragging = null;
            if (onto == null || !LongClick(from) || Dragging == null) return false;
            onto.DispatchDragEvent(new DragEvent(DragAction.Drop, Dragging));
            Dragging = null;
            return true;
        });
        /// <summary>Presses the button with that text on the topmost dialog that has it.</summary>
        public bool Answer(string buttonText) => Send(() =>
        {
            var b = Dialogs.SelectMany(d => d.Actions).LastOrDefault(x => string.Equals(x.Key, buttonText, StringComparison.OrdinalIgnoreCase));
            b.Value?.Invoke();
            return b.Value != null;
        });
        /// <summary>Selects the options-menu item with that id name ("home" is the Up button); false when absent or disabled.</summary>
        public bool SelectMenu(string idName) => Send(() =>
        {
            var id = IdOf(idName);
            var item = Top?.Menu?.FindItem(id) ?? (id == Android.Resource.Id.Home && Top != null ? new MenuItem(id, "home", true) : null);
            if (item == null || !item.IsEnabled) return false;
            Top.SelectMenuItem(item);
            return true;
        });
        /// <summary>The Back key: cancels a pending picker, else dismisses a cancelable dialog fragment, else OnBackPressed; message dialogs need an answer.</summary>
        public void Back() => Send(() =>
        {
            if (pickIntent != null) { DeliverResult(Result.Canceled, null); return; }
            var d = Dialogs.LastOrDefault();
            if (d?.Fragment != null) { if (d.Fragment.Cancelable) d.Fragment.Dismiss(); return; }
            if (d == null) Top?.OnBackPressed();
        });
        /// <summary>Answers the picker the app started for a result (see PendingPick).</summary>
        public bool DeliverResult(Result resultCode, Intent data) => Send(() =>
        {
            var a = pickFrom;
            if (pickIntent == null) return false;
            pickIntent = null; pickFrom = null;
            if (a.Finishing || a.Destroyed) return true;
            a.Start();
            a.DeliverResult(pickCode, resultCode, data);
            a.Resume();
            BuildMenu(a);
            return true;
        });
        /// <summary>Starts an activity by class name as `am start` would; extras that parse as int are put as int.</summary>
        public void Start(string activity, IDictionary<string, string> extras = null) => Send(() =>
        {
            var t = AppRes.FindType(activity) ?? throw new ArgumentException("No activity " + activity);
            var i = new Intent(App, t);
            foreach (var kv in extras ?? new Dictionary<string, string>()) if (int.TryParse(kv.Value, out var n)) i.PutExtra(kv.Key, n); else i.PutExtra(kv.Key, kv.Value);
            StartActivity(App, i, -1);
        });
        /// <summary>A push message from GCM: an intent with these extras to the app's GCM receiver.</summary>
        public void Push(IDictionary<string, string> extras)
        {
            var i = new Intent(Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE);
            foreach (var kv in extras) i.PutExtra(kv.Key, kv.Value);
            Post(() => SendBroadcast(i));
        }
        /// <summary>Taps the n-th notification (0-based): its PendingIntent is sent; auto-cancel ones go away.</summary>
        public bool TapNotification(int index) => Send(() =>
        {
            var kv = notifications.ElementAtOrDefault(index);
            if (kv.Value == null) return false;
            if (kv.Value.AutoCancel) notifications.Remove(kv.Key);
            kv.Value.ContentIntent?.Send();
            return true;
        });
        /// <summary>The network state ConnectivityManager reports; setting it broadcasts android.net.conn.CONNECTIVITY_CHANGE.</summary>
        public bool Network
        {
            get => network;
            set { network = value; Post(() => SendBroadcast(new Intent("android.net.conn.CONNECTIVITY_CHANGE"))); }
        }

        // ---- activity task ----
        internal void StartActivity(Context from, Intent intent, int requestCode)
        {
            var t = intent.Target ?? (intent.Component != null ? AppRes.FindType(intent.Component.ClassName) : null);
            if (t != null && typeof(Activity).IsAssignableFrom(t)) { Post(() => Launch(from as Activity, intent, requestCode, t)); return; }
            lock (external) external.Add(intent);
            if (requestCode >= 0 && from is Activity a) Post(() => { pickFrom = a; pickCode = requestCode; pickIntent = intent; a.Stop(); });
        }
        void Launch(Activity from, Intent intent, int requestCode, Type t)
        {
            var top = Top;
            if (t.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTask && Task.LastOrDefault(a => a.GetType() == t && !a.Finishing) is Activity existing)
            {
                foreach (var a in Task.SkipWhile(a => a != existing).Skip(1)) a.Finishing = true;
                top?.Pause();
                existing.NewIntent(intent);
                Reconcile();
                return;
            }
            top?.Pause();
            var act = (Activity)Activator.CreateInstance(t, true);
            act.Intent = intent;
            if (requestCode >= 0) { act.ResultTo = from; act.RequestCode = requestCode; }
            Task.Add(act);
            act.Create();
            act.Resume();
            BuildMenu(act);
            Reconcile();
        }
        internal void Finish(Activity a, bool affinity) => Post(() =>
        {
            if (affinity) foreach (var x in Task.Take(Task.IndexOf(a) + 1)) x.Finishing = true;
            a.Finishing = true;
            Reconcile();
        });
        internal void NavigateUp(Activity a, Type parent) => Post(() =>
        {
            var p = Task.LastOrDefault(x => x.GetType() == parent && !x.Finishing);
            if (p == null) { a.Finishing = true; Launch(a, new Intent(a, parent), -1, parent); return; }
            foreach (var x in Task.SkipWhile(x => x != p).Skip(1)) x.Finishing = true;
            Reconcile();
        });
        void Reconcile()
        {
            var gone = Task.Where(a => a.Finishing).ToList();
            foreach (var a in gone) a.Pause();
            Task.RemoveAll(a => a.Finishing);
            var top = Top;
            if (top != null && !top.Resumed && top != pickFrom)
            {
                top.Start();
                foreach (var a in gone.Where(g => g.ResultTo == top)) top.DeliverResult(a.RequestCode, a.ResultCode, a.ResultData);
                top.Resume();
                BuildMenu(top);
            }
            foreach (var a in Task.Where(a => a != top)) a.Stop();
            foreach (var a in gone) { a.Destroy(); dialogs.RemoveAll(d => d.Owner == a); }
        }
        internal void BuildMenu(Activity a) { var m = new Menu(); a.Menu = m; a.CreateMenu(m); }

        // ---- system services ----
        internal Java.Lang.Object SystemService(string name) => services.TryGetValue(name, out var s) ? s : null;
        internal Service Service(Type t) { lock (running) return running.TryGetValue(t, out var s) ? s : running[t] = (Service)Activator.CreateInstance(t, true); }
        internal void BindService(Intent service, IServiceConnection conn) => Post(() => conn.OnServiceConnected(new ComponentName(PackageName, service.Target.FullName), Service(service.Target).OnBind(service)));
        internal void SendBroadcast(Intent intent)
        {
            foreach (var t in AppTypes(AppAssembly).Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract))
                if (t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
                    ((BroadcastReceiver)Activator.CreateInstance(t, true)).OnReceive(App, intent);
        }
        internal ISharedPreferences Preferences(string name) { lock (prefs) return prefs.TryGetValue(name, out var p) ? p : prefs[name] = new SharedPrefs(Path.Combine(DataDir, "shared_prefs", name + ".json")); }
        internal void Notify(int id, Notification n) => Ui(() => notifications[id] = n);
        internal void ShowDialog(Dialog d) => Ui(() => { if (!dialogs.Contains(d)) dialogs.Add(d); });
        internal void HideDialog(Dialog d) => Ui(() => dialogs.Remove(d));
        internal void Focus(View v)
        {
            if (focused == v) return;
            var old = focused;
            focused = v;
            if (old != null && old.RootView == v.RootView) old.RaiseFocus(false);
            v.RaiseFocus(true);
        }
        internal void Detached(View v)
        {
            for (var x = focused; x != null; x = x.Parent as View)
                if (x == v) { var old = focused; focused = null; old.RaiseFocus(false); return; }
        }

        sealed class UiSync : SynchronizationContext
        {
            readonly Phone p;
            public UiSync(Phone p) { this.p = p; }
            public override void Post(SendOrPostCallback d, object state) => p.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => p.Send(() => d(state));
            public override void OperationStarted() => Interlocked.Increment(ref p.Ops);
            public override void OperationCompleted() => Interlocked.Decrement(ref p.Ops);
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
