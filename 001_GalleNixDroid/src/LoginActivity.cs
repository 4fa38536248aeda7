/*
 * Runs the sign-in screen. It checks the typed email and password, calls the account service to
 * log in, and on success clears the task and opens the chat screen; otherwise it picks a dialog
 * from the response's status message. One WorkingOnIt flag on the login view model drives five
 * bindings that show the progress bar and disable the inputs during the call. A stored
 * "pagesVisited" value is set to "0" on start and to "1" when leaving for registration or reset,
 * so pause can log whether the user went no further.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using com.rengwuxian.materialedittext;
using GalaSoft.MvvmLight.Helpers;
using Java.Interop;
using CommonServiceLocator;
using Android.Content.PM;
using GalleNix.Droid.Helpers;
using Common.ViewModel;
using Common;
using Common.Services;
using Common.Services.Interfaces;
using Flurry.Analytics;
using Android.Net;
using Android.Provider;

namespace GalleNix.Droid
{

  [Activity(Label = "LoginActivity", ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/Theme.Norririx")]
  public class LoginActivity : ActivityBaseEx
  {
    /// <summary>
    /// Account, resource string and key-value storage services are resolved from the service
    /// locator in OnCreate. OnStart and OnPause use storage, so they rely on OnCreate having run
    /// before them.
    /// </summary>
    IAccountService _accountService;
    IResources _resources;
    IStorageService _storageService;
    ProgressBar _progressBar;

    MaterialEditText _emailField;
    MaterialEditText _passwordField;
    Button _loginBtn;

    TextView _privacyText;

    /// <summary>
    /// Binding references are kept in fields so they are not collected while the activity lives.
    /// </summary>
    Binding progressBarBinding;
    Binding progressBarVisibilityBinding;
    Binding emailBinding;
    Binding passwordBinding;
    Binding loginBtnBinding;

    public LoginViewModel Vm
    {
      get
      {
        // The view model is fetched from the locator on every access, so the bindings and Login
        // all read and write whatever login view model the locator returns.
        return App.Locator.Login;
      }
    }

    protected override void OnCreate(Android.OS.Bundle bundle)
    {
      base.OnCreate(bundle);

      SetContentView(Resource.Layout.Login);

      _progressBar = FindViewById<ProgressBar>(Resource.Id.activity_login_progressbar);
      _emailField = FindViewById<MaterialEditText>(Resource.Id.activity_login_emailfield);
      _passwordField = FindViewById<MaterialEditText>(Resource.Id.activity_login_passwordfield);
      _loginBtn = FindViewById<Button>(Resource.Id.activity_login_loginbtn);
      _privacyText = FindViewById<TextView>(Resource.Id.activity_login_privacy);

      // Each of the five bindings watches Vm.WorkingOnIt and runs its action when the view model
      // reports a change. Setting the flag in Login therefore updates the progress bar and all
      // three inputs together.
      progressBarBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
      {
        _progressBar.Indeterminate = Vm.WorkingOnIt;
      });
      progressBarVisibilityBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
      {
        _progressBar.Visibility = Vm.WorkingOnIt ? Android.Views.ViewStates.Visible : Android.Views.ViewStates.Gone;
      });

      emailBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
     {
       _emailField.Enabled = !Vm.WorkingOnIt;
     });

      passwordBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
      {
        _passwordField.Enabled = !Vm.WorkingOnIt;
      });

      loginBtnBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
      {
        _loginBtn.Enabled = !Vm.WorkingOnIt;
      });

      // LinkMovementMethod makes links inside the privacy text respond to taps; the Click handler
      // only records an analytics event.
      _privacyText.MovementMethod = LinkMovementMethod.Instance;
      _privacyText.Click += (object sender, EventArgs e) =>
      {
        FlurryAgent.LogEvent("PRIVACY");
      };

      _accountService = ServiceLocator.Current.GetInstance<IAccountService>();
      _resources = ServiceLocator.Current.GetInstance<IResources>();
      _storageService = ServiceLocator.Current.GetInstance<IStorageService>();

      var version = FindViewById<TextView>(Resource.Id.activity_login_version);

      // The label is the two-line app title, a space, then "v" plus the package version name; a
      // version name of 2.3 ends the text in " v2.3".
      var appTitle = _resources.GetString("ApptitleTwoLines");
      var versionNameString = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
      var versionCodeString = PackageManager.GetPackageInfo(PackageName, 0).VersionCode;
      var versionString = string.Format("{0}{1}", "v", versionNameString);

      version.Text = appTitle + " " + versionString;

    }

    protected override async void OnPostCreate(Android.OS.Bundle savedInstanceState)
    {
      base.OnPostCreate(savedInstanceState);
      // Only an intent whose "reason" extra is -1 leads to the authorization-failed dialog, which
      // opens after a one-second wait. A missing extra reads as 0 and shows nothing.
      if (Intent != null && Intent.Extras != null && Intent.Extras.GetInt("reason", 0) == -1)
      {
        await System.Threading.Tasks.Task.Delay(1000);

        await Dialog.ShowMessage(_resources.GetString("AuthorizationFailedInstructions"), _resources.GetString("AuthorizationFailedTitle"), "OK", null);
      }
    }
    protected override void OnStart()
    {
      base.OnStart();
      //analytics:
      if (!_storageService.ContainsKey("pagesVisited"))
      {
        _storageService.Set("pagesVisited", "0");
      }

    }
    protected override void OnPause()
    {
      base.OnPause();
      //analytics:
      var appClosedAfterLaunching = false;
      // A missing key or a value still at "0" counts as closing right after launch, so the
      // analytics event is logged on this pause.
      if (!_storageService.ContainsKey("pagesVisited"))
      {
        appClosedAfterLaunching = true;
      }
      else
      {
        if (_storageService.Get("pagesVisited") == "0")
        {
          appClosedAfterLaunching = true;
        }
      }
      if (appClosedAfterLaunching)
      {
        FlurryAgent.LogEvent("APP_CLOSED_AFTER_LAUNCHING");
      }
    }


    /// <summary>
    /// Export publishes the method to Java under this name, so a layout click attribute using that
    /// name calls it.
    /// </summary>
    [Export("LoginClick")]
    public async void Login(View v)
    {
      // The email is checked first; a bad email shows its error and returns before the password is
      // looked at.
      if (!_accountService.IsValidEmail(_emailField.Text))
      {
        await Dialog.ShowError(_resources.GetString("ProvideValidEmail"), _resources.GetString("InvalidEmailTitle"), "Ok", null);
        return;
      }

      if (string.IsNullOrWhiteSpace(_passwordField.Text))
      {
        await Dialog.ShowError(_resources.GetString("ProvideValidPassword"), _resources.GetString("InvalidPasswordTitle"), "Ok", null);
        return;
      }

      // Raising WorkingOnIt before the call disables the fields and button through the bindings,
      // which blocks a second tap while the request runs.
      Vm.WorkingOnIt = true;
      var response = await _accountService.LoginAsync(_emailField.Text, _passwordField.Text);
      Vm.WorkingOnIt = false;

      if (response.Success)
      {
        // The chat profile is prepared before FinishAffinity closes this activity and every
        // activity below it in the task, so ChatActivity starts on its own.
        await App.Locator.Chat.PrepareProfileAsync();
        FinishAffinity();
        StartActivity(typeof(ChatActivity));
        FlurryAgent.LogEvent("LOGIN_SUCCESFUL");
      }
      else
      {
        // Status messages are matched by substring. A non-null message containing neither phrase
        // shows no dialog, while a null message gets the generic verify-credentials dialog. The
        // failure event is logged in every branch.
        if (response.StatusMessage != null)
        {
          if (response.StatusMessage.Contains("user name or password is incorrect"))
          {
            await Dialog.ShowMessage(_resources.GetString("PasswordMismatchText"), _resources.GetString("PasswordMismatchTitle"), "OK", null);

          }
          else if (response.StatusMessage.Contains("has not confirmed email address"))
          {
            await Dialog.ShowMessage(_resources.GetString("AccountErrorText"), _resources.GetString("AccountErrorTitle"), "OK", null);

          }
        }
        else
        {
          await Dialog.ShowMessage(_resources.GetString("VerifyCredentials"), _resources.GetString("LoginFailedTitle"), "OK", null);

        }


        FlurryAgent.LogEvent("LOGIN_UNSUCCESFUL");

      }
    }

    [Export("RegisterClick")]
    public void Register(View v)
    {
      //analytics:
      if (_storageService.ContainsKey("pagesVisited"))
      {
        // Writing "1" tells OnPause the user moved past this screen; the value only changes if the
        // key already exists.
        _storageService.Set("pagesVisited", "1");
      }

      // The typed email is stored on the account service's SessionEmail before the next screen
      // starts.
      _accountService.SessionEmail = _emailField.Text;
      StartActivity(typeof(RegisterActivity));
    }

    [Export("ResetClick")]
    public void Reset(View v)
    {
      //analytics:
      if (_storageService.ContainsKey("pagesVisited"))
      {
        _storageService.Set("pagesVisited", "1");
      }

      _accountService.SessionEmail = _emailField.Text;
      // Same counter update and email hand-off as Register, but this opens the reset screen.
      StartActivity(typeof(ResetActivity));
    }

    [Export("SendFeedbackClick")]
    public void SendFeedback(View v)
    {
      // ActionSendto with a mailto URI addresses the message, and the chooser lets the user pick a
      // mail app. If no app can handle it, the exception is caught and nothing happens.
      Intent emailIntent = new Intent(Intent.ActionSendto);
      emailIntent.SetType("text/plain");
      emailIntent.SetData(Android.Net.Uri.Parse("mailto:feedback@messaging.example"));
      emailIntent.PutExtra(Intent.ExtraSubject, "Feedback of BRIEFR Messaging, Android version");

      try
      {
        StartActivity(Intent.CreateChooser(emailIntent, "Send email using:"));
      }
      catch (Android.Content.ActivityNotFoundException)
      {
      }
    }
  }
}
