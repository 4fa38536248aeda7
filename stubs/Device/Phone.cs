// Stands in for the phone and its user's hand: boots the app on the Android stand-in over a data folder and turns typed commands into touches, keys and system events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Views;
using Host = Android.Host.Phone;

namespace Device
{
    /// <summary>A phone running the app: in this process (Launch; one per process, as the app keeps static state) or in a child process (LaunchProcess).</summary>
    public sealed class Phone : IDisposable
    {
        internal const string End = "----";
        readonly Process proc;
        int intentsSeen, errorsSeen;

        Phone(Host host) { Host = host; }
        Phone(Process proc) { this.proc = proc; }

        /// <summary>The Android stand-in's host of an in-process phone (null for a child process).</summary>
        public Host Host { get; }

        public static Phone Launch(string dataDir)
        {
            dataDir = Path.GetFullPath(dataDir);
            PCLStorage.FileSystem.Current = new PCLStorage.FileSystem(Directory.CreateDirectory(Path.Combine(dataDir, "files")).FullName);
            var p = new Phone(Host.Boot(Assembly.Load("GalleNix.Droid"), dataDir));
            p.Host.WaitIdle();
            return p;
        }

        /// <summary>Runs `dotnet Device.dll --data DIR` as a second phone; serverAddress goes to CHAT_SERVER_ADDRESS.</summary>
        public static Phone LaunchProcess(string dataDir, string serverAddress = null)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { typeof(Phone).Assembly.Location, "--data", Path.GetFullPath(dataDir) }) psi.ArgumentList.Add(a);
            if (serverAddress != null) psi.Environment["CHAT_SERVER_ADDRESS"] = serverAddress;
            var p = new Phone(Process.Start(psi));
            p.Read();
            return p;
        }

        string Read()
        {
            var s = new StringBuilder();
            for (string l; (l = proc.StandardOutput.ReadLine()) != null && l != End;) s.AppendLine(l);
            return s.ToString().TrimEnd();
        }

        /// <summary>Does one command as the user would, lets the app settle, and returns the screen (an error line "! ..." first when the command failed).</summary>
        public string Run(string command)
        {
            command = command.Trim();
            if (proc != null)
            {
                proc.StandardInput.WriteLine(command);
                var s = Read();
                return s.StartsWith("> " + command) ? s.Substring(command.Length + 2).TrimStart('\r', '\n') : s;
            }
            if (command != "show") intentsSeen = Host.ExternalIntents.Count;
            string error;
            try { error = Do(command); }
            catch (Exception e) { error = "crash: " + e.GetType().Name + ": " + e.Message; }
            Host.WaitIdle();
            return (error == null ? "" : "! " + error + "\n") + Screen();
        }

        public string Screen()
        {
            if (proc != null) return Run("show");
            List<string> errors;
            lock (Host.Errors) errors = Host.Errors.Skip(errorsSeen).Select(e => "! crash: " + e.GetType().Name + ": " + e.Message).ToList();
            errorsSeen += errors.Count;
            return string.Join("\n", errors.Append(Host.Send(() => Device.Screen.Print(Host, intentsSeen))));
        }

        string Do(string command)
        {
            var w = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var arg = w.Length > 1 ? w[1].Trim() : "";
            var p = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            switch (w.FirstOrDefault())
            {
                case "show": return null;
                case "wait": if (!int.TryParse(arg, out var ms)) return "wait MS"; Thread.Sleep(ms); return null;
                case "tap": return Act(arg, Host.Click);
                case "longtap": return Act(arg, Host.LongClick);
                case "check": return Act(arg, Host.Check);
                case "type": return p.Length == 0 ? "type ID TEXT" : Act(p[0], v => Host.Type(v, p.Length > 1 ? p[1] : ""));
                case "drag": return p.Length == 2 && Find(p[1]) is View onto ? Act(p[0], v => Host.Drag(v, onto)) : "drag ID:N ONTO-ID: no view " + (p.Length == 2 ? p[1] : "");
                case "menu": return Host.SelectMenu(arg) ? null : "no menu item " + arg;
                case "back": Host.Back(); return null;
                case "answer": return Host.Answer(arg) ? null : "no dialog button " + arg;
                case "pick": return Pick(p.FirstOrDefault(), p.Length > 1 ? p[1] : "");
                case "push": Host.Push(Pairs(arg)); return null;
                case "notification": return int.TryParse(arg, out var n) && Host.TapNotification(n - 1) ? null : "no notification " + arg;
                case "network": if (arg != "on" && arg != "off") return "network on|off"; Host.Network = arg == "on"; return null;
                case "start":
                    if (!Host.AppAssembly.GetTypes().Any(t => typeof(Android.App.Activity).IsAssignableFrom(t) && (t.Name == p.FirstOrDefault() || t.FullName == p.FirstOrDefault()))) return "no activity " + arg;
                    Host.Start(p[0], Pairs(p.Length > 1 ? p[1] : "")); return null;
                default: return "unknown command; commands: show, tap ID[:N] | \"TEXT\"[:N], longtap ID[:N], type ID TEXT, check ID, menu ITEM, back, answer BUTTON, drag ID:N ONTO-ID, pick contact NAME | pick image FILE | pick camera, push KEY=VALUE..., notification N, network on|off, start ACTIVITY [KEY=VALUE...], wait MS, quit";
            }
        }

        /// <summary>ID or ID:N (or "TEXT"[:N] for a view without id) = the N-th (1-based) shown view with that id on the topmost window (an open dialog, else the activity).</summary>
        View Find(string spec)
        {
            var i = spec.LastIndexOf(':');
            if (i > 0 && int.TryParse(spec.Substring(i + 1), out var n)) spec = spec.Substring(0, i); else n = 1;
            var text = spec.StartsWith("\"") ? spec.Trim('"') : null;
            var id = text == null ? Host.IdOf(spec.TrimStart('#')) : 0;
            return Host.Send(() =>
            {
                var dialogs = Host.Dialogs;
                var roots = dialogs.Count > 0 ? new[] { dialogs.Last().ContentView } : Host.Roots;
                return roots.Where(r => r != null).SelectMany(Host.Walk).Where(v => (text != null ? v is Android.Widget.TextView t && t.Text == text : id != 0 && v.Id == id) && Host.IsShown(v)).ElementAtOrDefault(n - 1);
            });
        }
        string Act(string spec, Func<View, bool> act) => Find(spec) is View v ? (act(v) ? null : spec + " is disabled or does not respond") : "no view " + spec + " on the screen" + (Host.Dialogs.Count > 0 ? " (a dialog is on top)" : "");

        string Pick(string kind, string what)
        {
            if (Host.PendingPick == null) return "no picker open";
            if (kind == "camera") { Host.DeliverResult(Result.Ok, new Intent()); return null; } // a camera app's answer: no URI (its photo is a bitmap extra, left out here)
            var uri = kind == "contact" ? Contact(what) : kind == "image" ? Image(what) : null;
            if (uri == null) return kind == "contact" || kind == "image" ? "no " + kind + " " + what : "pick contact NAME | pick image FILE | pick camera";
            Host.DeliverResult(Result.Ok, new Intent().SetData(uri));
            return null;
        }
        static Android.Net.Uri Contact(string name)
        {
            var c = Application.Context.ContentResolver.Query(ContactsContract.Contacts.ContentUri, null, null, null, null);
            for (var ok = c.MoveToFirst(); ok; ok = c.MoveToNext())
                if (string.Equals(c.GetString(c.GetColumnIndex("display_name")), name, StringComparison.OrdinalIgnoreCase))
                    return ContentUris.WithAppendedId(ContactsContract.Contacts.ContentUri, c.GetLong(c.GetColumnIndex("_id")));
            return null;
        }
        Android.Net.Uri Image(string file)
        {
            var path = Path.Combine(Host.DataDir, "gallery", file);
            return File.Exists(path) ? Android.Net.Uri.Parse("file://" + Path.GetFullPath(path)) : null;
        }

        /// <summary>KEY=VALUE words; a word without '=' belongs to the value before it (msg=see you soon).</summary>
        static Dictionary<string, string> Pairs(string text)
        {
            var d = new Dictionary<string, string>();
            string key = null;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var i = word.IndexOf('=');
                if (i > 0) d[key = word.Substring(0, i)] = word.Substring(i + 1);
                else if (key != null) d[key] += " " + word;
            }
            return d;
        }

        public void Dispose()
        {
            if (proc == null) return;
            try { proc.StandardInput.WriteLine("quit"); proc.StandardInput.Close(); if (!proc.WaitForExit(10000)) proc.Kill(); }
            finally { proc.Dispose(); }
        }
    }
}
