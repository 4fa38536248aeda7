/*
 * Drives the step where the user types the four-character code sent by email. Reaching four
 * characters submits it at once. On success the profile is prepared and loaded, the task is
 * cleared, and the user goes to AddNameActivity or ChatActivity depending on whether the profile
 * has a name. On failure an error shows under the field, and the fifth failed attempt on this
 * screen returns to EmailLoginActivity. Two bindings follow Vm.WorkingOnIt to drive the progress
 * bar.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using GalleNix.Droid.Helpers;
using Common.Services.Interfaces;
using com.rengwuxian.materialedittext;
using CommonServiceLocator;
using Common.ViewModel;
using GalaSoft.MvvmLight.Helpers;
using Java.IO;

namespace GalleNix.Droid
{
    [Activity(Label = "RegisterActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    class EmailCodeConfirmActivity : ActivityBaseEx
    {
        private MaterialEditText _codeField;
        private IAccountService _accountService;
        private IProfileService _profileService;
        private IResources _resources;
        private Binding progressBarBinding;
        private Binding progressBarVisibilityBinding;
        private TextView _privacyText;
        private ProgressBar _progressBar;
        /// <summary>
        /// Counts failed confirmations for this activity instance only; a new instance starts again
        /// at zero.
        /// </summary>
        private int codeTries = 0;

        public LoginViewModel Vm => App.Locator.Login;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.EmailCodeConfirm);

            _progressBar = FindViewById<ProgressBar>(Resource.Id.ProgressBar);
            _codeField = FindViewById<MaterialEditText>(Resource.Id.introCode_edittext);

            FindViewById<TextView>(Resource.Id.introCode_myemailLabel).Text = Vm.MyEmail;
            _codeField.TextChanged += CodeTextChanged;

            _accountService = ServiceLocator.Current.GetInstance<IAccountService>();
            _resources = ServiceLocator.Current.GetInstance<IResources>();
            _profileService = ServiceLocator.Current.GetInstance<IProfileService>();

            _privacyText = FindViewById<TextView>(Resource.Id.introCode_privacy);
            _privacyText.Click += (sender, e) =>
            {
                // Clears this screen and the ones below it in the task, then starts the email
                // login afresh.
                FinishAffinity();
                this.StartActivity(typeof(EmailLoginActivity));
            };

            // The bindings are held in fields so the binding objects stay referenced for the life
            // of the activity.
            progressBarBinding = this.SetBinding(() => this.Vm.WorkingOnIt)
                                 .WhenSourceChanges(() =>
                                 {
                                     _progressBar.Indeterminate = Vm.WorkingOnIt;
                                 });


            progressBarVisibilityBinding = this.SetBinding(() => this.Vm.WorkingOnIt).WhenSourceChanges(() =>
            {
                _progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
            });
        }

        public void CodeTextChanged(object sender, TextChangedEventArgs e)
        {
            CheckCodeField();
        }

        private void CheckCodeField()
        {
            if (_codeField.Text.Length == 4)
            {
                ConfirmCode();
            }
        }

        private async void ConfirmCode()
        {
            // The length is checked again here, so nothing is sent for shorter or longer input.
            if (_codeField.Text.Length == 4)
            {
                Vm.WorkingOnIt = true;

                // Pairs the email kept by the account service for this session and the name in the
                // view model with the typed code.
                var response = await _accountService.ConfirmRegistrationCodeAsyncV2(_accountService.SessionEmail, Vm.MyName, _codeField.Text);

                if (response.Success)
                {
                    await _profileService.PrepareProfileAsync();
                    var profile = await _profileService.LoadMyProfileAsync();
                    Vm.WorkingOnIt = false;

                    // Clears the whole task before starting the next screen, so Back cannot return
                    // to the sign-in steps.
                    FinishAffinity();

                    // A missing profile or a blank name sends the user to add a name first.
                    if (profile == null || string.IsNullOrWhiteSpace(profile.Name))
                    {
                        this.StartActivity(typeof(AddNameActivity));
                    }
                    else
                    {
                        this.StartActivity(typeof(ChatActivity));
                    }
                }
                else
                {
                    codeTries++;
                    if (response.Error == Common.CommunicationError.WrongVerificationCode)
                    {
                        _codeField.Error = this._resources.GetString("SecurityCodeIncorrectText");
                    }
                    else
                    {
                        _codeField.Error = this._resources.GetString("SecurityCodeIncorrectText");
                    }

                    // Exactly the fifth failure ends this screen and sends the user back to login
                    // with the Error extra set to "1".
                    if (codeTries == 5)
                    {
                        FinishAffinity();

                        Intent intent = new Intent(this, typeof(EmailLoginActivity));
                        intent.PutExtra("Error", "1");
                        this.StartActivity(intent);
                    }
                }

                // Reached after success and failure alike, so the progress bar always stops once
                // the request returns.
                Vm.WorkingOnIt = false;
            }
        }
    }
}
