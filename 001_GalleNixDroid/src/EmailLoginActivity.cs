/*
 * Collects an email address, checks it, and registers it with the account service before moving on
 * to the code confirmation screen. OnCreate binds the view model so that WorkingOnIt controls the
 * email field, the login button and the progress bar, and so that MyEmail is copied into the
 * field. Continue runs when the layout's button is tapped. It validates and lowercases the
 * address, stores it in the session and the view model, and holds WorkingOnIt true while the
 * register call is awaited. On success it clears the task and opens confirmation; on failure it
 * shows one of two dialogs.
 */
using System;
using System.Linq.Expressions;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;

using GalleNix.Droid.Helpers;

using com.rengwuxian.materialedittext;

using Common;
using Common.Services.Interfaces;
using Common.ViewModel;

using GalaSoft.MvvmLight.Helpers;

using CommonServiceLocator;



namespace GalleNix.Droid
{
    [Activity(Label = "EmailLoginActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Portrait)]
    public class EmailLoginActivity : ActivityBaseEx
    {
        /// <summary>
        /// Bindings are held in fields so each binding object stays referenced as long as the
        /// activity.
        /// </summary>
        private Binding progressBarBinding;
        private Binding progressBarVisibilityBinding;
        private Binding _loginBtnBinding;
        private ProgressBar _progressBar;
        private Button _loginBtn;
        /// <summary>
        /// Resolved through App.Locator on every access rather than cached in this activity.
        /// </summary>
        public LoginViewModel Vm => App.Locator.Login;
        private IAccountService _accountService;
        private IResources _resources;
        private LinearLayout _errorlayout;

        private MaterialEditText _emailField;

        private Binding emailBinding;
        private Binding emailTextBinding;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.EmailLogin);

            _emailField = FindViewById<MaterialEditText>(Resource.Id.emailField);
            _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            _loginBtn = FindViewById<Button>(Resource.Id.loginBtn);
            _errorlayout = FindViewById<LinearLayout>(Resource.Id.errorLayout);

            _accountService = ServiceLocator.Current.GetInstance<IAccountService>();
            _resources = ServiceLocator.Current.GetInstance<IResources>();

            // Bind email
            emailBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
            {
                {
                    // While a registration is awaited the field is disabled, so the address cannot
                    // change mid-request.
                    _emailField.Enabled = !Vm.WorkingOnIt;
                };
            });
            emailTextBinding = this.SetBinding(() => Vm.MyEmail).WhenSourceChanges(() =>
            {
                {
                    // Continue writes the lowercased address to MyEmail, so after a tap the field
                    // shows the lowercased form of what was typed.
                    _emailField.Text = Vm.MyEmail;
                };
            });
            progressBarBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
            {
                // Indeterminate only while working; it pairs with the visibility binding below,
                // which hides the bar otherwise.
                _progressBar.Indeterminate = Vm.WorkingOnIt;
            });

            progressBarVisibilityBinding = this.SetBinding(() =>Vm.WorkingOnIt).WhenSourceChanges(() =>
            {
                // Gone rather than Invisible, so the hidden bar takes no layout space.
                _progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
            });

            _loginBtnBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
            {
                // Disabling the button stops a second tap from starting another registration while
                // the first is still awaited.
                _loginBtn.Enabled = !Vm.WorkingOnIt;
            });
            // A missing "Error" extra becomes an empty string through ??, so only a non-empty
            // extra shows the error layout; its text is not read.
            if (!string.IsNullOrEmpty(Intent.GetStringExtra("Error") ?? string.Empty))
            {
                _errorlayout.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Export lets the layout's onClick attribute call this method by the name ContinueClick.
        /// </summary>
        [Java.Interop.Export("ContinueClick")]
        public async void Continue(View v)
        {
            // An invalid address shows an error and returns before any session or view model state
            // is changed.
            if (!_accountService.IsValidEmail(_emailField.Text))
            {
                await Dialog.ShowError(_resources.GetString("ProvideValidEmail"), _resources.GetString("InvalidEmailTitle"), "Ok", null);
                return;
            }
            var email = _emailField.Text.ToLowerInvariant();
            _accountService.SessionEmail = email;
            Vm.MyEmail = email;

            Vm.WorkingOnIt = true;
            var result = await _accountService.RegisterAsyncV4(email, string.Empty);

            // NOTE: registration step is done, lets move on to the step to enter secret code.
            Vm.WorkingOnIt = false;
            if (result.Success)
            {
                // FinishAffinity closes this activity and the ones below it in the task, so Back
                // from the confirmation screen does not return here.
                this.FinishAffinity(); // Clear out all activities
                this.StartActivity(typeof(EmailCodeConfirmActivity));
            }
            else
            {
                // A failed email send gets its own retry message; every other error falls through
                // to the generic credentials dialog.
                if (result.Error == CommunicationError.EmailSendingFailed)
                {
                    await Dialog.ShowMessageBox(_resources.GetString("PleaseTryAgain"), _resources.GetString("EmailSendingFailedTitle"));
                    return;
                }

                await Dialog.ShowMessage(_resources.GetString("VerifyCredentials"), _resources.GetString("LoginFailedTitle"), "OK", null);
            }
        }
    }
}
