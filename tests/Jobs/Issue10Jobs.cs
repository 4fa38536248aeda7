/*
 * Checks messaging between two app instances by sending Device.Phone text commands and matching
 * the printed screens. Issue10Pair is a class fixture, so one pair of signed-up phones serves
 * every test of Issue10Jobs. xunit builds a new Issue10Jobs for each test, and its constructor
 * puts each phone back into the chat with the other. The static helpers turn screen text into view
 * specs such as "contactLayout:2" or "img:3" and into counts, and WaitFor polls where delivery is
 * asynchronous. Tests that restart B dispose p.B and store the new phone in the fixture, so later
 * tests and the fixture's Dispose use that one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Device;
using SkiaSharp;
using Tests.Server;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Two signed-up phones, Anna (A, a 1600x1200 and a 200x200 picture in her gallery) and Bob (B), each the other's contact.</summary>
    public sealed class Issue10Pair : IDisposable
    {
        /// <summary>
        /// A new pair of server emails and data folders each time the fixture is built. Job2 and
        /// Job8 restart B on DirB, which is how its messages and settings are expected to survive.
        /// </summary>
        public readonly string EmailA = TestServer.NewEmail(), EmailB = TestServer.NewEmail(), DirA = Phones.NewDir(), DirB = Phones.NewDir();
        /// <summary>
        /// Not readonly: tests that restart a phone assign the new one here.
        /// </summary>
        public Phone A, B;

        public Issue10Pair()
        {
            // Phone.Image resolves "pick image FILE" under DataDir/gallery, and Gallery finds
            // these files by name in the app's gallery panel; only A gets pictures, so only A
            // sends them.
            var gallery = Directory.CreateDirectory(Path.Combine(DirA, "gallery")).FullName;
            // big.png is 1600x1200 so that Job3 can check that the received thumbnail is scaled to
            // a longer side of 800.
            File.WriteAllBytes(Path.Combine(gallery, "big.png"), Issue11Tests.Png(1600, 1200));
            File.WriteAllBytes(Path.Combine(gallery, "small.png"), Issue11Tests.Png(200, 200));
            A = Phones.SignUp(EmailA, "Anna", DirA);
            B = Phones.SignUp(EmailB, "Bob", DirB);
            // Each phone adds the other by email, which gives both a chat for Issue10Jobs'
            // constructor to open.
            Issue10Jobs.AddContact(A, EmailB);
            Issue10Jobs.AddContact(B, EmailA);
        }

        public void Dispose() { A.Dispose(); B.Dispose(); }
    }

    /// <summary>Issue 10: messages between two phones (texts, pictures, smileys, delivery, push, full screen, all received, settings).</summary>
    public class Issue10Jobs : IClassFixture<Issue10Pair>
    {
        readonly Issue10Pair p;
        Phone A => p.A;
        Phone B => p.B;

        public Issue10Jobs(Issue10Pair pair)
        {
            p = pair;
            // Runs before every test, since xunit constructs this class anew each time, so a phone
            // left in settings, a viewer or another chat is brought back here.
            Chat(A, "Bob", p.EmailB);
            Chat(B, "Anna", p.EmailA);
        }

        internal static string AddContact(Phone phone, string email)
        {
            // Returns the screen after saving; Job9 reads the new contact's email in the chat
            // title from it.
            phone.Run("menu action_email");
            phone.Run("type email_edittext " + email);
            return phone.Run("tap save_btn");
        }

        /// <summary>
        /// Appends a hyphen and six hex digits of a new Guid, so "Hello" becomes something like
        /// "Hello-3f9a1c", 7 characters longer; texts then differ between tests that share a phone,
        /// and a search on screen cannot hit an earlier message.
        /// </summary>
        internal static string Unique(string text) { return text + "-" + Guid.NewGuid().ToString("N").Substring(0, 6); }

        /// <summary>Polls the screen (wait 300) until it holds what, for up to 15 s.</summary>
        internal static string WaitFor(Phone phone, string what)
        {
            var s = phone.Run("show");
            for (var i = 0; i < 50 && !s.Contains(what); i++) s = phone.Run("wait 300");
            // Fails the test, printing the last screen, when what never appears; otherwise returns
            // the first screen that holds it.
            Assert.Contains(what, s);
            return s;
        }

        /// <summary>ChatActivity with the conversation of name (email) open: taps its row when another one is open.</summary>
        internal static string Chat(Phone phone, string name, string email)
        {
            var s = phone.Run("show");
            // Up to three backs until a ChatActivity with a title is on top; Screen.Print begins
            // with the top activity's type name, then its quoted title.
            for (var i = 0; i < 3 && !s.StartsWith("ChatActivity \""); i++) s = phone.Run("back");
            // The title ends with "(email)", so without it another conversation is open. The N-th
            // contactNameTextView line is taken as the N-th contactLayout row, with one of each
            // per row in that order, as Job2's pattern shows.
            if (!s.Contains("(" + email + ")\"")) s = phone.Run("tap contactLayout:" + Index(WaitFor(phone, "\"" + name + "\""), "#contactNameTextView", name));
            Assert.Contains("(" + email + ")\"", s);
            return s;
        }

        /// <summary>1-based place of the first line with text among the screen's lines with id.</summary>
        internal static int Index(string screen, string id, string text)
        {
            // Counts among the filtered lines, not the whole screen. With name lines for Carla
            // then Bob, Index(s, "#contactNameTextView", "Bob") is 2. No match gives 0, which
            // Phone.Find turns into "no view".
            return screen.Split('\n').Where(l => l.Contains(id)).ToList().FindIndex(l => l.Contains(text)) + 1;
        }

        /// <summary>Cycles the bottom panel (smileys -> gallery -> text -> smileys) to mode.</summary>
        static string Mode(Phone phone, string mode)
        {
            // Each mode is known by a view that only it shows: the text box, or btn_switch
            // labelled My stuff in smileys and Store in gallery.
            var marks = new[] { ("text", "#chatEditText"), ("smileys", "#btn_switch \"My stuff\""), ("gallery", "#btn_switch \"Store\"") };
            var s = phone.Run("show");
            // From text, chatSwitchButton goes to smileys; elsewhere btn_switch moves on, so three
            // taps cover the whole cycle. Reaching the mode is not asserted here; callers see it
            // in the returned screen.
            for (var i = 0; i < 3 && !s.Contains(marks.First(m => m.Item1 == mode).Item2); i++)
                s = phone.Run(s.Contains("#chatEditText") ? "tap chatSwitchButton" : "tap btn_switch");
            return s;
        }

        internal static string Send(Phone phone, string text)
        {
            Mode(phone, "text");
            // Phone splits the argument only once after the id, so spaces inside text are kept.
            phone.Run("type chatEditText " + text);
            // This is the screen right after the tap, before any delivery; Job1 reads Pending from
            // it while offline.
            return phone.Run("tap chatSendButton");
        }

        /// <summary>The newest message row of the open conversation (list item, content and timestamp lines).</summary>
        static string Newest(string screen)
        {
            // The list's rows follow its own line. The three taken are the first shown row's item,
            // content and timestamp, so the first row is treated as the newest.
            var lines = screen.Split('\n').SkipWhile(l => !l.Contains("#CDRecyclerView")).Skip(1).Take(3);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Reads N from Screen's "#id (N items)" suffix; int.Parse throws FormatException when the
        /// list is not on screen, which fails the test.
        /// </summary>
        static int Count(string screen, string list) { return int.Parse(Regex.Match(screen, "#" + list + @" \((\d+) items\)").Groups[1].Value); }

        static string Gallery(Phone phone, string file)
        {
            // A spec for Phone.Find: if small.png is the second "ImageView #img <" line of the
            // gallery panel, this gives "img:2".
            return "img:" + Index(Mode(phone, "gallery"), "ImageView #img <", "<" + file + ">");
        }

        /// <summary>
        /// Counts only files directly in dir/sub; a missing folder counts as 0, so Job7's check
        /// also passes when the folder itself is gone.
        /// </summary>
        static int Files(string dir, string sub) { var d = Path.Combine(dir, sub); return Directory.Exists(d) ? Directory.GetFiles(d).Length : 0; }

        static void SetSetting(Phone phone, string id, bool on)
        {
            // Runs check only when the [x] on screen disagrees with on, because check flips the
            // box (Job8 relies on the same); menu home then leaves settings.
            if (Regex.IsMatch(phone.Run("menu action_settings"), "#" + id + @" "".*"" \[x\]") != on) phone.Run("check " + id);
            phone.Run("menu home");
        }

        [Fact]
        public void Job1_Text_PendingThenSent_BlankSendsNothing_LongCutTo1024()
        {
            // A's message count in text mode, taken before the blank send.
            var before = Count(Mode(A, "text"), "CDRecyclerView");
            // With nothing after the id, Phone types an empty string.
            A.Run("type chatEditText");
            // A blank send must leave the list size unchanged.
            Assert.Equal(before, Count(A.Run("tap chatSendButton"), "CDRecyclerView"));
            var text = Unique("Hello");
            // Offline, the message stays pending until the network is back.
            A.Run("network off");
            Assert.Contains("#timestamp \"Pending\"", Newest(Send(A, text)));
            A.Run("network on");
            // After reconnecting, the same row must turn to Sent with an H:MM or HH:MM time. The
            // WaitFor text has eight spaces, Screen's indent at that depth, so it matches only
            // when the timestamp directly follows that message line.
            Assert.Matches("#messageTextView \"" + text + "\"\\s+TextView #timestamp \"Sent \\d\\d?:\\d\\d", Newest(WaitFor(A, "#messageTextView \"" + text + "\"\n        TextView #timestamp \"Sent ")));
            // Unique("L") is 8 characters, and 1491 x's follow, 1499 in all.
            var longText = Unique("L") + new string('x', 1500 - 9);
            Send(A, longText);
            // Screen quotes only 80 characters but appends the full length, so "...(1024 chars)"
            // on B shows that 1024 of the 1499 characters arrived. The first 20 characters fall
            // inside the quoted part, so WaitFor can find them.
            Assert.Contains("...(1024 chars)\"", Newest(WaitFor(B, longText.Substring(0, 20))));
        }

        [Fact]
        public void Job2_RealTime_OpenChat_UnknownSender_DeviceOff()
        {
            var text = Unique("Live");
            Send(A, text);
            // B has Anna's chat open from the constructor, so the text shows in its list without a
            // tap.
            Assert.Contains(text, Newest(WaitFor(B, text)));

            // A third phone, disposed at the end of the block.
            using (var c = Phones.SignUp(TestServer.NewEmail(), "Carla"))
            {
                AddContact(c, p.EmailB);
                Send(c, Unique("Carla"));
                var s = WaitFor(B, "#contactNameTextView \"Carla\"");
                // While B is in Anna's chat, its contact list shows Carla's row with
                // hasMessagesView coloured; Screen prints bg: only for a non-zero ColorDrawable.
                Assert.Matches("RecyclerView #crvview \\(\\d+ items\\)\\s+LinearLayout #contactLayout\\s+ImageView #contactImage.*\\s+TextView #contactNameTextView \"Carla\"\\s+View #hasMessagesView bg:", s);
                Assert.Contains("(" + p.EmailA + ")\"", s);
            }

            // B is disposed and then replaced in the fixture by a phone started again on DirB; the
            // message sent in between must reach the new one.
            p.B.Dispose();
            var offline = Unique("WhileOff");
            Send(A, offline);
            // Waits for a Sent timestamp on A before B comes back.
            WaitFor(A, "\"Sent ");
            p.B = Phones.Start(p.DirB);
            Chat(B, "Anna", p.EmailA);
            Assert.Contains(offline, Newest(WaitFor(B, offline)));
        }

        [Fact]
        public void Job3_Picture_ThumbnailArrives_SavedOnlyWithSetting()
        {
            // Saving is turned on first, so the first picture is also copied to Pictures.
            SetSetting(B, "savePictures", true);
            // Baselines, as earlier tests may have left files and messages on B.
            int thumbs = Files(p.DirB, "files/thumbnails"), saved = Files(p.DirB, "sdcard/Pictures/zennevo"), count = Count(B.Run("show"), "CDRecyclerView");
            A.Run("network off");
            // Dropping a gallery image on the list sends it; while offline, A's newest row shows
            // Pending.
            Assert.Contains("#timestamp \"Pending\"", Newest(A.Run("drag " + Gallery(A, "big.png") + " CDRecyclerView")));
            A.Run("network on");
            // Waits for B's list to grow by one. From 12, the text is "#CDRecyclerView (13 ", and
            // the trailing space keeps it from matching 130.
            Assert.Contains("ImageView #img_message", Newest(WaitFor(B, "#CDRecyclerView (" + (count + 1) + " ")));
            Assert.Equal(thumbs + 1, Files(p.DirB, "files/thumbnails"));
            // The copy in Pictures is written after the row shows.
            for (var i = 0; i < 50 && Files(p.DirB, "sdcard/Pictures/zennevo") == saved; i++) B.Run("wait 300");
            Assert.Equal(saved + 1, Files(p.DirB, "sdcard/Pictures/zennevo"));
            // The newest thumbnail by write time is the big picture: 1600x1200 scaled to a longer
            // side of 800 gives 800x600.
            var newest = new DirectoryInfo(Path.Combine(p.DirB, "files/thumbnails")).GetFiles().OrderBy(f => f.LastWriteTimeUtc).Last();
            using (var bitmap = SKBitmap.Decode(newest.FullName)) Assert.Equal(800, Math.Max(bitmap.Width, bitmap.Height));

            SetSetting(B, "savePictures", false);
            // With saving off, the small picture must add a thumbnail but no copy in Pictures.
            A.Run("drag " + Gallery(A, "small.png") + " CDRecyclerView");
            WaitFor(B, "#CDRecyclerView (" + (count + 2) + " ");
            Assert.Equal(thumbs + 2, Files(p.DirB, "files/thumbnails"));
            Assert.Equal(saved + 1, Files(p.DirB, "sdcard/Pictures/zennevo"));
        }

        [Fact]
        public void Job4_Smiley_FreeArrives_PaidLockedAfterBuy()
        {
            var count = Count(Mode(A, "smileys"), "CDRecyclerView");
            var bCount = Count(B.Run("show"), "CDRecyclerView");
            // img:1 is the first smiley; dragging it onto the list sends it as an image message.
            Assert.Contains("ImageView #img_message", Newest(A.Run("drag img:1 CDRecyclerView")));
            WaitFor(B, "#CDRecyclerView (" + (bCount + 1) + " ");
            // The first buy button is tapped before the fourth smiley is tried.
            A.Run("tap buyButton:1");
            var s = A.Run("drag img:4 CDRecyclerView");
            // Phone.Act puts "! img:4 is disabled or does not respond" first when the view's
            // action returns false, so this smiley could not be dragged.
            Assert.StartsWith("! img:4 is disabled", s);
            // Only the smiley sent above was added to A's list.
            Assert.Equal(count + 1, Count(s, "CDRecyclerView"));
            Assert.Matches("ImageView #img <smiley_01.png>\\s+ImageButton #buyButton", s);
        }

        [Fact]
        public void Job5_ImageViewer_Fullscreen_FollowsNewMessages()
        {
            Mode(A, "smileys");
            // Tapping a smiley opens the viewer on its picture; menu home returns to the chat.
            Assert.Contains("ImageView #imgView <smiley_01.png>", A.Run("tap img:1"));
            Assert.StartsWith("ChatActivity", A.Run("menu home"));
            Assert.Contains("ImageView #imgView <small.png>", A.Run("tap " + Gallery(A, "small.png")));
            A.Run("menu home");
            // FullScreen is a view id. The Fullscreen activity must stay on top while B's message
            // arrives, and it must show that message's text.
            Assert.StartsWith("Fullscreen", A.Run("tap FullScreen"));
            var text = Unique("ToFull");
            Send(B, text);
            Assert.StartsWith("Fullscreen", WaitFor(A, text));
            // Tapping the first message line leaves full screen for the chat.
            Assert.StartsWith("ChatActivity", A.Run("tap messageTextView:1"));
        }

        [Fact]
        public void Job6_AllReceived_DeleteOne_SenderOpensContactInfo()
        {
            string keep = Unique("Keep"), drop = Unique("Drop");
            Send(B, keep);
            Send(B, drop);
            WaitFor(A, drop);
            // Bob's row must also be in the contact list before AllReceived is opened.
            WaitFor(A, "#contactNameTextView \"Bob\"");
            A.Run("menu action_all_received");
            var s = WaitFor(A, drop);
            // Each received row shows the text, then the sender's llContact with picture and name.
            Assert.Matches("#feedback_edit_text_feedback \"" + drop + "\"\\s+LinearLayout #llContact\\s+ImageView.*\\s+TextView #feedback_edit_text_contact \"Bob\"", s);
            // The row spec comes from Index among the feedback lines, since other rows may come
            // before it.
            Assert.Contains("dialog \"Delete\"", A.Run("longtap feedback_edit_text_feedback:" + Index(s, "#feedback_edit_text_feedback", drop)));
            // YES deletes the row, so drop leaves the screen.
            Assert.DoesNotContain(drop, A.Run("answer YES"));
            Assert.Contains("#contactName \"Bob\"", A.Run("tap llContact:1"));
            s = A.Run("back");
            Assert.StartsWith("AllReceived", s);
            // Index is taken again from the screen after back, since the deletion moved the rows.
            Assert.Contains("dialog \"Delete\"", A.Run("longtap feedback_edit_text_feedback:" + Index(s, "#feedback_edit_text_feedback", keep)));
            // NO keeps the message.
            Assert.Contains(keep, A.Run("answer NO"));
        }

        [Fact]
        public void Job7_DeleteDiscussion_EmptiesChatAndThumbnails()
        {
            A.Run("drag " + Gallery(A, "small.png") + " CDRecyclerView");
            WaitFor(A, "\"Sent ");
            // The sender keeps a thumbnail of the picture it sent in its own folder.
            Assert.NotEqual(0, Files(p.DirA, "files/thumbnails"));
            Assert.Contains("dialog \"Confirm\"", A.Run("menu delete_discussion_email"));
            // Confirming empties the list and must leave A without thumbnail files.
            Assert.Contains("#CDRecyclerView (0 items)", A.Run("answer Yes"));
            Assert.Equal(0, Files(p.DirA, "files/thumbnails"));
        }

        [Fact]
        public void Job8_Settings_KeptAcrossRestart()
        {
            var s = B.Run("menu action_settings");
            // Reads the current states, so the test works whichever way earlier runs left them;
            // both boxes are then flipped and colorIndex set to 4.
            bool save = s.Contains("#savePictures \"Save received pictures\" [x]"), revolve = s.Contains("#revolve \"Scroll after sending\" [x]");
            B.Run("check savePictures");
            B.Run("check revolve");
            B.Run("type colorIndex 4");
            // Restarts on the same data folder; the new phone replaces B in the fixture.
            p.B.Dispose();
            p.B = Phones.Start(p.DirB);
            s = B.Run("menu action_settings");
            Assert.Contains("#savePictures \"Save received pictures\" " + (save ? "[ ]" : "[x]"), s);
            Assert.Contains("#revolve \"Scroll after sending\" " + (revolve ? "[ ]" : "[x]"), s);
            Assert.Contains("#colorIndex \"4\"", s);
        }

        [Fact]
        public void Job9_Push_GroupedNotificationOpensSendersChat_IdRegistered()
        {
            // gcm.json in each phone's shared_prefs must record the push registration as on the
            // server.
            foreach (var dir in new[] { p.DirA, p.DirB }) Assert.Contains("\"onServer\":\"true\"", File.ReadAllText(Path.Combine(dir, "shared_prefs", "gcm.json")));
            var other = TestServer.NewEmail();
            // Saving a new contact opens its chat, so B is no longer in Anna's; the last check can
            // then pass only if the notification switches chats.
            Assert.Contains("(" + other + ")\"", AddContact(B, other));
            // Pairs reads this as sender=EMAIL and msg="Anna: first", since the word without '='
            // joins the value before it.
            B.Run("push sender=" + p.EmailA + " msg=Anna: first");
            // Two pushes from one sender show as notification 1 with the latest text and a count
            // of 2.
            Assert.Contains("notification 1: \"Message\" \"Anna: second\" (2 new messages)", B.Run("push sender=" + p.EmailA + " msg=Anna: second"));
            Assert.Contains("(" + p.EmailA + ")\"", B.Run("notification 1"));
        }

        [Fact]
        public void Job10_Network_OffKeepsPending_OnSendsOnce()
        {
            A.Run("network off");
            string mine = Unique("Offline"), theirs = Unique("ToOffline");
            Send(A, mine);
            Send(B, theirs);
            // B's message reached the server while A is offline.
            WaitFor(B, "\"Sent ");
            // After 1.5 s, A still shows its own message as Pending and has not received B's.
            var s = A.Run("wait 1500");
            Assert.Contains("#timestamp \"Pending\"", Newest(s));
            Assert.DoesNotContain(theirs, s);
            A.Run("network on");
            WaitFor(A, theirs);
            WaitFor(A, "#messageTextView \"" + mine + "\"\n        TextView #timestamp \"Sent ");
            WaitFor(B, mine);
            // After reconnecting, mine must occur exactly once on B, so it was not delivered
            // twice.
            Assert.Single(Regex.Matches(B.Run("wait 1500"), mine));
        }
    }
}
