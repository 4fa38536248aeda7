// Stands in for the phone's display: the top activity, its shown views, options menu, dialogs, notifications and intents for other apps, as text.
using System.IO;
using System.Linq;
using System.Text;
using Android.Graphics.Drawables;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Views;
using Android.Widget;
using Host = Android.Host.Phone;

namespace Device
{
    static class Screen
    {
        /// <summary>Runs on the UI thread; intents for other apps before index intentsSeen were shown after an earlier command.</summary>
        internal static string Print(Host host, int intentsSeen)
        {
            var top = host.TopActivity;
            if (top == null) return "(home screen: no activity of the app)";
            var s = new StringBuilder(top.GetType().Name);
            if (host.Title is string title) s.Append(' ').Append(Quote(title));
            Tree(s, host, top.Window.DecorView, 1);
            var menu = host.Menu;
            if (menu != null && menu.Size() > 0)
                s.Append("\nmenu:").Append(string.Concat(Enumerable.Range(0, menu.Size()).Select(menu.GetItem)
                    .Select(m => " " + (host.NameOf(m.ItemId) ?? m.ItemId.ToString()) + (m.IsEnabled ? "" : "(disabled)"))));
            foreach (var d in host.Dialogs)
            {
                s.Append("\ndialog");
                if (!string.IsNullOrEmpty(d.TitleText)) s.Append(' ').Append(Quote(d.TitleText));
                if (!string.IsNullOrEmpty(d.MessageText)) s.Append(": ").Append(Quote(d.MessageText));
                foreach (var b in d.Buttons) s.Append(" [").Append(b).Append(']');
                Tree(s, host, d.ContentView, 1);
            }
            int i = 0;
            foreach (var n in host.Notifications)
            {
                s.Append("\nnotification ").Append(++i).Append(": ").Append(Quote(n.Extras.GetString("android.title"))).Append(' ').Append(Quote(n.Extras.GetString("android.text")));
                if (n.Extras.GetString("android.summaryText") is string sum) s.Append(" (").Append(sum).Append(')');
            }
            var pick = host.PendingPick;
            foreach (var intent in host.ExternalIntents.Skip(intentsSeen).Where(x => x != pick)) s.Append("\nintent: ").Append(intent);
            if (pick != null) s.Append("\npicker open (answer with pick or back): ").Append(pick);
            return s.ToString();
        }

        static void Tree(StringBuilder s, Host host, View v, int depth)
        {
            if (v == null || v.Visibility != ViewStates.Visible) return;
            var line = Line(host, v);
            if (line != null) s.Append('\n').Append(' ', 2 * depth++).Append(line);
            if (v is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) Tree(s, host, g.GetChildAt(i), depth);
        }

        /// <summary>Type, #id, "text" or (hint), error, [x] checked, &lt;picture&gt;, bg:colour, list size, disabled; null for a view without id or text (its children move up).</summary>
        static string Line(Host host, View v)
        {
            var id = v.Id == Android.Resource.Id.Content ? null : host.NameOf(v.Id);
            var s = new StringBuilder(v.GetType().Name);
            if (id != null) s.Append(" #").Append(id);
            var shown = id != null || v.Parent is RecyclerView;
            if (v is TextView t)
            {
                var text = (t.InputType & InputTypes.TextVariationPassword) != 0 ? new string('*', t.Text.Length) : t.Text;
                if (text.Length > 0) s.Append(' ').Append(Quote(text));
                else if (!string.IsNullOrEmpty(t.Hint)) s.Append(" (").Append(t.Hint).Append(')');
                if (!string.IsNullOrEmpty(t.Error)) s.Append(" error:").Append(Quote(t.Error));
                shown |= text.Length > 0 || !string.IsNullOrEmpty(t.Hint);
            }
            if (v is CompoundButton c) s.Append(c.Checked ? " [x]" : " [ ]");
            if (v is ImageView iv && iv.Drawable is BitmapDrawable b && b.Source != null) s.Append(" <").Append(Path.GetFileName(b.Source)).Append('>');
            if (v.Background is ColorDrawable cd && (int)cd.Color != 0) s.Append(" bg:").Append(cd.Color.ToString());
            if (v is RecyclerView r) s.Append(" (").Append(r.GetAdapter()?.ItemCount ?? 0).Append(" items)");
            if (!v.Enabled) s.Append(" disabled");
            return shown ? s.ToString() : null;
        }

        static string Quote(string text)
        {
            text = (text ?? "").Replace("\r", "").Replace("\n", "\\n");
            return "\"" + (text.Length > 80 ? text.Substring(0, 80) + "...(" + text.Length + " chars)" : text) + "\"";
        }
    }
}
