using System.IO;
using System.Threading.Tasks;
using Tests.Server;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Issues 16 to 19: my profile's picture from a camera, Up over the reset code, a contact by e-mail that is not added.</summary>
    public class Issue16to19DialogJobs
    {
        [Fact]
        public void MyProfile_CameraAnswerWithoutUri_KeepsTheScreen()
        {
            using var phone = Phones.SignUp(TestServer.NewEmail(), "Anna");
            phone.Run("menu edit_myprofile");
            Assert.Contains("picker open", phone.Run("tap image_holder"));
            var screen = phone.Run("pick camera");
            Assert.DoesNotContain("! crash", screen);
            Assert.StartsWith("MyProfileActivity", screen);
        }

        [Fact]
        public async Task Reset_UpWhileTheCodeIsAsked_ClosesTheCodeOnly()
        {
            var email = TestServer.NewEmail();
            await TestServer.SignUpAsync(email);
            using var phone = Phones.Start();
            phone.Run("start ResetActivity");
            phone.Run("type email " + email);
            phone.Run("tap resetPassword");
            Assert.Contains("#codeFormField", phone.Run("answer Yes"));
            var screen = phone.Run("menu home");
            Assert.StartsWith("ResetActivity", screen);
            Assert.DoesNotContain("#codeFormField", screen);
        }

        [Fact]
        public void AddByEmail_ContactNotAdded_KeepsTheDialogWithAnError()
        {
            // The phone book's entry for this address has a photo that is no picture, so no thumbnail is made and no contact added.
            var dir = Phones.NewDir();
            File.WriteAllText(Path.Combine(dir, "photo.png"), "no picture");
            File.WriteAllText(Path.Combine(dir, "contacts.json"), "[{\"name\":\"Dora Lane\",\"emails\":[\"dora@ex.test\"],\"photo\":\"photo.png\"}]");
            using var phone = Phones.SignUp(TestServer.NewEmail(), "Anna", dir);
            phone.Run("menu action_email");
            phone.Run("type email_edittext dora@ex.test");
            var screen = phone.Run("tap save_btn");
            Assert.Contains("#crvview (0 items)", screen);
            Assert.Contains("#email_edittext \"dora@ex.test\" error:\"Something went wrong.\"", screen);
        }
    }
}
