using Android.App;
using Android.OS;
using Common.Services.Interfaces;
using CommonServiceLocator;

namespace GalleNix.Droid
{
    /// <summary>
    /// Start screen: a signed-in user (stored username and token) goes to the chat, anyone else to GetStarted.
    /// </summary>
    [Activity(Label = "GalleNix", MainLauncher = true, Theme = "@style/Theme.Norririx")]
    public class MainActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            var signedIn = !string.IsNullOrEmpty(ServiceLocator.Current.GetInstance<IAccountService>().GetCurrentAccount().Username)
                && ServiceLocator.Current.GetInstance<ITokenStorage>().IsTokenPresent;
            StartActivity(signedIn ? typeof(ChatActivity) : typeof(GetStartedActivity));
            Finish();
        }
    }
}
