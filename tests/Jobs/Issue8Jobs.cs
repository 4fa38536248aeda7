using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Tests.Server;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Issue 8: sign-up and sign-in by e-mail code, name, returning start, logout.</summary>
    public class Issue8Jobs
    {
        /// <summary>
        /// Returns the app's preferences file as raw text, and the tests search it for substrings.
        /// It is read again after each step whose effect is checked.
        /// </summary>
        static string Prefs(string dir) { return File.ReadAllText(Path.Combine(dir, "shared_prefs", "GalleNix.Droid_preferences.json")); }

        /// <summary>The name the server holds for email, once it has one (waits up to 15 s for the app's upload).</summary>
        static string ServerName(string email)
        {
            // Checks 75 times and sleeps 200 ms after each miss, about 15 s in all. The sleep sits
            // in the loop header, so it runs only when the body did not return.
            for (var i = 0; i < 75; i++, Thread.Sleep(200))
            {
                var found = (CommunicationListMessage<ProfileModel>)TestServer.Shared.Store.ReadProfiles(
                    new CommunicationListMessage<ProfileModel> { Item = new List<ProfileModel> { new ProfileModel { Email = email } } });
                var name = found.Item.Select(p => p.Name).FirstOrDefault();
                // An empty or missing name counts as not uploaded yet. After the last miss the
                // method returns null.
                if (!string.IsNullOrEmpty(name)) return name;
            }
            return null;
        }

        [Fact]
        public void Job1_Welcome_GetStartedOpensEmailLogin()
        {
            using var phone = Phones.Start();
            Assert.StartsWith("GetStartedActivity", phone.Screen());
            Assert.StartsWith("EmailLoginActivity", phone.Run("tap getStartedBtn"));
        }

        [Fact]
        public void Job2_EmailSignUp_BadAddress_WrongCodes_RightCode()
        {
            var dir = Phones.NewDir();
            var email = TestServer.NewEmail();
            using var phone = Phones.Start(dir);
            phone.Run("tap getStartedBtn");
            phone.Run("type emailField anna@");
            var screen = phone.Run("tap loginBtn");
            Assert.StartsWith("EmailLoginActivity", screen);
            Assert.Contains("dialog \"Invalid e-mail\"", screen);
            phone.Run("answer Ok");
            phone.Run("type emailField " + email);
            Assert.Contains("#introCode_myemailLabel \"" + email + "\"", phone.Run("tap loginBtn"));
            var code = TestServer.LastCode(email);
            // Takes five candidates that differ from the real code. With code 3333 the list is
            // 1111, 2222, 4444, 5555, 6666.
            var wrong = new[] { "1111", "2222", "3333", "4444", "5555", "6666" }.Where(c => c != code).Take(5).ToArray();
            Assert.Contains("error:\"The code is not correct.\"", phone.Run("type introCode_edittext " + wrong[0]));
            // The other four wrong codes make five in all. Only the screen after the fifth is kept
            // for the checks below.
            foreach (var c in wrong.Skip(1)) screen = phone.Run("type introCode_edittext " + c);
            Assert.StartsWith("EmailLoginActivity", screen);
            Assert.Contains("#errorLayout", screen);
            // A new tap on login starts another code round. The code LastCode returns after it
            // moves the phone on to the name screen.
            phone.Run("tap loginBtn");
            Assert.StartsWith("AddNameActivity", phone.Run("type introCode_edittext " + TestServer.LastCode(email)));
            Assert.Contains("\"username\":\"" + email + "\"", Prefs(dir));
            Assert.Contains("token_data", Prefs(dir));
        }

        [Fact]
        public void Job3_Name_ShortOrDigitsStay_AnnaOpensChatAndReachesServer()
        {
            var email = TestServer.NewEmail();
            using var phone = Phones.Start();
            phone.Run("tap getStartedBtn");
            phone.Run("type emailField " + email);
            phone.Run("tap loginBtn");
            phone.Run("type introCode_edittext " + TestServer.LastCode(email));
            // Each refused name leaves the name screen open after the tap.
            foreach (var bad in new[] { "Al", "Al1" })
            {
                phone.Run("type meEtDisplayName " + bad);
                Assert.StartsWith("AddNameActivity", phone.Run("tap continueBtn"));
            }
            phone.Run("type meEtDisplayName Anna");
            Assert.StartsWith("ChatActivity", phone.Run("tap continueBtn"));
            // ServerName waits up to 15 s for the app to upload the name, so the check does not
            // depend on timing.
            Assert.Equal("Anna", ServerName(email));
        }

        [Fact]
        public void Job4_ReturningStart_OpensChatWithSameContacts()
        {
            var dir = Phones.NewDir();
            // The using block closes the first phone before the second launch reads the same
            // folder.
            using (var phone = Phones.SignUp(TestServer.NewEmail(), "Anna", dir))
            {
                phone.Run("menu action_email");
                phone.Run("type email_edittext bob@example.com");
                Assert.Contains("#crvview (1 items)", phone.Run("tap save_btn"));
            }
            using var again = Phones.Start(dir);
            var screen = again.Screen();
            Assert.StartsWith("ChatActivity", screen);
            Assert.Contains("#crvview (1 items)", screen);
            Assert.Contains("(bob@example.com)", screen);
        }

        [Fact]
        public void Job5_SecondAccount_AndSameAddressOnThirdDevice_GetsNameBack()
        {
            var anna = TestServer.NewEmail();
            using var first = Phones.SignUp(anna, "Anna");
            using var second = Phones.SignUp(TestServer.NewEmail(), "Bob");
            // The third device signs in only after the server holds Anna's name. Its later profile
            // screen can then show that name without asking for one.
            Assert.Equal("Anna", ServerName(anna));
            using var third = Phones.Start();
            third.Run("tap getStartedBtn");
            third.Run("type emailField " + anna);
            third.Run("tap loginBtn");
            Assert.StartsWith("ChatActivity", third.Run("type introCode_edittext " + TestServer.LastCode(anna)));
            Assert.Contains("#name_text \"Anna\"", third.Run("menu edit_myprofile"));
        }

        [Fact]
        public void Job6_Logout_OpensGetStarted_AndStaysSignedOut()
        {
            var dir = Phones.NewDir();
            // The logout result is checked while the phone is open. The folder is inspected only
            // after the phone is closed.
            using (var phone = Phones.SignUp(TestServer.NewEmail(), "Anna", dir))
                Assert.StartsWith("GetStartedActivity", phone.Run("menu logout"));
            Assert.DoesNotContain("username", Prefs(dir));
            using var again = Phones.Start(dir);
            Assert.StartsWith("GetStartedActivity", again.Screen());
        }
    }
}
