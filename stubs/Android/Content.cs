// Stands in for Android.Content (+PM, Res), Android.Database, Android.Preferences, Android.Provider, Android.Net and Android.OS as Xamarin binds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Uri = Android.Net.Uri;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity", InputMethodService = "input_method", NotificationService = "notification", WindowService = "window";
        static Phone P => Phone.Current;
        public virtual Java.Lang.Object GetSystemService(string name) => P.SystemService(name);
        public void StartActivity(Type activityType) => StartActivity(new Intent(this, activityType));
        public virtual void StartActivity(Intent intent) => P.StartActivity(this, intent, -1);
        public Resources Resources => P.Resources;
        public string PackageName => P.PackageName;
        public PackageManager PackageManager => P.PackageManager;
        public ContentResolver ContentResolver => P.ContentResolver;
        public AssetManager Assets => P.Assets;
        public string GetString(int resId) => Resources.GetString(resId);
        public Java.IO.File FilesDir => new Java.IO.File(Directory.CreateDirectory(Path.Combine(P.DataDir, "files")).FullName);
        /// <summary>
        /// The flags are ignored and the call always reports success.
        /// </summary>
        public bool BindService(Intent service, IServiceConnection conn, Bind flags) { P.BindService(service, conn); return true; }
        /// <summary>
        /// Does nothing; the connection is never told of a disconnect.
        /// </summary>
        public void UnbindService(IServiceConnection conn) { }
    }
    public class ContextWrapper : Context { }

    [Flags] public enum Bind { AutoCreate = 1 }
    public interface IServiceConnection : IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }
    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
    }
    public class ActivityNotFoundException : Exception { }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED", ActionView = "android.intent.action.VIEW",
            ActionSendto = "android.intent.action.SENDTO", ActionDial = "android.intent.action.DIAL", ActionGetContent = "android.intent.action.GET_CONTENT",
            ActionPick = "android.intent.action.PICK", ExtraSubject = "android.intent.extra.SUBJECT", ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";
        internal const string ActionChooser = "android.intent.action.CHOOSER", ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";
        internal Type Target;
        Bundle extras;
        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Target = type; }
        public Intent(Intent o) { Action = o.Action; Data = o.Data; Type = o.Type; Target = o.Target; Component = o.Component; Package = o.Package; if (o.extras != null) extras = new Bundle(o.extras); }
        public string Action { get; set; }
        public Uri Data { get; set; }
        public string Type { get; set; }
        public string Package { get; set; }
        public ComponentName Component { get; set; }
        public Bundle Extras => extras == null ? null : new Bundle(extras);
        Intent Put(string name, object value) { (extras ??= new Bundle()).Map[name] = value; return this; }
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable[] value) => Put(name, value);
        internal Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public Intent PutExtras(Bundle b) { foreach (var kv in b.Map) Put(kv.Key, kv.Value); return this; }
        public string GetStringExtra(string name) => extras?.GetString(name);
        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent SetData(Uri data) { Data = data; Type = null; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetComponent(ComponentName c) { Component = c; return this; }
        public Intent SetPackage(string p) { Package = p; return this; }
        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        public override string ToString()
        {
            var s = new StringBuilder("Intent {");
            if (Action != null) s.Append(" act=").Append(Action);
            if (Data != null) s.Append(" dat=").Append(Data);
            if (Type != null) s.Append(" typ=").Append(Type);
            if (Target != null || Component != null) s.Append(" cmp=").Append(Target?.Name ?? Component.ClassName);
            if (extras != null) s.Append(" (extras: ").Append(extras).Append(')');
            return s.Append(" }").ToString();
        }
    }

    public interface ISharedPreferences : IJavaObject
    {
        ISharedPreferencesEditor Edit();
        string GetString(string key, string defValue);
        bool Contains(string key);
    }
    public interface ISharedPreferencesEditor : IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
    }

    public abstract class BroadcastReceiver : Java.Lang.Object { public abstract void OnReceive(Context context, Intent intent); }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute { public string Permission { get; set; } }

    public class ContentValues : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();
        public void Put(string key, string value) => Map[key] = value;
        public void Put(string key, long value) => Map[key] = value;
        public void Put(string key, float value) => Map[key] = value;
    }
    public class ContentResolver : Java.Lang.Object
    {
        internal ContentResolver() { }
        public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) => Providers.Query(uri, projection, selection, selectionArgs, sortOrder);
        public Uri Insert(Uri uri, ContentValues values) => Providers.Insert(uri, values);
        public Stream OpenInputStream(Uri uri) => Providers.Open(uri);
    }

    public static class ContentUris { public static Uri WithAppendedId(Uri contentUri, long id) => Uri.Parse(contentUri.ToString().TrimEnd('/') + "/" + id); }

    public class ClipData : Java.Lang.Object
    {
        readonly Item item;
        ClipData(Item item) { this.item = item; }
        /// <summary>
        /// The label is dropped; only the text is kept.
        /// </summary>
        public static ClipData NewPlainText(string label, string text) => new ClipData(new Item(text));
        /// <summary>
        /// The index is ignored, so any index gives the one item, where Android throws for an index
        /// out of range.
        /// </summary>
        public Item GetItemAt(int index) => item;
        public class Item : Java.Lang.Object { public Item(string text) { Text = text; } public string Text { get; } }
    }

    public class Loader : Java.Lang.Object { public Loader(Context context) { } }
    public class CursorLoader : Loader
    {
        readonly Uri uri; readonly string[] projection, args; readonly string selection, sort;
        public CursorLoader(Context context, Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) : base(context)
        { this.uri = uri; this.projection = projection; this.selection = selection; args = selectionArgs; sort = sortOrder; }
        public Java.Lang.Object LoadInBackground() => (Java.Lang.Object)Providers.Query(uri, projection, selection, args, sort);
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    [Flags] public enum PackageInfoFlags { Activities = 1 }
    public class PackageManager : Java.Lang.Object
    {
        internal PackageManager() { }
        /// <summary>
        /// Package name and flags are ignored, so any name gives the app's own version; Android
        /// throws NameNotFoundException for an unknown package.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => new PackageInfo { VersionName = Phone.Current.VersionName, VersionCode = Phone.Current.VersionCode };
        /// <summary>
        /// Always empty, so no intent ever resolves to an activity.
        /// </summary>
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) => new List<ResolveInfo>();
    }
    public class PackageInfo : Java.Lang.Object { public string VersionName { get; internal set; } public int VersionCode { get; internal set; } }
    public class ResolveInfo : Java.Lang.Object { public ActivityInfo ActivityInfo { get; internal set; } }
    public class ActivityInfo : Java.Lang.Object { public string PackageName { get; internal set; } public string Name { get; internal set; } }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }
    public class Configuration : Java.Lang.Object { public Orientation Orientation { get; internal set; } = Orientation.Portrait; }
    public class Resources : Java.Lang.Object
    {
        internal Resources() { }
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
        public Configuration Configuration { get; } = new Configuration();
        public int GetIdentifier(string name, string defType, string defPackage) => AppRes.Id(defType, name);
        /// <summary>
        /// A missing string throws a plain Exception whose message names
        /// Resources.NotFoundException, not that exception type, so catch clauses for it will not
        /// match.
        /// </summary>
        public string GetString(int id) => AppRes.Text(id) ?? throw new Exception("Resources.NotFoundException: String resource ID #0x" + id.ToString("x"));
        public Android.Graphics.Color GetColor(int id) => AppRes.ColorOf(id);
        public TypedArray ObtainAttributes(IAttributeSet set, int[] attrs) => new TypedArray(attrs.Select(a => (set as XmlAttrs)?.Get(AppRes.Name("attr", a))).ToArray());
    }
    public class TypedArray : Java.Lang.Object
    {
        readonly string[] values;
        internal TypedArray(string[] values) { this.values = values; }
        string At(int i) => i < values.Length ? AppRes.Resolve(values[i]) : null;
        public float GetDimension(int index, float defValue) => At(index) is string s ? AppRes.Dimension(s) : defValue;
        public Android.Graphics.Color GetColor(int index, int defValue) => new Android.Graphics.Color(At(index) is string s ? AppRes.ParseColor(s) : defValue);
        public void Recycle() { }
    }
    public class AssetManager : Java.Lang.Object
    {
        internal AssetManager() { }
        static string Full(string p) => Path.Combine(Phone.Current.AppDir, "Assets", p ?? "");
        public string[] List(string path) => Directory.Exists(Full(path)) ? Directory.GetFileSystemEntries(Full(path)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];
        public Stream Open(string fileName) => File.OpenRead(Full(fileName));
    }
}

