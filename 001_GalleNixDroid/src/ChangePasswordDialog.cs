/*
 * Full-screen dialog that lets the user choose a new password, either to finish a reset (request
 * code 200) or to change it for the signed-in account (300). The host activity must implement
 * ICustomDialogListener, which OnAttach checks, and must be an ActivityBaseEx, whose support
 * action bar becomes the dialog's toolbar. Each keystroke re-checks both fields: SetErrors shows
 * messages for a weak or mismatched password, and CheckPasswordFields enables the save item only
 * when there are no errors. Saving calls the account service, reports the outcome to the host and
 * then dismisses; the close button reports a cancel.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using Common;
using Common.ViewModel;

using GalaSoft.MvvmLight.Helpers;
using GalaSoft.MvvmLight.Views;

using CommonServiceLocator;
using Common.Services.Interfaces;

using GalleNix.Droid.Helpers;

namespace GalleNix.Droid
{
    public class ChangePasswordDialog : DialogFragment
    {
        /// <summary>
        /// The request code passed to the constructor picks the save path. Any other value makes a
        /// valid save do nothing.
        /// </summary>
        private const int RESET_CODE = 200;
        private const int SECURITY_CODE = 300;

        ICustomDialogListener codeListener;
        IAccountService _accountService;
        INavigationService _navigationService;
        IDialogService _dialogService;
        LoginViewModel _vm;
        IResources _resources;

        private com.rengwuxian.materialedittext.MaterialEditText _passwordField;
        private com.rengwuxian.materialedittext.MaterialEditText _confirmPasswordField;
        private Binding progressBarBinding;
        private Binding progressBarVisibilityBinding;
        private ProgressBar _progressBar;
        private IMenuItem _saveMenu;
        private Android.Support.V7.Widget.Toolbar toolbar;

        private int _request_code;

        /// <summary>
        /// The view model comes from the app-wide locator, so MyEmail and MyTempCode are the same
        /// instance other users of App.Locator.Login see.
        /// </summary>
        public LoginViewModel Vm { get { return App.Locator.Login; } }

        public ChangePasswordDialog(int requestCode)
        {
            _request_code = requestCode;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.ChangePassword, container, false);

            toolbar = view.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);   

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.workingOnItIndicator);
            _passwordField = view.FindViewById<com.rengwuxian.materialedittext.MaterialEditText>(Resource.Id.passwordFormField);
            _confirmPasswordField = view.FindViewById<com.rengwuxian.materialedittext.MaterialEditText>(Resource.Id.confirmPasswordFormField);

            this.SetHasOptionsMenu(true);

            // The cast throws if the host is not an ActivityBaseEx. The toolbar replaces the
            // host's support action bar, so the close icon arrives as the Home item in
            // OnOptionsItemSelected.
            ActivityBaseEx host = (ActivityBaseEx)this.Activity;
            host.SetSupportActionBar(toolbar);
            host.SupportActionBar.Title = "Change password";
            host.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            host.SupportActionBar.SetHomeButtonEnabled(true);
            host.SupportActionBar.SetHomeAsUpIndicator(Android.Resource.Drawable.IcMenuCloseClearCancel);

            _accountService = ServiceLocator.Current.GetInstance<IAccountService>();
            _resources  = ServiceLocator.Current.GetInstance<IResources>();

            // Both bindings follow Vm.WorkingOnIt and are held in fields. The progress bar spins
            // and is visible only while the view model reports work.
            progressBarBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
                {
                    _progressBar.Indeterminate = Vm.WorkingOnIt;
                });

            progressBarVisibilityBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
                {
                    _progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
                });

            // Focus and the soft keyboard are requested here and again in OnActivityCreated, after
            // the dialog window exists.
            _passwordField.RequestFocus();
            ((InputMethodManager)Activity.GetSystemService(Context.InputMethodService)).ShowSoftInput(_passwordField, ShowFlags.Implicit);

            // TextChanged updates the save item's enabled state, and AfterTextChanged refreshes
            // the error messages.
            _passwordField.TextChanged += EditTextChanged;
            _confirmPasswordField.TextChanged += EditTextChanged;

            _passwordField.AfterTextChanged += AfterTextChanged;
            _confirmPasswordField.AfterTextChanged += AfterTextChanged;

            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState) 
        { 
            base.OnActivityCreated(savedInstanceState);
            // Sets the soft-input mode on the shown dialog; there is none when the fragment is
            // embedded in the activity.
            Dialog?.Window.SetSoftInputMode(SoftInput.StateVisible);

            _passwordField.RequestFocus();
            ((InputMethodManager)Activity.GetSystemService(Context.InputMethodService)).ShowSoftInput(_passwordField, ShowFlags.Implicit);
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // creating the fullscreen dialog
            Dialog dialog = base.OnCreateDialog(savedInstanceState);

            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);

            return dialog;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // verify that the host activity implements the callback interface
            try {
                // instantiate the CustomDialogListener so we can send events to the host
                codeListener = (ICustomDialogListener)activity;
            } catch (InvalidCastException) {
                // the host activity doesn't implement the interface, throw exception
                throw new Java.Lang.ClassCastException(activity.ToString() + " must implement ICustomDialogListener");
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.neverDidThisMenu2, menu);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            // The first item of the inflated menu is taken as the save action. It is checked at
            // once, so it starts disabled while the fields are empty.
            _saveMenu = menu.GetItem(0);
            CheckPasswordFields();

            base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // Closing reports Canceled to the host; Dismiss is not called here.
                codeListener.onDialogNegativeClick(this, CustomSubActivityResult.Canceled);
                return true;
            }

            // Validity is checked again on selection: the password must pass IsValidPassword, and
            // both fields must match exactly.
            if (item.ItemId == Resource.Id.action_save && _accountService.IsValidPassword(_passwordField.Text) && (_passwordField.Text == _confirmPasswordField.Text)) 
            {
                if (_request_code == RESET_CODE)
                {
                    // The continuation runs on the UI thread, so the listener and Dismiss are
                    // called there.
                    _accountService.ResetPasswordAsync(Vm.MyEmail, Vm.MyTempCode, _passwordField.Text).ContinueWith(t => 
                        {
                            if (t.Result.Success) 
                            {
                                // On success the new password is stored in Vm.MyTempCode,
                                // replacing the temporary code that was sent with the reset.
                                Vm.MyTempCode = _passwordField.Text;
                                codeListener.onDialogPositiveClick(this, CustomSubActivityResult.CodeOk, _request_code, null);
                                Dismiss();   
                            }
                            else 
                            {
                                // A failed reset is reported as Exception with the same request
                                // code, and the dialog closes either way.
                                codeListener.onDialogPositiveClick(this, CustomSubActivityResult.Exception, _request_code, null);
                                Dismiss();
                            }
                            
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                else if (_request_code == SECURITY_CODE)
                {
                    // This path changes the password for the current account, then signs in again
                    // with the account's username and the new password. That login is awaited
                    // before the host is told CodeOk.
                    _accountService.ChangePasswordAsync(_passwordField.Text).ContinueWith(async t => 
                        {
                            if (t.Result.Success) 
                            {
                                await _accountService.LoginAsync(_accountService.GetCurrentAccount().Username, _passwordField.Text);

                                codeListener.onDialogPositiveClick(this, CustomSubActivityResult.CodeOk, _request_code, null);
                                Dismiss();

                            }
                            else 
                            {
                                codeListener.onDialogPositiveClick(this, CustomSubActivityResult.Exception, _request_code, null);
                                Dismiss();
                            }

                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }

            // Every item is reported as handled, including a save that failed validation or had an
            // unknown request code.
            return true;
        }

        public void EditTextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            CheckPasswordFields();
        }

        /// <summary>
        /// _saveMenu is null until OnPrepareOptionsMenu runs, so keystrokes before then change
        /// nothing; the state is set once the menu is prepared.
        /// </summary>
        private void CheckPasswordFields()
        {
            if (SetErrors())
            {
                _saveMenu?.SetEnabled(false);
                return;
            }
            _saveMenu?.SetEnabled(true);
        }

        public void AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            SetErrors();
        }

        /// <summary>
        /// Returns true when saving must stay disabled. A message shows only for a non-empty
        /// invalid password or for two non-empty, different fields; an empty field blocks saving
        /// silently. Example: a valid password with an empty confirmation shows no messages but
        /// returns true. Typing a different confirmation then shows PasswordNoMatchText.
        /// </summary>
        private bool SetErrors()
        {
            bool hasErrors = false;

            if (!String.IsNullOrEmpty(_passwordField.Text) && !_accountService.IsValidPassword(_passwordField.Text))
            {
                _passwordField.Error = _resources.GetString("PasswordRequirementsText");
                hasErrors = true;
            }
            else 
            {
                _passwordField.Error = null;
            }

            // A mismatch is flagged only once both fields have text, so the confirmation field
            // shows no error while it is still empty.
            if (!String.IsNullOrEmpty(_passwordField.Text) && 
                !String.IsNullOrEmpty(_confirmPasswordField.Text) &&
                _passwordField.Text != _confirmPasswordField.Text)
            {
                _confirmPasswordField.Error = _resources.GetString("PasswordNoMatchText");
                hasErrors = true;
            }
            else 
            {
                _confirmPasswordField.Error = null;
            }

            if (String.IsNullOrEmpty(_passwordField.Text) || 
                String.IsNullOrEmpty(_confirmPasswordField.Text))
            {
                hasErrors = true;
            }

            return hasErrors;
        }

    }
}
