using System;
using System.IO;
using Device;
using Tests.Server;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Phones for the job tests: each runs the app on the device stand-in (a child process, since the app keeps
    /// static state) against the chat-server replacement started in this process.</summary>
    public static class Phones
    {
        public static string NewDir() { return Directory.CreateTempSubdirectory("phone").FullName; }

        public static Phone Start(string dir = null) { return Phone.LaunchProcess(dir ?? NewDir(), TestServer.Shared.Url); }

        /// <summary>Signs a new user up as a person would: Get started, e-mail, the mailed code, then the name when AddName asks.</summary>
        public static Phone SignUp(string email, string name, string dir = null)
        {
            var phone = Start(dir);
            phone.Run("tap getStartedBtn");
            phone.Run("type emailField " + email);
            Assert.Contains("EmailCodeConfirmActivity", phone.Run("tap loginBtn"));
            var screen = phone.Run("type introCode_edittext " + TestServer.LastCode(email));
            if (screen.StartsWith("AddNameActivity"))
            {
                phone.Run("type meEtDisplayName " + name);
                screen = phone.Run("tap continueBtn");
            }
            Assert.StartsWith("ChatActivity", screen);
            return phone;
        }
    }
}