namespace Android.Database
{
    public interface ICursor : IJavaObject
    {
        int Count { get; }
        int Position { get; }
        bool MoveToFirst();
        bool MoveToNext();
        bool MoveToPosition(int position);
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => Phone.Current.Preferences(Phone.Current.PackageName + "_preferences");
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public static class Images
        {
            public static class Media
            {
                public static Uri ExternalContentUri { get; } = Uri.Parse("content://media/external/images/media");
                public static class InterfaceConsts { public const string Id = "_id", Data = "_data", DateTaken = "datetaken", MimeType = "mime_type", Orientation = "orientation", DisplayName = "_display_name"; }
            }
        }
    }
    public static class ContactsContract
    {
        public static class Contacts
        {
            public static Uri ContentUri { get; } = Uri.Parse("content://com.android.contacts/contacts");
            public static class InterfaceConsts { public const string Id = "_id", DisplayName = "display_name", HasPhoneNumber = "has_phone_number", PhotoUri = "photo_uri", PhotoThumbnailUri = "photo_thumb_uri"; }
            public static Stream OpenContactPhotoInputStream(ContentResolver cr, Uri contactUri) => Providers.Photo(contactUri);
        }
        public static class Data { public static Uri ContentUri { get; } = Uri.Parse("content://com.android.contacts/data"); }
        public static class DataColumns { public const string Data1 = "data1", Mimetype = "mimetype", ContactId = "contact_id"; }
        public static class CommonDataKinds
        {
            public static class Email
            {
                public const string ContentItemType = "vnd.android.cursor.item/email_v2", Address = "data1";
                public static Uri ContentUri { get; } = Uri.Parse("content://com.android.contacts/data/emails");
                public static class InterfaceConsts { public const string ContactId = "contact_id"; }
            }
            public static class Phone
            {
                public const string ContentItemType = "vnd.android.cursor.item/phone_v2", Number = "data1";
                public static Uri ContentUri { get; } = Uri.Parse("content://com.android.contacts/data/phones");
                public static class InterfaceConsts { public const string ContactId = "contact_id"; }
            }
            public static class StructuredName { public const string ContentItemType = "vnd.android.cursor.item/name", DisplayName = "data1", GivenName = "data2", FamilyName = "data3"; }
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string s;
        Uri(string s) { this.s = s; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromParts(string scheme, string ssp, string fragment) => new Uri(scheme + ":" + ssp + (fragment == null ? "" : "#" + fragment));
        public string Scheme => s.IndexOf(':') is int i && i > 0 ? s.Substring(0, i) : null;
        public string LastPathSegment => PathSegments.LastOrDefault();
        internal string[] PathSegments
        {
            get
            {
                var r = Scheme == null ? s : s.Substring(Scheme.Length + 1);
                if (Scheme != null && !r.StartsWith("//")) return new string[0];
                if (r.StartsWith("//")) r = r.IndexOf('/', 2) is int i && i > 0 ? r.Substring(i) : "";
                return r.Split('?', '#')[0].Split('/').Where(x => x.Length > 0).ToArray();
            }
        }
        public override string ToString() => s;
    }
    public class ConnectivityManager : Java.Lang.Object
    {
        internal ConnectivityManager() { }
        public NetworkInfo ActiveNetworkInfo => Phone.Current.Network ? new NetworkInfo() : null;
    }
    /// <summary>
    /// Always reports connected; Android can return a network that is still connecting.
    /// </summary>
    public class NetworkInfo : Java.Lang.Object { internal NetworkInfo() { } public bool IsConnected => true; }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map;
        public Bundle() { Map = new Dictionary<string, object>(); }
        internal Bundle(Bundle b) { Map = new Dictionary<string, object>(b.Map); }
        public string GetString(string key) => Map.TryGetValue(key, out var v) ? v as string : null;
        public int GetInt(string key, int defaultValue) => Map.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public bool GetBoolean(string key) => Map.TryGetValue(key, out var v) && v is bool b && b;
        public void PutBoolean(string key, bool value) => Map[key] = value;
        public void PutInt(string key, int value) => Map[key] = value;
        public void PutString(string key, string value) => Map[key] = value;
        internal void PutStringArray(string key, string[] value) => Map[key] = value;
        public ICollection<string> KeySet() => Map.Keys.ToList();
        public override string ToString() => string.Join(", ", Map.Select(kv => kv.Key + "=" + (kv.Value is Array a ? "[" + string.Join(", ", a.Cast<object>()) + "]" : kv.Value)));
    }
    public enum BuildVersionCodes { Lollipop = 21, M = 23 }
    public static class Build
    {
        /// <summary>
        /// Fixed at API level 23, so version checks always take the M branch.
        /// </summary>
        public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.M; }
        public static class VERSION_CODES { public const BuildVersionCodes Lollipop = BuildVersionCodes.Lollipop; }
    }
    public interface IBinder : IJavaObject { }
    public class Binder : Java.Lang.Object, IBinder { }
    public interface IParcelable : IJavaObject { }
    public static class Environment
    {
        public static string DirectoryPictures => "Pictures";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(Phone.Current.DataDir, "sdcard", type));
    }
}
