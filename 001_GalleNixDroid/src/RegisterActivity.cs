/*
 * Runs the sign-up screen. It collects an email and a name, enables the register button only while
 * both are valid and the privacy box is checked, and shows inline errors as the user types.
 * Register checks the fields again, asks the user to confirm the email, calls RegisterAsync and,
 * on success, overlays a ConfirmCodeDialog tagged "dialog". When that dialog reports CodeOk
 * through onDialogPositiveClick, old data is deleted, the email is stored as the username, the
 * profile is prepared and ChatActivity replaces the task. Busy state flows through Vm.WorkingOnIt,
 * and each way of leaving logs an abort reason once, guarded by _abortLogged.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Content.PM;
using Android.Widget;
using GalaSoft.MvvmLight.Helpers;
using GalaSoft.MvvmLight;
using GalleNix.Droid.Helpers;
using Java.Util;
using Android.Media;
using Android.Text;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Common;
using Java.IO;
using Common.Services.Interfaces;

namespace GalleNix.Droid
{
	[Activity (Label = "RegisterActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Portrait)]			
	public class RegisterActivity : Helpers.ActivityBaseEx, ICustomDialogListener
	{
		/// <summary>
		/// Request code handed to ConfirmCodeDialog and checked again in onDialogPositiveClick, so
		/// the code dialog's result can be matched to this registration.
		/// </summary>
		protected static int REGISTER_REQUEST_CODE = 100;

		private ProgressBar _progressBar;
		private com.rengwuxian.materialedittext.MaterialEditText _emailField;       
		private com.rengwuxian.materialedittext.MaterialEditText _nameField;       
		private Button _registerBtn;
		private CheckBox _privacyCheckBox;
		/// <summary>
		/// Set once Back or the up arrow has handled abort logging, so OnDestroy does not log the
		/// same abandonment a second time.
		/// </summary>
		private bool _abortLogged;

		private Binding progressBarBinding, progressBarVisibilityBinding, emailBinding, nameBinding, registerBtnBinding;


		private IAccountService _accountService;
		private IProfileService _profileService;
		private IStorageService _storageService;
		private IResources _resources;
		/// <summary>
		/// Gets the VM.
		/// </summary>
		/// <value>The VM.</value>
		public Common.ViewModel.LoginViewModel Vm
		{
			// The login view model is shared app-wide. MyEmail, MyName and WorkingOnIt set here
			// are what the bindings and later screens read.
			get { return App.Locator.Login; }
		}

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			// Set our view from the "main" layout resource
			SetContentView (Resource.Layout.Register);

			//Find controls from IU
			_progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);

			_emailField = FindViewById<com.rengwuxian.materialedittext.MaterialEditText> (Resource.Id.email);
			_nameField = FindViewById<com.rengwuxian.materialedittext.MaterialEditText> (Resource.Id.name);

			_registerBtn = FindViewById<Button> (Resource.Id.register);
			_privacyCheckBox = FindViewById<CheckBox> (Resource.Id.privacyCheck);
			TextView privacyText = FindViewById<TextView> (Resource.Id.privacyPolicy);
			privacyText.MovementMethod = Android.Text.Method.LinkMovementMethod.Instance;
			privacyText.Click += (object sender, EventArgs e) =>
			{
				Flurry.Analytics.FlurryAgent.LogEvent("PRIVACY");
			};

			// The flag for drawing system bar backgrounds is only applied from Lollipop on.
			if (Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
				Window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);

			// Bindings are kept in fields so they are not collected while the activity lives.
			progressBarBinding = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {
				_progressBar.Indeterminate = Vm.WorkingOnIt;
			});
			progressBarVisibilityBinding = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {				
				_progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
			});

			// While a request runs, both text fields are disabled. The register button's enabled
			// state comes from CheckAllFieldsFilled instead.
			emailBinding = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {
				_emailField.Enabled = !Vm.WorkingOnIt;
			});

			nameBinding  = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {
				_nameField.Enabled = !Vm.WorkingOnIt;
			});


			// Services are resolved before the prefill below, which reads SessionEmail from the
			// account service.
			_accountService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAccountService>();
			_profileService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IProfileService>();
			_resources = CommonServiceLocator.ServiceLocator.Current.GetInstance<IResources>();
			_storageService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IStorageService>();




			// The TextChanged handlers are attached only afterwards, so this prefill does not run
			// CheckAllFieldsFilled or SetErrors. The button state is first computed on the next
			// edit or checkbox change.
			if(!String.IsNullOrWhiteSpace(_accountService.SessionEmail))
			{
				_emailField.Text = _accountService.SessionEmail;
				_nameField.RequestFocus ();
				((InputMethodManager)GetSystemService(Context.InputMethodService)).ShowSoftInput(_nameField, ShowFlags.Implicit);
			}
			else
			{
				_emailField.RequestFocus();
				((InputMethodManager)GetSystemService(Context.InputMethodService)).ShowSoftInput(_emailField, ShowFlags.Implicit);
			}

			// Both fields share the same handlers. Every text change recomputes the button state,
			// and AfterTextChanged refreshes the inline errors.
			_emailField.TextChanged += this.EditTextChanged;
			_nameField.TextChanged += this.EditTextChanged;

			_emailField.AfterTextChanged += this.AfterTextChanged;
			_nameField.AfterTextChanged += this.AfterTextChanged;
			// Create your application here
			var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
			SetSupportActionBar (toolbar);
			SupportActionBar.Title = "Sign up";
			SupportActionBar.SetDisplayHomeAsUpEnabled (true);
			SupportActionBar.SetHomeButtonEnabled (true);

			_privacyCheckBox.MovementMethod = Android.Text.Method.LinkMovementMethod.Instance;
			_privacyCheckBox.CheckedChange += _privacyCheckBox_CheckedChange;
		}

		protected override void OnStart()
		{
			base.OnStart();
			Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION");
		}

		/// <summary>
		/// Back first closes a code dialog added by ShowCodeDialog by removing it and popping its
		/// back-stack entry. Only when no dialog is open does it leave the screen and log the first
		/// missing piece, checked in the order email, name, privacy box. For example, a filled
		/// email with an empty name logs REGISTRATION_ABORTED_NO_NAME even if the box is unchecked.
		/// </summary>
		public override void OnBackPressed()
		{
			var uiManager = this.FragmentManager;
			var dialog = uiManager.FindFragmentByTag("dialog");
			// if dialog exists, close the dialog
			if (dialog != null)
			{
				var uiTransaction = uiManager.BeginTransaction();
				uiTransaction.Remove(dialog);
				uiTransaction.Commit();
				uiManager.PopBackStack();
				// else fire the default OnBackFired action.
			}
			else
			{
				base.OnBackPressed();
				// Set even when all three are filled and nothing is logged, which also keeps
				// OnDestroy silent.
				_abortLogged = true;
				if (string.IsNullOrEmpty(_emailField.Text))
				{
					Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_EMAIL");
				}
				else if (string.IsNullOrEmpty(_nameField.Text))
				{
					Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_NAME");
				}
				else if (!_privacyCheckBox.Checked)
				{
					Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_TERMS");
				}
			}
		}

		/// <summary>
		/// Runs on every destroy, including after a successful sign-up; an abort already logged by
		/// Back or the up arrow is not logged again.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (_abortLogged)
			{
				return;
			}
			// Reached only when the activity ends without Back or the up arrow setting
			// _abortLogged. With both fields filled and the box checked, no event is sent.
			if (string.IsNullOrEmpty(_emailField.Text))
			{
				Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_EMAIL");
			}
			else if (string.IsNullOrEmpty(_nameField.Text))
			{
				Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_NAME");
			}
			else if (!_privacyCheckBox.Checked)
			{
				Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_TERMS");
			}
		}



		public void EditTextChanged(object sender, TextChangedEventArgs e)
		{
			CheckAllFieldsFilled ();
		}

		public void AfterTextChanged(object sender, AfterTextChangedEventArgs e)
		{
			SetErrors ();
		}

		/// <summary>
		/// The abort reason is logged before looking for the dialog. So pressing the up arrow while
		/// the code dialog is open logs an event even though only the dialog closes.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
			{ 
				if (string.IsNullOrEmpty(_emailField.Text))
				{
					Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_EMAIL");
				}
				else if (string.IsNullOrEmpty(_nameField.Text))
				{
					Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_NAME");
				}
				else if (!_privacyCheckBox.Checked)
				{
					Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_ABORTED_NO_TERMS");
				}
				var uiManager = this.FragmentManager;
				var dialog = uiManager.FindFragmentByTag("dialog");
				// if dialog exists, close the dialog
				if (dialog != null)
				{
					var uiTransaction = uiManager.BeginTransaction();
					uiTransaction.Remove(dialog);
					uiTransaction.Commit();
					uiManager.PopBackStack();
					return true;
					// else fire the default OnBackFired action.
				}
				// Set only on the path that finishes the activity, so OnDestroy skips its own
				// logging.
				_abortLogged = true;
				Finish ();
			}
			return base.OnOptionsItemSelected (item);
		}


		/// <summary>
		/// Exported to Java under the name RegisterClick so a view click can reach it by name.
		/// Because it is async void, the caller does not wait for the dialogs or the request.
		/// </summary>
		[Java.Interop.Export("RegisterClick")]
		public async void Register(View v)
		{
			bool hasErrors = false;
			// Empty fields stop after a single dialog. Otherwise the email and the name are
			// checked separately, and both error dialogs can appear one after the other before
			// returning.
			if (string.IsNullOrEmpty(_emailField.Text) || string.IsNullOrEmpty(_nameField.Text))
			{
				await Dialog.ShowError("Please fill in all fields", "Can`t register", "OK", null);
				return;
			}
			else
			{
				if (!_accountService.IsValidEmail(_emailField.Text))
				{
					await Dialog.ShowError(_resources.GetString("ProvideValidEmail"), "Can`t register", "OK", null);
					hasErrors = true;
				}
				if (!_accountService.IsValidName (_nameField.Text))
				{
					await Dialog.ShowError(_resources.GetString("NameRequirementsText"), "Can`t register", "OK", null);
					hasErrors = true;
				}
			}

			if (hasErrors)
			{
				return;
			}
			else
			{
				// The email is saved to the session and the view model before confirmation, so it
				// stays set even if the user answers No.
				_accountService.SessionEmail = _emailField.Text;
				Vm.MyEmail = _emailField.Text;
				Vm.MyName = _nameField.Text;

				//prompt for confirmation
				await Dialog.ShowMessage (Vm.MyEmail,
					_resources.GetString ("IsEmailCorrect"),
					_resources.GetString ("Yes"), _resources.GetString ("No"),
					async confirmed => {
						if (confirmed)
						{
							// WorkingOnIt brackets the request so the bindings show the progress
							// bar and lock the fields until it returns.
							Vm.WorkingOnIt = true;
							var response = await _accountService.RegisterAsync (_accountService.SessionEmail, string.Empty);
							Vm.WorkingOnIt = false;

							if (response.Success)
							{
								Flurry.Analytics.FlurryAgent.LogEvent("REGISTRATION_CODE_SENT");
								ShowCodeDialog();
							}
							else
							{
								// A taken address is shown inline on the email field. Every other
								// failure is reported in a dialog.
								switch (response.Error)
								{
									case Common.CommunicationError.MailAlreadyTaken:
										_emailField.Error = _resources.GetString ("EmailAlreadyInUse");
										break;
									case Common.CommunicationError.EmailSendingFailed:
										await Dialog.ShowMessageBox(_resources.GetString("PleaseTryAgain"), _resources.GetString("EmailSendingFailedTitle"));
										break;
									default:
										await Dialog.ShowMessage(_resources.GetString ("VerifyCredentials"), _resources.GetString ("LoginFailedTitle"), "OK", null);										
										break;
								}
							}
						}
					}
				);
			}
		}



		private void _privacyCheckBox_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			if (e.IsChecked)
			{
				Flurry.Analytics.FlurryAgent.LogEvent ("PRIVACY_ACCEPTED");
			}
			CheckAllFieldsFilled ();
		}

		/// <summary>
		/// Checks whether all fields are filled
		/// </summary>
		private void CheckAllFieldsFilled()
		{
			// Validity is checked on top of non-emptiness, and all five conditions must hold. A
			// valid email and name with the box unchecked still leaves the button disabled.
			if (!string.IsNullOrEmpty (_emailField.Text)
			    && !string.IsNullOrEmpty (_nameField.Text) 
			    && _accountService.IsValidEmail (_emailField.Text) 
			    && _accountService.IsValidName (_nameField.Text)
			    && _privacyCheckBox.Checked) {
				_registerBtn.Enabled = true;
			} else {
				_registerBtn.Enabled = false;
			}
		}

		private void SetErrors()
		{
			// An empty field gets no error, so clearing a field removes its message instead of
			// flagging it as invalid.
			if (!string.IsNullOrEmpty (_emailField.Text) && !_accountService.IsValidEmail (_emailField.Text))
				_emailField.Error = _resources.GetString ("ProvideValidEmail");
			else
				_emailField.Error = null;

			if (!string.IsNullOrEmpty (_nameField.Text) && !_accountService.IsValidName (_nameField.Text))
				_nameField.Error = _resources.GetString ("NameRequirementsText");
			else
				_nameField.Error = null;
		}

		/// <summary>
		/// Shows the code dialog.
		/// </summary>
		public void ShowCodeDialog()
		{
			var uiManager = this.FragmentManager;

			// The dialog carries REGISTER_REQUEST_CODE and is added over the content with the tag
			// and back-stack name "dialog". OnBackPressed and the up arrow look up that tag to
			// close it.
			ConfirmCodeDialog dialog = new ConfirmCodeDialog(REGISTER_REQUEST_CODE);
			dialog.Cancelable = false;
			var uiTransaction = uiManager.BeginTransaction();

			uiTransaction.SetTransition (FragmentTransit.FragmentOpen);
			uiTransaction.Add(Android.Resource.Id.Content, dialog, "dialog").AddToBackStack("dialog").Commit();
		}

		/// <summary>
		/// Called by the code dialog through ICustomDialogListener. On CodeOk for this request
		/// code, it deletes old data for the session email and stores the trimmed, lower-cased
		/// email as the username (" AbC " becomes "abc"). It then prepares the profile with MyName
		/// and opens ChatActivity with the "registration" parameter.
		/// </summary>
		public async void onDialogPositiveClick(DialogFragment dialog, CustomSubActivityResult result, int requestCode, string code)
		{
			if(result == CustomSubActivityResult.CodeOk)
			{
				if (requestCode == REGISTER_REQUEST_CODE)
				{
					Flurry.Analytics.FlurryAgent.LogEvent ("REGISTRATION_CORRECT_CODE_ENTERED");

					//deleting old data
					Vm.WorkingOnIt = true;
					bool wasDeleted = await _accountService.DeleteOldData (_accountService.SessionEmail);
					_storageService.Set ("username", Vm.MyEmail.Trim ().ToLowerInvariant ());
					Vm.WorkingOnIt = false;
					await App.Locator.Chat.PrepareProfileAsyncV1 (Vm.MyName);

					Intent intent = new Intent (this, typeof(ChatActivity));
					intent.PutExtra ("parameter", "registration");
					this.StartActivity (intent);

					// Called after StartActivity so this screen and the activities below it in the
					// task are closed, and Back from chat does not return to sign-up.
					FinishAffinity ();
				}
			}
			else if(result == CustomSubActivityResult.ExpiredCode)
			{
				// An expired code only shows a message. Any other result that is not CodeOk does
				// nothing here.
				Dialog.ShowMessage (_resources.GetString("SecurityCodeIncorrectText"), string.Empty);
			}
		}

		public void onDialogNegativeClick(DialogFragment dialog, CustomSubActivityResult result)
		{
			
		}
	}
}
