/*
 * Device tests for the contact list: adding by address, importing and picking from a phone book,
 * searching, the contact info screen, blocking and removing. Each test starts from Ann, which
 * writes a phone book and a photo into a fresh folder before signing a user up. The screen dumps
 * returned by Run are searched, and image file names are pulled out of them by regex to check the
 * stored files. Some checks read the test server's store directly, in one case through a private
 * field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Device;
using SkiaSharp;
using Tests.Server;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Issue 9: contacts — add, import, pick, search, contact info, block and unblock, remove.</summary>
    public class Issue9Jobs
    {
        /// <summary>
        /// Builds a solid 40 × 40 PNG. A blue one becomes the phone-book photo and a red one
        /// becomes a server thumbnail that is later compared byte for byte.
        /// </summary>
        static byte[] Png(SKColor color) { using var b = new SKBitmap(40, 40); b.Erase(color); using var d = b.Encode(SKEncodedImageFormat.Png, 100); return d.ToArray(); }

        /// <summary>A signed-up phone whose phone book (contacts.json) is the given JSON objects; "photo.png" is a picture in its folder.</summary>
        static Phone Ann(out string dir, params string[] book)
        {
            dir = Phones.NewDir();
            File.WriteAllBytes(Path.Combine(dir, "photo.png"), Png(SKColors.Blue));
            // The entries are joined into one JSON array, so calling with no entries writes "[]".
            // Both files exist before the app starts.
            File.WriteAllText(Path.Combine(dir, "contacts.json"), "[" + string.Join(",", book) + "]");
            return Phones.SignUp(TestServer.NewEmail(), "Ann", dir);
        }

        static string Waited(Phone phone, string what)
        {
            var s = phone.Run("show");
            // Polls up to 50 more times with 300 ms waits, about 15 s. The assert then fails with
            // the last screen if the text never appeared.
            for (var i = 0; i < 50 && !s.Contains(what); i++) s = phone.Run("wait 300");
            Assert.Contains(what, s);
            return s;
        }

        [Fact]
        public async Task Job1_AddByEmail_SaveOnlyForValidAddress_ProfileSyncFillsNameAndPicture()
        {
            var bob = TestServer.NewEmail();
            var picture = Png(SKColors.Red);
            var server = await TestServer.SignUpAsync(bob);
            // Bob exists on the server, named Robert and with a red thumbnail, before Ann's phone
            // ever adds him.
            Assert.True((await server.SaveProfileAsync(new ProfileModel { Name = "Robert", Thumbnail = picture, ClientTimestamp = 1 }, CancellationToken.None)).Success);
            using var phone = Ann(out var dir);
            Assert.Contains("\"Save\" disabled", phone.Run("menu action_email"));
            // A partial address such as "bob@" keeps Save disabled. Only the full address enables
            // it.
            Assert.Contains("\"Save\" disabled", phone.Run("type email_edittext bob@"));
            Assert.DoesNotContain("\"Save\" disabled", phone.Run("type email_edittext " + bob));
            // Just after saving, the row's name part is empty and the address shows in
            // parentheses. The name and picture arrive later from the profile sync.
            Assert.Contains("#selectedContactEmail \" (" + bob + ")\"", phone.Run("tap save_btn"));
            var screen = Waited(phone, "#contactNameTextView \"Robert\"");
            // The image shown in the row is named by a run of hex digits and dashes. That name
            // locates the file under files/contacts, which must equal Bob's red picture.
            var image = Regex.Match(screen, "#contactImage <([0-9a-f-]+)>").Groups[1].Value;
            Assert.Equal(picture, File.ReadAllBytes(Path.Combine(dir, "files", "contacts", image)));
        }

        [Fact]
        public void Job2_ImportPhoneBook_ContactsWithEmailAdded_ThumbnailCopied()
        {
            // Carla has two addresses, the first with a leading space and capitals. Dora has the
            // blue photo. Evan has only a phone number.
            using var phone = Ann(out var dir, "{\"name\":\"Carla Diaz\",\"emails\":[\" Carla@EX.test\",\"c@example.org\"]}",
                "{\"name\":\"Dora Lane\",\"emails\":[\"dora@ex.test\"],\"photo\":\"photo.png\"}", "{\"name\":\"Evan Noemail\",\"phones\":[\"1\"]}");
            var screen = phone.Run("menu add_email");
            Assert.Contains("dialog \"Imported\"", screen);
            // Evan has no e-mail, so only two of the three entries become contacts.
            Assert.Contains("#crvview (2 items)", screen);
            // Carla is listed by her first address, trimmed and lower-cased, and by the first word
            // of her name.
            Assert.Contains("#selectedContactEmail \"Carla (carla@ex.test)\"", screen);
            // The pattern ties the image to the row whose name is Dora, so the copied photo
            // checked is hers.
            var image = Regex.Match(screen, "#contactImage <([0-9a-f-]+)>\\s+TextView #contactNameTextView \"Dora\"").Groups[1].Value;
            Assert.NotEmpty(File.ReadAllBytes(Path.Combine(dir, "files", "contacts", image)));
        }

        [Fact]
        public void Job3_Pick_PhoneBookContactAddedByItsEmail()
        {
            using var phone = Ann(out _, "{\"name\":\"Kim Lee\",\"emails\":[\"kim@ex.test\"]}");
            Assert.Contains("picker open", phone.Run("menu pick_email"));
            var screen = phone.Run("pick contact Kim Lee");
            Assert.Contains("#crvview (1 items)", screen);
            Assert.Contains("#contactNameTextView \"Kim\"", screen);
        }

        /// <summary>Also CustomFilter's matching: a case-insensitive part of the name; a contact without a name is passed over.</summary>
        [Fact]
        public void Job4_Search_FiltersByName_HitSelectsAndCloses_BackCloses()
        {
            using var phone = Ann(out _, "{\"name\":\"Carla Diaz\",\"emails\":[\"carla@ex.test\"]}", "{\"name\":\"Dora Lane\",\"emails\":[\"dora@ex.test\"]}");
            // Imports Carla and Dora, then adds a third contact by a fresh address that has no
            // server profile. That contact stays without a name.
            phone.Run("menu add_email");
            phone.Run("answer OK");
            phone.Run("menu action_email");
            phone.Run("type email_edittext " + TestServer.NewEmail());
            phone.Run("tap save_btn");
            Assert.Contains("#input (Search)", phone.Run("menu home"));
            // "OR" matches "Dora" regardless of case and matches no part of "Carla". The nameless
            // contact is passed over, which leaves one row.
            var screen = phone.Run("type input OR");
            Assert.DoesNotContain("! crash", screen);
            Assert.Contains("#crvview (1 items)", screen);
            Assert.Contains("\"Dora\"", screen);
            screen = phone.Run("tap contactLayout:1");
            Assert.Contains("#selectedContactEmail \"Dora (dora@ex.test)\"", screen);
            Assert.DoesNotContain("#input", screen);
            phone.Run("menu home");
            // "a" matches both Carla and Dora, and the nameless contact is again skipped.
            Assert.Contains("#crvview (2 items)", phone.Run("type input a"));
            // Back closes the search box and restores all three contacts.
            screen = phone.Run("back");
            Assert.DoesNotContain("#input", screen);
            Assert.Contains("#crvview (3 items)", screen);
        }

        [Fact]
        public void Job5_ContactInfo_PhonesAndEmails_DialSmsMail()
        {
            using var phone = Ann(out _, "{\"name\":\"Bob Stone\",\"emails\":[\"bob@ex.test\",\"b@example.org\"],\"phones\":[\"+1 555 0100\"],\"photo\":\"photo.png\"}");
            phone.Run("menu add_email");
            phone.Run("answer OK");
            var screen = phone.Run("tap contactLayout:1");
            Assert.StartsWith("ContactInfoActivity", screen);
            Assert.Contains("TextView \"b@example.org\"", screen);
            // The number appears twice on the info screen. The first element dials it.
            Assert.Contains("act=android.intent.action.DIAL dat=tel:+1 555 0100", phone.Run("tap \"+1 555 0100\""));
            // The ":2" suffix taps the second element showing the same number, which opens SMS.
            Assert.Contains("act=android.intent.action.VIEW dat=sms:+1 555 0100", phone.Run("tap \"+1 555 0100\":2"));
            Assert.Contains("SENDTO dat=mailto:bob@ex.test", phone.Run("tap \"bob@ex.test\""));
        }

        [Fact]
        public void Job6_Block_ListedFromServer_UnblockPutsItBack()
        {
            using var phone = Ann(out var dir, "{\"name\":\"Dora Lane\",\"emails\":[\"dora@ex.test\"]}");
            // The signed-in address is read from the preferences so the server's blocked list can
            // be looked up for this user.
            var me = Regex.Match(File.ReadAllText(Path.Combine(dir, "shared_prefs", "GalleNix.Droid_preferences.json")), "\"username\":\"([^\"]+)\"").Groups[1].Value;
            phone.Run("menu add_email");
            phone.Run("answer OK");
            phone.Run("menu block_email");
            Issue10Jobs.WaitFor(phone, "#crvview (0 items)");
            // The server side is checked only after the phone's list has emptied.
            Assert.Contains("dora@ex.test", ((CommunicationListMessage<string>)TestServer.Shared.Store.Blocked(me)).Item);
            Assert.Contains("#nameActual \"Dora\"", phone.Run("menu blocked_contacts"));
            Assert.Contains("dialog \"Unblock\"", phone.Run("tap nameActual"));
            // Answering Yes empties the blocked screen and, as the next check shows, the server's
            // list too.
            Assert.Contains("#recycler_view_blocked (0 items)", phone.Run("answer Yes"));
            Assert.Empty(((CommunicationListMessage<string>)TestServer.Shared.Store.Blocked(me)).Item);
            Assert.Contains("#contactNameTextView \"Dora\"", phone.Run("back"));
        }

        [Fact]
        public void Job7_RemoveOneWithHistory_RemoveAllEmptiesListAndServerFriends()
        {
            using var phone = Ann(out var dir, "{\"name\":\"Carla Diaz\",\"emails\":[\"carla@ex.test\"]}", "{\"name\":\"Dora Lane\",\"emails\":[\"dora@ex.test\"]}");
            var me = Regex.Match(File.ReadAllText(Path.Combine(dir, "shared_prefs", "GalleNix.Droid_preferences.json")), "\"username\":\"([^\"]+)\"").Groups[1].Value;
            phone.Run("menu add_email");
            phone.Run("answer OK");
            phone.Run("tap btn_switch");
            phone.Run("tap btn_switch");
            phone.Run("type chatEditText Hi Carla");
            phone.Run("tap chatSendButton");
            // Reads this user's Friends collection from the server store's private accounts
            // dictionary by reflection. The same object is checked again after remove-all.
            var friends = ((Dictionary<string, ChatServer.Account>)typeof(ChatServer.Store).GetField("_accounts", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(TestServer.Shared.Store))[me].Friends;
            // Waits up to about 15 s for the sent message to give the server a friend entry, so
            // the removals below have something to clear.
            for (var i = 0; i < 50 && friends.Count == 0; i++) phone.Run("wait 300");
            Assert.Contains("dialog \"Confirm\"", phone.Run("menu remove_email"));
            var screen = phone.Run("answer Yes");
            Assert.Contains("#crvview (1 items)", screen);
            // Removing Carla also removes the message sent to her from the screen.
            Assert.DoesNotContain("#messageTextView \"Hi Carla\"", screen);
            Assert.Contains("#crvview (0 items)", phone.Run("menu remove_all_contacts"));
            Assert.Empty(friends);
        }
    }
}
