/*
 * Dialog where the user enters a four-character code, either to confirm a registration (request
 * code 100) or, for any other request code, to confirm a security-code reset. The continue item in
 * the options menu is enabled only while the field holds exactly four characters. Selecting it
 * sends the code through the account service, with Vm.WorkingOnIt set for the duration of the
 * call. Results go to the host through ICustomDialogListener, which OnAttach requires the activity
 * to implement. The host must also be an ActivityBaseEx so the toolbar can become its action bar.
 */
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

using CommonServiceLocator;
using Common.Services.Interfaces;

using GalleNix.Droid.Helpers;

namespace GalleNix.Droid
{
    public class ConfirmCodeDialog : DialogFragment
    {
        /// <summary>
        /// Only this value selects the registration call; every other request code uses the
        /// reset-code call.
        /// </summary>
        private const int REGISTRATION_CODE = 100;

        ICustomDialogListener codeListener;

        public LoginViewModel Vm { get { return App.Locator.Login; } }
        IAccountService _accountService;
        IResources _resources;

        private com.rengwuxian.materialedittext.MaterialEditText _codeField;
        private Binding progressBarBinding;
        private Binding progressBarVisibilityBinding;
        private ProgressBar _progressBar;
        private IMenuItem _continueMenu;
        private Android.Support.V7.Widget.Toolbar toolbar;

        private int _request_code;

        public ConfirmCodeDialog(int requestCode)
        {
            _request_code = requestCode;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            
            View view = inflater.Inflate(Resource.Layout.ConfirmCode, container, false);
            // The fragment instance is kept across activity re-creation, so the request code and
            // listener fields survive a rotation.
            RetainInstance = true;

            toolbar = view.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarMain);
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.workingOnItIndicator);
            _codeField = view.FindViewById<com.rengwuxian.materialedittext.MaterialEditText>(Resource.Id.codeFormField);

            var userNameView = view.FindViewById<TextView>(Resource.Id.userFormField);

            // Shows the email from the view model, but the confirmation call below sends
            // _accountService.SessionEmail instead.
            userNameView.Text = Vm.MyEmail;

            this.SetHasOptionsMenu(true);



            ActivityBaseEx host = (ActivityBaseEx)this.Activity;
            host.SetSupportActionBar(toolbar);
            host.SupportActionBar.Title = "Add code";
            host.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            host.SupportActionBar.SetHomeButtonEnabled(true);
            host.SupportActionBar.SetHomeAsUpIndicator(Android.Resource.Drawable.IcMenuCloseClearCancel);

            // The same menu is inflated into the toolbar here and into the options menu in
            // OnCreateOptionsMenu. Only the options-menu item is tracked by CheckCodeField.
            toolbar.InflateMenu(Resource.Menu.neverDidThisMenu);

            _codeField.TextChanged += CodeTextChanged;

            _accountService  = ServiceLocator.Current.GetInstance<IAccountService>();
            _resources  = ServiceLocator.Current.GetInstance<IResources>();

            progressBarBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
                {
                    _progressBar.Indeterminate = Vm.WorkingOnIt;
                });

            progressBarVisibilityBinding = this.SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
                {
                    _progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
                });

            _codeField.RequestFocus();
            ((InputMethodManager)Activity.GetSystemService(Context.InputMethodService)).ShowSoftInput(_codeField, ShowFlags.Implicit);

            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState) 
        { 
            base.OnActivityCreated(savedInstanceState);
            // The shown dialog gets the soft-input mode. Without one, the fragment is embedded
            // rather than shown as a dialog.
            Dialog dialog = Dialog;
            if (dialog != null)
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
            else
                this.ShowsDialog = false;

            _codeField.RequestFocus();
            ((InputMethodManager)Activity.GetSystemService(Context.InputMethodService)).ShowSoftInput(_codeField, ShowFlags.Implicit);
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // creating the fullscreen dialog
            Dialog dialog = base.OnCreateDialog(savedInstanceState);
            // With no dialog, the fragment is shown as an ordinary embedded view instead.
            if (dialog == null)
            {
                this.ShowsDialog = false;
            }
            else
            {
                dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            }

            return dialog;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // verify that the host activity implements the callback interface
            try {
                // instantiate the CustomDialogListener so we can send events to the host
                codeListener = (ICustomDialogListener)activity;
            } catch (System.InvalidCastException) {
                // the host activity doesn't implement the interface, throw exception
                throw new Java.Lang.ClassCastException(activity.ToString() + " must implement ICustomDialogListener");
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.neverDidThisMenu, menu);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            // Item 0 of the options menu is the continue action. Checking it at once starts it
            // disabled for an empty field.
            _continueMenu = menu.GetItem(0);
            CheckCodeField();

            base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The close icon is consumed without effect: no result is sent to the host, and the
            // dialog stays open.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                return true;
            }

            // In this menu the continue item has the id action_logout. The length check repeats
            // the one that enables the item.
            if (item.ItemId == Resource.Id.action_logout) 
            {
                if (_codeField.Text.Length == 4)
                {
                    // WorkingOnIt drives the progress bar through the bindings and is cleared in
                    // the continuation whatever the outcome.
                    Vm.WorkingOnIt = true;

                    Task<CommunicationMessageBase> task;

                    if (_request_code == REGISTRATION_CODE) {
                        task = _accountService.ConfirmRegistrationCodeAsync(_accountService.SessionEmail, Vm.MyName, _codeField.Text);
                    } else {
                        task = _accountService.ConfirmResetSecurityCodeAsync(_accountService.SessionEmail, Vm.MyName, _codeField.Text);
                    }

                    task.ContinueWith(t => 
                        {
                            if (t.Result.Success)
                            {
                                // For registration the host receives the server's StatusMessage;
                                // for a reset it receives the code as typed. Dismiss is not called
                                // on success.
                                codeListener.onDialogPositiveClick(this, CustomSubActivityResult.CodeOk, _request_code, _request_code == REGISTRATION_CODE ? t.Result.StatusMessage : _codeField.Text);
                            }
                            else 
                            {
                                // An expired code ends the dialog with ExpiredCode. Any other
                                // failure keeps the dialog open with an error on the field so the
                                // user can retry, and a failed registration code is also logged as
                                // an analytics event.
                                if (t.Result.Error == CommunicationError.SecurityCodeExpired) {
                                    codeListener.onDialogPositiveClick(this, CustomSubActivityResult.ExpiredCode, _request_code, null);
                                    Dismiss();
                                }
                                else 
                                {
                                    _codeField.Error = _resources.GetString("SecurityCodeIncorrectText");
                                    if (_request_code == REGISTRATION_CODE) {
                                        Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_INCORRECT_CODE_ENTERED");
                                    }
                                }
                            }

                            Vm.WorkingOnIt = false;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }

            return true;
        }

        public void CodeTextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            CheckCodeField();
        }

        /// <summary>
        /// Called from OnPrepareOptionsMenu and on every keystroke; a keystroke before the menu is
        /// prepared finds _continueMenu still null, and the state is set when it is prepared.
        /// </summary>
        private void CheckCodeField()
        {
            if (_codeField.Text.Length == 4)
            {
                _continueMenu?.SetEnabled(true);
                return;
            }
            _continueMenu?.SetEnabled(false);
        }
       
    }
}
