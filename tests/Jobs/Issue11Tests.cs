/*
 * Drives the app end to end on emulated phones, connected to the shared test server. Each Run call
 * sends one text command, such as type, tap, menu, answer, start or wait, and returns the
 * resulting screen as text, which the tests search for view ids, texts, errors and opened screens.
 * Png makes test pictures, also used by the profile service tests. Register is the shared tail of
 * the sign-up flow. The tests cover profile changes reaching a second phone, the About screen,
 * login checks, sign-up, password reset and password change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Helper;
using Common.Services;
using Device;
using SkiaSharp;
using Tests.Server;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Issue 11: my profile, About, and the password screens (reached with `start`, as a debug build's am start).</summary>
    public class Issue11Tests
    {
        internal static byte[] Png(int width, int height)
        {
            // A solid red picture of the given size, encoded as PNG at quality 100.
            using (var bitmap = new SKBitmap(width, height))
            {
                bitmap.Erase(SKColors.Red);
                using (var image = SKImage.FromBitmap(bitmap)) return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
        }

        [Fact]
        public void MyProfile_SavesNameAndPictureAndTheOtherPhoneGetsThem()
        {
            // Each phone gets its own folder, so its files can be inspected separately.
            string anna = TestServer.NewEmail(), annaDir = Phones.NewDir(), bobDir = Phones.NewDir();
            using var a = Phones.SignUp(anna, "Anna", annaDir);
            using var b = Phones.SignUp(TestServer.NewEmail(), "Bob", bobDir);
            // Bob adds Anna as a contact by e-mail, so Anna's later profile changes can show on
            // his phone.
            b.Run("menu action_email");
            b.Run("type email_edittext " + anna);
            b.Run("tap save_btn");
            var screen = a.Run("menu edit_myprofile");
            Assert.Contains("#id_text \"" + anna + "\"", screen);
            Assert.Contains("#name_text \"Anna\"", screen);
            a.Run("type name_text Annika");
            // The picture is placed in the gallery folder of Anna's phone, where the picker finds
            // it by name.
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(annaDir, "gallery")).FullName, "red.png"), Png(400, 300));
            Assert.Contains("picker open", a.Run("tap image_holder"));
            a.Run("pick image red.png");
            // The contacts folder must hold exactly one file, the 180×135 thumbnail of the 400×300
            // picture.
            using (var thumbnail = SKBitmap.Decode(Directory.GetFiles(Path.Combine(annaDir, "files", "contacts")).Single()))
                Assert.Equal((180, 135), (thumbnail.Width, thumbnail.Height));
            a.Run("menu home");
            // Leaving the profile screen and waiting gives the change time to reach the server.
            a.Run("wait 2000");
            b.Run("menu about");
            b.Run("back");
            // After Bob leaves his list and comes back, the new name appears within the wait.
            Assert.Contains("#contactNameTextView \"Annika\"", b.Run("wait 2000"));
            // Bob's phone must hold at least one non-empty picture file.
            Assert.Contains(Directory.GetFiles(Path.Combine(bobDir, "files", "contacts")), f => new FileInfo(f).Length > 0);
            a.Run("menu edit_myprofile");
            // Deleting the picture shows the placeholder avatar again.
            Assert.Contains("#image_holder <Avatar>", a.Run("tap image_delete_button"));
        }

        [Fact]
        public void About_ShowsVersionAndDateAndSendsFeedback()
        {
            using var phone = Phones.SignUp(TestServer.NewEmail(), "Anna");
            var screen = phone.Run("menu about");
            Assert.Contains("#AboutVersion \"version 1.0\"", screen);
            // The About screen shows AboutDate with the day, the full month name and the year.
            Assert.Contains(ClientSettings.AboutDate.ToString("dd-MMMM-yyyy"), screen);
            // Tapping feedback launches a mail-compose intent.
            Assert.Contains("act=android.intent.action.SENDTO dat=mailto:feedback@messaging-app.example", phone.Run("tap sendFeedback"));
        }

        [Fact]
        public async Task Login_ChecksTheFieldsAndSignsInWithThePassword()
        {
            var email = TestServer.NewEmail();
            // The password is set through the server first, so the phone has one to sign in with.
            Assert.True((await (await TestServer.SignUpAsync(email)).ChangePasswordAsync("abcd1234")).Success);
            var dir = Phones.NewDir();
            using var phone = Phones.Start(dir);
            phone.Run("start LoginActivity");
            phone.Run("type activity_login_emailfield anna@");
            // The fields are checked in order: first the e-mail format, then the empty password,
            // then the password against the server.
            Assert.Contains("dialog \"Invalid e-mail\"", phone.Run("tap activity_login_loginbtn"));
            phone.Run("answer Ok");
            phone.Run("type activity_login_emailfield " + email);
            Assert.Contains("dialog \"Invalid password\"", phone.Run("tap activity_login_loginbtn"));
            phone.Run("answer Ok");
            phone.Run("type activity_login_passwordfield wrong1234");
            Assert.Contains("dialog \"Wrong password\"", phone.Run("tap activity_login_loginbtn"));
            phone.Run("answer OK");
            Assert.Contains("mailto:feedback@messaging.example", phone.Run("tap activity_login_feedbackbtn"));
            // The sign-up and reset screens open from the login screen, and back returns to it.
            Assert.StartsWith("RegisterActivity", phone.Run("tap activity_login_registerbtn"));
            phone.Run("back");
            Assert.StartsWith("ResetActivity", phone.Run("tap activity_login_resetbtn"));
            phone.Run("back");
            phone.Run("type activity_login_passwordfield abcd1234");
            Assert.StartsWith("ChatActivity", phone.Run("tap activity_login_loginbtn"));
            // After sign-in, an access token is written to the app's shared preferences file.
            Assert.Contains("access_token", File.ReadAllText(Path.Combine(dir, "shared_prefs", "GalleNix.Droid_preferences.json")));
        }

        /// <summary>From the filled sign-up form: Sign up, Yes, the mailed code, Continue.</summary>
        static string Register(Phone phone, string email, Func<string> code)
        {
            // "answer Yes" confirms the sign-up dialog, which brings up the code field.
            phone.Run("type email " + email);
            phone.Run("tap register");
            Assert.Contains("#codeFormField", phone.Run("answer Yes"));
            // The code is asked for only at this point, after the server has mailed it.
            phone.Run("type codeFormField " + code());
            // Presses the code screen's action_logout menu item and returns the resulting screen;
            // callers expect ChatActivity.
            return phone.Run("menu action_logout");
        }

        [Fact]
        public async Task Register_ChecksTheFormAndTheCodeOpensChatWithoutTheOldData()
        {
            // taken is signed up beforehand to trigger the address-in-use error.
            string taken = TestServer.NewEmail(), email = TestServer.NewEmail(), dir = Phones.NewDir();
            await TestServer.SignUpAsync(taken);
            // The same e-mail was signed up on this phone with a server that has since forgotten it: its contacts are still stored.
            using (var old = ChatServer.Program.Start("http://127.0.0.1:0"))
            using (var phone = Phone.LaunchProcess(dir, old.Url))
            {
                phone.Run("start LoginActivity");
                phone.Run("tap activity_login_registerbtn");
                phone.Run("type name Carla");
                phone.Run("check privacyCheck");
                // The code is the last word of the latest mail to this address in the old server's
                // store, read under its lock.
                Register(phone, email, () => { lock (old.Store) return old.Store.Mails.Last(m => m.StartsWith("mail to " + email)).Split(' ').Last(); });
                phone.Run("menu action_email");
                phone.Run("type email_edittext bob@example.com");
                // The phone's database now holds one contact for this address.
                Assert.Contains("#crvview (1 items)", phone.Run("tap save_btn"));
                phone.Run("menu logout");
            }
            // Same folder, now with the shared server: the old contact is still stored on the
            // phone.
            using var p = Phones.Start(dir);
            p.Run("start LoginActivity");
            p.Run("tap activity_login_registerbtn");
            p.Run("type email carla@");
            p.Run("type name Carla!");
            var screen = p.Run("check privacyCheck");
            Assert.Contains("#email \"carla@\" error:\"Please enter a valid e-mail address.\"", screen);
            Assert.Contains("#name \"Carla!\" error:\"Please enter a name of letters, digits and spaces.\"", screen);
            // Invalid fields show errors inline and keep the sign-up button disabled.
            Assert.Contains("#register \"Sign up\" disabled", screen);
            p.Run("type name Carla");
            p.Run("type email " + taken);
            p.Run("tap register");
            // The address check runs only after the dialog is confirmed.
            Assert.Contains("error:\"This e-mail address is already in use.\"", p.Run("answer Yes"));
            screen = Register(p, email, () => TestServer.LastCode(email));
            Assert.StartsWith("ChatActivity", screen);
            Assert.Contains("#arrowView", screen);
            // After signing up again with the same address, the chat list is empty, so the stored
            // contact from the earlier account is not shown.
            Assert.Contains("#crvview (0 items)", screen);
        }

        [Fact]
        public async Task Reset_MailsACodeThatSignsIn()
        {
            var email = TestServer.NewEmail();
            await TestServer.SignUpAsync(email);
            var dir = Phones.NewDir();
            using var phone = Phones.Start(dir);
            phone.Run("start ResetActivity");
            phone.Run("type email " + TestServer.NewEmail());
            phone.Run("tap resetPassword");
            // An unknown address fails only after the dialog is confirmed.
            Assert.Contains("dialog \"E-mail not found\"", phone.Run("answer Yes"));
            phone.Run("answer Ok");
            phone.Run("type email " + email);
            phone.Run("tap resetPassword");
            Assert.Contains("#codeFormField", phone.Run("answer Yes"));
            phone.Run("type codeFormField " + TestServer.LastCode(email));
            // The mailed code signs in directly, and a token is stored.
            Assert.StartsWith("ChatActivity", phone.Run("menu action_logout"));
            Assert.Contains("access_token", File.ReadAllText(Path.Combine(dir, "shared_prefs", "GalleNix.Droid_preferences.json")));
        }

        [Fact]
        public async Task ChangePassword_ChecksTheRulesAndSetsTheNewPassword()
        {
            var email = TestServer.NewEmail();
            using var phone = Phones.SignUp(email, "Anna");
            phone.Run("start ChangePasswordSubActivity");
            var screen = phone.Run("type password_edittext abc");
            // A three-character password breaks the 8 to 16 character rule, and saving stays
            // disabled.
            Assert.Contains("error:\"The password needs 8 to 16 characters", screen);
            Assert.Contains("save_menu(disabled)", screen);
            phone.Run("type password_edittext abcd1234");
            screen = phone.Run("type confirm_password_edittext abcd1235");
            Assert.Contains("error:\"The passwords do not match.\"", screen);
            Assert.Contains("save_menu(disabled)", screen);
            // Saving becomes enabled only once the password is valid and both fields match.
            Assert.DoesNotContain("disabled", phone.Run("type confirm_password_edittext abcd1234"));
            phone.Run("menu save_menu");
            Assert.StartsWith("ChatActivity", phone.Run("wait 500"));
            // A fresh login on the server with the new password must succeed.
            Assert.True((await new CommunicationService(new MemoryTokenStorage()).LoginAsync(email, "abcd1234")).Success);
        }
    }
}
