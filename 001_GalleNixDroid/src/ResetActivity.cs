/*
 * Runs the password-reset screen. The user enters or keeps the session email and confirms it, and
 * RequestNewPasswordAsync is called. On success a ConfirmCodeDialog is overlaid. When it reports
 * CodeOk for RESET_REQUEST_CODE, the code is kept in Vm.MyTempCode, the lower-cased email is
 * stored as the username, the profile is prepared and ChatActivity replaces the task.
 * Vm.WorkingOnIt, shared with sign-up through the same view model, drives bindings that show the
 * progress bar and lock the email field and reset button during the request.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using com.rengwuxian.materialedittext;
using GalaSoft.MvvmLight.Helpers;
using GalleNix.Droid.Helpers;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Content.PM;
using Android.Views.InputMethods;
using Common.Services.Interfaces;
using Common;
using Android.Support.V7.Widget.Helper;

namespace GalleNix.Droid
{
	[Activity (Label = "ResetActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Portrait)]			
	public class ResetActivity : Helpers.ActivityBaseEx, ICustomDialogListener
	{
		/// <summary>
		/// These request codes choose both the dialog type ShowCodeDialog builds and the branch
		/// onDialogPositiveClick takes.
		/// </summary>
		protected static int RESET_REQUEST_CODE = 200;
		protected static int CHANGE_PSW_REQUEST_CODE = 300;

		private IAccountService _accountService;
		private IResources _resources;
		private IStorageService _storageService;

		private ProgressBar _progressBar;
		private MaterialEditText _emailField;       
		private Button _resetBtn;
		private TextView _privacyText;

		private Binding progressBarBinding, progressBarVisibilityBinding, emailBinding, resetBtnBinding;


		/// <summary>
		/// Gets the VM.
		/// </summary>
		/// <value>The VM.</value>
		public Common.ViewModel.LoginViewModel Vm
		{
			get { return App.Locator.Login; }
		}

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			// Set our view from the "main" layout resource
			SetContentView (Resource.Layout.Reset);

			//Find controls from IU
			_progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);

			_emailField = FindViewById<MaterialEditText> (Resource.Id.email);

			_resetBtn = FindViewById<Button> (Resource.Id.resetPassword);

			_privacyText = FindViewById<TextView> (Resource.Id.privacyPolicy);

			if (Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
				Window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
			
			progressBarBinding = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {
				_progressBar.Indeterminate = Vm.WorkingOnIt;
			});
			progressBarVisibilityBinding = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {				
				_progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
			});

			emailBinding = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {
				_emailField.Enabled = !Vm.WorkingOnIt;
			});

			// The reset button follows only WorkingOnIt, not field validity, so it stays clickable
			// with an empty or invalid email.
			resetBtnBinding = this.SetBinding (() => Vm.WorkingOnIt).WhenSourceChanges (() => {
				_resetBtn.Enabled = !Vm.WorkingOnIt;
			});


			_privacyText.MovementMethod = Android.Text.Method.LinkMovementMethod.Instance;
			_privacyText.Click += (object sender, EventArgs e) =>
			{
				Flurry.Analytics.FlurryAgent.LogEvent("PRIVACY");
			};

			_accountService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAccountService>();
			_resources = CommonServiceLocator.ServiceLocator.Current.GetInstance<IResources>();
			_storageService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IStorageService>();
			// Create your application here
			var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
			SetSupportActionBar (toolbar);
			SupportActionBar.Title = "Reset password";
			SupportActionBar.SetDisplayHomeAsUpEnabled (true);
			SupportActionBar.SetHomeButtonEnabled (true);


			// A remembered email is prefilled without moving focus. Otherwise the keyboard opens
			// on the empty email field.
			if(!String.IsNullOrWhiteSpace(_accountService.SessionEmail))
			{
				_emailField.Text = _accountService.SessionEmail;
			}
			else
			{
				_emailField.RequestFocus();
				((InputMethodManager)GetSystemService(Context.InputMethodService)).ShowSoftInput(_emailField, ShowFlags.Implicit);
			}
		}

		protected override void OnStart()
		{
			base.OnStart();
			Flurry.Analytics.FlurryAgent.LogEvent("RESET");
		}

		/// <summary>
		/// Unlike sign-up, the up arrow here logs no abort event. It closes an open code dialog, or
		/// otherwise finishes the activity.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
			{ 
				// ShowCodeDialog adds the dialog through FragmentManager, so it is looked up there.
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
				Finish ();
			}
			return base.OnOptionsItemSelected (item);
		}


		[Java.Interop.Export("ResetPasswordClick")]
		public async void ResetPassword(View v)
		{
			// An invalid email is reported inline on the field rather than in a dialog, and no
			// request is made.
			if (!_accountService.IsValidEmail(_emailField.Text))
			{
				_emailField.Error = _resources.GetString("ProvideValidEmail");
			}
			else
			{
				// As on sign-up, the email is saved to the session before the user confirms it.
				_accountService.SessionEmail = _emailField.Text;
				Vm.MyEmail = _emailField.Text;
			
				//prompt for confirmation
				await Dialog.ShowMessage (Vm.MyEmail,
					_resources.GetString ("IsEmailCorrect"),
					_resources.GetString ("Yes"), _resources.GetString ("No"),
					async confirmed => {
						if (confirmed)
						{
							Vm.WorkingOnIt = true;
							var response = await _accountService.RequestNewPasswordAsync (Vm.MyEmail);
							Vm.WorkingOnIt = false;
							if (response.Success)
							{
								ShowCodeDialog(RESET_REQUEST_CODE);
							}
							else
							{
								// Only UserNotFound gets its own message; every other failure
								// shows the generic credentials message.
								if (response.Error == Common.CommunicationError.UserNotFound)
									await Dialog.ShowError(_resources.GetString("CheckEmailOrRegister"),
										 _resources.GetString("EmailNotFoundTitle"), "Ok", null);
								else
									await Dialog.ShowMessage(_resources.GetString ("VerifyCredentials"),
										_resources.GetString ("LoginFailedTitle"), "OK", null);
							}
						}
					}
				);
			}
		}

		/// <summary>
		/// Shows the code dialog.
		/// </summary>
		/// <param name="requestAction">Request action.</param>
		public void ShowCodeDialog(int requestAction)
		{
			var uiManager = this.FragmentManager;

			// A plain DialogFragment is kept when requestAction matches neither code. Each known
			// code gets its own dialog type.
			DialogFragment dialog = new DialogFragment();
			if(requestAction == RESET_REQUEST_CODE)
			{
				dialog = new ConfirmCodeDialog(requestAction);
			}
			else if(requestAction == CHANGE_PSW_REQUEST_CODE)
			{
				dialog = new ChangePasswordDialog(requestAction);
			}

			var uiTransaction = uiManager.BeginTransaction();

			uiTransaction.SetTransition (FragmentTransit.FragmentOpen);
			// Added with no back-stack name, but the up arrow still finds the dialog through the
			// "dialog" tag.
			uiTransaction.Add(Android.Resource.Id.Content, dialog, "dialog").AddToBackStack(null).Commit();
		}

		public async void onDialogPositiveClick(DialogFragment dialog, CustomSubActivityResult result, int requestCode, string code)
		{
			if(result == CustomSubActivityResult.CodeOk)
			{
				// For a reset, the confirmed code is kept in MyTempCode and the trimmed,
				// lower-cased email is stored as the username. Chat opens only after the profile
				// is prepared, and FinishAffinity then clears this screen and those below it.
				if (requestCode == RESET_REQUEST_CODE)
				{
					Vm.MyTempCode = code;
					_storageService.Set ("username", Vm.MyEmail.Trim().ToLowerInvariant());
					await App.Locator.Chat.PrepareProfileAsync ();

					StartActivity (typeof(ChatActivity));
					FinishAffinity ();
				}
				else if(requestCode == CHANGE_PSW_REQUEST_CODE)
				{
					// The change-password branch logs in with the session email and the value held
					// in MyTempCode.
					var response = await _accountService.LoginAsync(_accountService.SessionEmail, Vm.MyTempCode);
					if (response.Success)
					{
						StartActivity (typeof(ChatActivity));
						FinishAffinity ();
					}
					else
					{
						// The error enum's name is used as the resource key. For example,
						// UserNotFound looks up the string named "UserNotFound".
						await Dialog.ShowError (_resources.GetString(response.Error.ToString()), string.Empty, "Ok", null);
					}
				}
			}
		}

		public void onDialogNegativeClick(DialogFragment dialog, CustomSubActivityResult result)
		{

		}
	}
}
