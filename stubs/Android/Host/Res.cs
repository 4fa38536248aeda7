// Stands in for Android's resource system: the app's Resource ids by reflection, Resources/values, layout and menu XML inflation, android:onClick dispatch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Path = System.IO.Path;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    sealed class XmlAttrs : Java.Lang.Object, IAttributeSet
    {
        readonly XElement e;
        public XmlAttrs(XElement e) { this.e = e; }
        public string GetAttributeValue(string namespaceUri, string attribute) => (string)e.Attribute(XName.Get(attribute, namespaceUri ?? ""));
        internal string Get(string localName) => localName == null ? null : e.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;
    }

    static class AppRes
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();
        static readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        static readonly Dictionary<string, XElement> xml = new Dictionary<string, XElement>();
        static Dictionary<string, Type> types;
        static Assembly app;
        static string dir;
        static int synthetic = 0x7e000000;

        static string Kind(string k) { k = k.ToLowerInvariant(); return k == "attr" ? "attribute" : k == "dimen" ? "dimension" : k; }
        internal static void Load(Assembly appAssembly, string appDir)
        {
            app = appAssembly; dir = appDir;
            var r = appAssembly.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Id") != null);
            foreach (var n in r?.GetNestedTypes() ?? new Type[0])
                foreach (var f in n.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                    Register(n.Name, f.Name, (int)f.GetValue(null));
            var vals = Path.Combine(dir, "Resources", "values");
            if (Directory.Exists(vals))
                foreach (var e in Directory.GetFiles(vals, "*.xml").SelectMany(f => XDocument.Load(f).Root.Elements()))
                    if ((string)e.Attribute("name") is string name) values[e.Name.LocalName + "/" + name] = e.Value;
        }
        static void Register(string kind, string name, int id)
        {
            kind = Kind(kind);
            if (!ids.ContainsKey(kind)) { ids[kind] = new Dictionary<string, int>(); names[kind] = new Dictionary<int, string>(); }
            ids[kind][name] = id;
            names[kind].TryAdd(id, name);
        }
        internal static int Id(string kind, string name) => name != null && ids.TryGetValue(Kind(kind), out var m) && m.TryGetValue(name, out var id) ? id : 0;
        internal static string Name(string kind, int id) => names.TryGetValue(Kind(kind), out var m) && m.TryGetValue(id, out var n) ? n : null;
        static int IdRef(string r)
        {
            if (r == "@android:id/content") return Android.Resource.Id.Content;
            var name = r.Substring(r.IndexOf('/') + 1);
            var id = Id("id", name);
            if (id == 0) Register("id", name, id = ++synthetic);
            return id;
        }
        static string Value(string kind, string name) => name != null && values.TryGetValue(kind + "/" + name, out var v) ? Resolve(v) : null;
        /// <summary>
        /// A string id with no entry gives null here, unlike Android's Resources.getString, which
        /// throws Resources.NotFoundException.
        /// </summary>
        internal static string Text(int id) => Value("string", Name("string", id));
        internal static string Resolve(string v)
        {
            if (v == null || !v.StartsWith("@") || !v.Contains('/')) return v;
            var kind = v.Substring(1, v.IndexOf('/') - 1);
            return Value(kind, v.Substring(v.IndexOf('/') + 1)) ?? v;
        }
        /// <summary>
        /// An unknown color id gives 0, a transparent color, here, unlike Android's getColor, which
        /// throws Resources.NotFoundException.
        /// </summary>
        internal static Color ColorOf(int id) => id == Android.Resource.Color.Black ? Color.Black : new Color(ParseColor(Value("color", Name("color", id))));
        internal static int ParseColor(string s)
        {
            s = Resolve(s)?.TrimStart('#') ?? "";
            if (s.Length == 3 || s.Length == 4) s = string.Concat(s.Select(c => new string(c, 2)));
            var v = uint.TryParse(s, NumberStyles.HexNumber, null, out var x) ? x : 0;
            return unchecked((int)(s.Length == 6 ? v | 0xFF000000 : v));
        }
        internal static float Dimension(string s)
        {
            s = Resolve(s);
            var num = new string(s.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            var v = float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
            // Every unit but px is multiplied by density here, so sp ignores the font scale and
            // pt, in and mm count as dp, unlike Android, which converts each unit on its own.
            return s.EndsWith("px") ? v : v * Phone.Current.Resources.DisplayMetrics.Density;
        }
        static int Size(string s) => s == "match_parent" || s == "fill_parent" ? ViewGroup.LayoutParams.MatchParent : s == null || s == "wrap_content" ? ViewGroup.LayoutParams.WrapContent : (int)Dimension(s);
        /// <summary>
        /// An unknown drawable id still yields a drawable here, named by the number, where Android
        /// throws Resources.NotFoundException.
        /// </summary>
        internal static Drawable Drawable(int id) => new BitmapDrawable("@drawable/" + (Name("drawable", id) ?? id.ToString()));
        internal static string FilePath(string uri)
        {
            const string asset = "file:///android_asset/";
            if (uri.StartsWith(asset)) return Path.Combine(dir, "Assets", uri.Substring(asset.Length));
            return uri.StartsWith("file://") ? uri.Substring(7) : uri.StartsWith("file:") ? uri.Substring(5) : uri;
        }

        internal static Type FindType(string name)
        {
            if (types == null || !types.ContainsKey(name.ToLowerInvariant()))
            {
                types = new Dictionary<string, Type>();
                foreach (var t in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null); } }))
                    if (t.FullName != null) types.TryAdd(t.FullName.ToLowerInvariant(), t);
                foreach (var t in app.GetTypes()) types.TryAdd(t.Name.ToLowerInvariant(), t);
            }
            return types.TryGetValue(name.ToLowerInvariant(), out var r) ? r : null;
        }
        static XElement Xml(string folder, string name)
        {
            var key = folder + "/" + name;
            if (!xml.TryGetValue(key, out var e)) xml[key] = e = XDocument.Load(Path.Combine(dir, "Resources", folder, name + ".xml")).Root;
            return e;
        }

        internal static View Inflate(Context ctx, int layoutId, ViewGroup root, bool attach)
        {
            var name = Name("layout", layoutId) ?? throw new InvalidOperationException("Resources.NotFoundException: layout 0x" + layoutId.ToString("x"));
            var v = Build(ctx, Xml("layout", name), root);
            if (!attach || root == null) return v;
            root.AddView(v);
            return root;
        }
        static View Build(Context ctx, XElement e, ViewGroup parent)
        {
            string Attr(string n) => (string)e.Attribute(A + n) ?? (string)e.Attribute(n);
            var tag = e.Name.LocalName;
            View v;
            if (tag == "include")
            {
                var layout = Attr("layout");
                v = Build(ctx, Xml("layout", layout.Substring(layout.IndexOf('/') + 1)), parent);
                if (Attr("id") is string incId) v.Id = IdRef(incId);
                return v;
            }
            if (tag == "fragment")
            {
                var type = FindType(Attr("name") ?? Attr("class")) ?? throw new InvalidOperationException("InflateException: no fragment class " + (Attr("name") ?? Attr("class")));
                var id = IdRef(Attr("id"));
                v = ((Activity)ctx).FragmentManager.Add((Fragment)Activator.CreateInstance(type, true), id, Attr("tag"), parent) ?? new View(ctx);
                if (v.Id == 0) v.Id = id;
            }
            else
            {
                var type = (tag.Contains('.') ? FindType(tag) : new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(n => typeof(View).Assembly.GetType(n + tag)).FirstOrDefault(t => t != null))
                    ?? throw new InvalidOperationException("InflateException: unknown view <" + tag + ">");
                var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
                v = (View)(ctor != null ? ctor.Invoke(new object[] { ctx, new XmlAttrs(e) }) : Activator.CreateInstance(type, ctx));
                if (Attr("id") is string id) v.Id = IdRef(id);
                v.Visibility = Attr("visibility") == "gone" ? ViewStates.Gone : Attr("visibility") == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
                if (Attr("enabled") == "false") v.Enabled = false;
                v.OnClickName = Attr("onClick");
                if (v is TextView t)
                {
                    if (Attr("text") is string text) t.Text = Resolve(text);
                    t.Hint = Resolve(Attr("hint"));
                    // Any inputType value outside these five becomes plain text here, so flags
                    // such as textCapSentences lose their own bits, which Android keeps.
                    if (Attr("inputType") is string it)
                        t.InputType = it.Split('|').Select(x => x switch { "textPassword" => InputTypes.ClassText | InputTypes.TextVariationPassword, "textEmailAddress" => InputTypes.ClassText | InputTypes.TextVariationEmailAddress, "number" => InputTypes.ClassNumber, "phone" => InputTypes.ClassPhone, "textMultiLine" => InputTypes.ClassText | InputTypes.TextFlagMultiLine, _ => InputTypes.ClassText }).Aggregate((a, b) => a | b);
                }
                if (v is CompoundButton cb && Attr("checked") == "true") cb.Checked = true;
                if (v is ImageView iv && Attr("src") is string src) iv.SetImageDrawable(new BitmapDrawable(src));
                if (Attr("background") is string bg)
                {
                    if (bg.StartsWith("#") || bg.StartsWith("@color/")) v.SetBackgroundColor(new Color(ParseColor(bg)));
                    else v.SetBackgroundDrawable(new BitmapDrawable(bg));
                }
                if (v is LinearLayout ll && Attr("orientation") == "vertical") ll.Orientation = Orientation.Vertical;
            }
            var w = Size(Attr("layout_width"));
            var h = Size(Attr("layout_height"));
            v.LayoutParameters = parent?.GenerateLayoutParams(w, h) ?? new ViewGroup.MarginLayoutParams(w, h);
            if (v is ViewGroup g && tag != "fragment") foreach (var c in e.Elements()) g.AddView(Build(ctx, c, g));
            return v;
        }

        internal static void InflateMenu(int menuRes, Menu menu)
        {
            var name = Name("menu", menuRes) ?? throw new InvalidOperationException("Resources.NotFoundException: menu 0x" + menuRes.ToString("x"));
            // Only id, title and enabled are read, and items inside groups or submenus are
            // flattened into one list; an item without an id gets a generated id where Android's
            // MenuInflater uses 0.
            foreach (var i in Xml("menu", name).Descendants().Where(x => x.Name.LocalName == "item"))
                menu.Items.Add(new MenuItem(IdRef((string)i.Attribute(A + "id") ?? "@+id/none"), Resolve((string)i.Attribute(A + "title")), (string)i.Attribute(A + "enabled") != "false"));
        }

        internal static void InvokeOnClick(View v, string name)
        {
            var ctx = v.Context;
            var methods = ctx.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Android accepts only a public method of this name taking a View; this stub also
            // takes non-public methods, any one-parameter method, or an Export name match.
            var m = methods.FirstOrDefault(x => x.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == name) ?? methods.FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 1)
                ?? throw new InvalidOperationException("Could not find method " + name + "(View) in " + ctx.GetType().Name + " for android:onClick");
            try { m.Invoke(ctx, new object[] { v }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
