// Stands in for Android's stored data: SharedPreferences files, and the media (gallery) and contacts (phone book) content providers, all under the phone's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.Content;
using Android.Database;
using Uri = Android.Net.Uri;

namespace Android.Host
{
    sealed class SharedPrefs : Java.Lang.Object, ISharedPreferences
    {
        readonly string file;
        readonly Dictionary<string, string> map;
        public SharedPrefs(string file)
        {
            this.file = file;
            map = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }
        public ISharedPreferencesEditor Edit() => new Editor(this);
        public string GetString(string key, string defValue) { lock (map) return map.TryGetValue(key, out var v) ? v : defValue; }
        public bool Contains(string key) { lock (map) return map.ContainsKey(key); }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPrefs p;
            readonly List<Action<Dictionary<string, string>>> ops = new List<Action<Dictionary<string, string>>>();
            public Editor(SharedPrefs p) { this.p = p; }
            ISharedPreferencesEditor Op(Action<Dictionary<string, string>> op) { lock (ops) ops.Add(op); return this; }
            public ISharedPreferencesEditor PutString(string key, string value) => Op(m => m[key] = value);
            public ISharedPreferencesEditor Remove(string key) => Op(m => m.Remove(key));
            public ISharedPreferencesEditor Clear() => Op(m => m.Clear());
            public bool Commit()
            {
                lock (p.map)
                {
                    lock (ops) { ops.ForEach(o => o(p.map)); ops.Clear(); }
                    File.WriteAllText(p.file, JsonSerializer.Serialize(p.map));
                }
                return true;
            }
        }
    }

    sealed class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] cols;
        readonly List<object[]> rows;
        int pos = -1;
        public MatrixCursor(string[] cols, List<object[]> rows) { this.cols = cols; this.rows = rows; }
        public int Count => rows.Count;
        public int Position => pos;
        public bool MoveToFirst() => MoveToPosition(0);
        public bool MoveToNext() => MoveToPosition(pos + 1);
        public bool MoveToPosition(int position) { pos = Math.Max(-1, Math.Min(position, rows.Count)); return pos >= 0 && pos < rows.Count; }
        public int GetColumnIndex(string columnName) => Array.FindIndex(cols, c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
        public string GetString(int columnIndex) => rows[pos][columnIndex]?.ToString();
        public long GetLong(int columnIndex) => Convert.ToInt64(rows[pos][columnIndex] ?? 0L);
        public void Close() { }
    }

    /// <summary>The gallery (image files under DATA/gallery and DATA/sdcard/Pictures) and the phone book (DATA/contacts.json).</summary>
    static class Providers
    {
        static readonly string[] images = { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };
        static readonly List<string> inserted = new List<string>();
        static string Data => Phone.Current.DataDir;
        const string Contacts = "content://com.android.contacts/", Media = "content://media/";

        static List<string> Gallery()
        {
            lock (inserted)
                return new[] { Path.Combine(Data, "gallery"), Path.Combine(Data, "sdcard", "Pictures") }.Where(Directory.Exists)
                    .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories)).Concat(inserted)
                    .Where(f => images.Contains(Path.GetExtension(f).ToLowerInvariant()) && File.Exists(f)).Select(Path.GetFullPath).Distinct().OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
        sealed class Entry { public string Id, Name, First, Last, Photo; public string[] Emails, Phones; }
        static List<Entry> Book()
        {
            var f = Path.Combine(Data, "contacts.json");
            if (!File.Exists(f)) return new List<Entry>();
            using (var doc = JsonDocument.Parse(File.ReadAllText(f)))
                return doc.RootElement.EnumerateArray().Select((e, i) =>
                {
                    string S(string k) => e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;
                    string[] L(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.ToString()).ToArray() : new string[0];
                    var name = S("name");
                    return new Entry { Id = S("id") ?? (i + 1).ToString(), Name = name, First = S("firstName") ?? name?.Split(' ')[0], Last = S("lastName"), Photo = S("photo"), Emails = L("emails"), Phones = L("phones") };
                }).ToList();
        }
        static string PhotoUri(Entry c) => c.Photo == null ? null : Contacts + "contacts/" + c.Id + "/photo";

        internal static ICursor Query(Uri uri, string[] projection, string selection, string[] args, string sortOrder)
        {
            var u = uri.ToString();
            var seg = uri.PathSegments;
            string[] cols;
            IEnumerable<object[]> rows;
            if (u.StartsWith(Media))
            {
                cols = new[] { "_id", "_data", "datetaken", "mime_type", "orientation", "_display_name" };
                rows = Gallery().Select((p, i) => new object[] { (long)i + 1, p, new DateTimeOffset(File.GetLastWriteTimeUtc(p)).ToUnixTimeMilliseconds(), Mime(p), 0, Path.GetFileName(p) });
            }
            else if (u.StartsWith(Contacts + "contacts"))
            {
                cols = new[] { "_id", "display_name", "has_phone_number", "photo_uri", "photo_thumb_uri" };
                rows = Book().Select(c => new object[] { c.Id, c.Name, c.Phones.Length > 0 ? 1 : 0, PhotoUri(c), PhotoUri(c) });
            }
            else if (u.StartsWith(Contacts + "data"))
            {
                const string name = "vnd.android.cursor.item/name", email = "vnd.android.cursor.item/email_v2", phone = "vnd.android.cursor.item/phone_v2";
                cols = new[] { "_id", "contact_id", "mimetype", "display_name", "data1", "data2", "data3" };
                var all = Book().SelectMany(c => new[] { new object[] { c.Id, c.Id, name, c.Name, c.Name, c.First, c.Last } }
                    .Concat(c.Emails.Select(x => new object[] { c.Id, c.Id, email, c.Name, x, "1", null }))
                    .Concat(c.Phones.Select(x => new object[] { c.Id, c.Id, phone, c.Name, x, "2", null }))).ToList();
                var kind = seg.Length > 1 ? seg[1] : null;
                rows = all.Where(r => kind == null || kind == "emails" && (string)r[2] == email || kind == "phones" && (string)r[2] == phone || r[0].ToString() == kind);
            }
            else return null;
            rows = Where(cols, rows, selection, args);
            if (!string.IsNullOrWhiteSpace(sortOrder))
            {
                var parts = sortOrder.Trim().Split(' ');
                var c = Array.IndexOf(cols, parts[0]);
                if (c >= 0) rows = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase) ? rows.OrderByDescending(r => r[c]) : rows.OrderBy(r => r[c]);
            }
            if (projection != null)
            {
                var idx = projection.Select(p => Array.IndexOf(cols, p)).ToArray();
                rows = rows.Select(r => idx.Select(i => i < 0 ? null : r[i]).ToArray());
                cols = projection;
            }
            return new MatrixCursor(cols, rows.ToList());
        }
        /// <summary>Selections of the form "col = ?" or "col = 'value'", joined with AND.</summary>
        static IEnumerable<object[]> Where(string[] cols, IEnumerable<object[]> rows, string selection, string[] args)
        {
            if (string.IsNullOrWhiteSpace(selection)) return rows;
            int arg = 0;
            foreach (var clause in selection.Split(new[] { " AND ", " and " }, StringSplitOptions.None))
            {
                var kv = clause.Split('=');
                var c = kv.Length == 2 ? Array.IndexOf(cols, kv[0].Trim()) : -1;
                if (c < 0) throw new ArgumentException("Unsupported selection: " + selection);
                var v = kv[1].Trim() == "?" ? args[arg++] : kv[1].Trim().Trim('\'');
                rows = rows.Where(r => r[c]?.ToString() == v).ToList();
            }
            return rows;
        }
        static string Mime(string p) => "image/" + (Path.GetExtension(p).ToLowerInvariant() is string e && (e == ".jpg" || e == ".jpeg") ? "jpeg" : Path.GetExtension(p).TrimStart('.').ToLowerInvariant());

        internal static Uri Insert(Uri uri, ContentValues values)
        {
            if (!uri.ToString().StartsWith(Media) || !(values.Map.TryGetValue("_data", out var d) && d is string path)) return null;
            lock (inserted) inserted.Add(Path.GetFullPath(path));
            return Uri.Parse(Media + "external/images/media/" + (Gallery().IndexOf(Path.GetFullPath(path)) + 1));
        }
        internal static Stream Photo(Uri contactUri)
        {
            var id = contactUri.LastPathSegment;
            var photo = Book().FirstOrDefault(c => c.Id == id)?.Photo;
            return photo == null ? null : Open(Uri.Parse(Contacts + "contacts/" + id + "/photo"));
        }
        internal static Stream Open(Uri uri)
        {
            var u = uri.ToString();
            var seg = uri.PathSegments;
            var path = uri.Scheme == null || uri.Scheme == "file" ? AppRes.FilePath(u)
                : u.StartsWith(Media) && int.TryParse(seg.LastOrDefault(), out var n) ? Gallery().ElementAtOrDefault(n - 1)
                : u.StartsWith(Contacts + "contacts/") && seg.Length == 3 && seg[2] == "photo" ? Book().FirstOrDefault(c => c.Id == seg[1])?.Photo
                : null;
            if (path != null && !Path.IsPathRooted(path)) path = Path.Combine(Data, path);
            if (path == null || !File.Exists(path)) throw new FileNotFoundException("No content at " + u);
            return File.OpenRead(path);
        }
    }
}
