/*
 * Lets the user type a new password twice and, once both fields match and pass the account
 * service's password check, sends it through ChangePasswordAsync. Every text edit runs SetErrors,
 * which sets the field error texts and decides whether the save menu item is enabled;
 * OnPrepareOptionsMenu captures that item and applies the same check. The outcome goes back to the
 * caller as an activity result that is always Ok, with a "Result" extra holding a
 * CustomSubActivityResult value: Canceled for back or home, CodeOk on success, Exception on
 * failure. The login view model's WorkingOnIt flag drives the progress bar, and a successful
 * change stores the new password in its MyTempCode.
 */
namespace GalleNix.Droid
{
	using System.Threading.Tasks;
	using Android.App;
	using Android.Content.PM;
	using Android.Media;
	using Android.OS;
	using Android.Runtime;
	using Android.Support.V7.Widget;
	using Android.Text;
	using Android.Views;
	using Android.Views.InputMethods;
	using Android.Widget;
	using GalleNix.Droid.Helpers;
	using Common.Services.Interfaces;
	using Common.ViewModel;
	using com.rengwuxian.materialedittext;
	using GalaSoft.MvvmLight.Helpers;
	using GalaSoft.MvvmLight.Views;
	using CommonServiceLocator;
	using AppCompatActivity = Android.Support.V7.App.AppCompatActivity;

	[Activity(Label = "ChangePasswordSubActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Portrait)]
	public class ChangePasswordSubActivity : ActivityBaseEx
	{
		private IAccountService _accountService;
		private INavigationService _navigationService;
		private IDialogService _dialogService;
		private LoginViewModel _vm;
		private IResources _resources;

		private MaterialEditText _passwordField;
		private MaterialEditText _confirmPasswordField;
		/// <summary>
		/// Held in fields so the bindings created in OnCreate stay referenced for as long as the
		/// activity lives.
		/// </summary>
		Binding progressBarBinding;
		Binding progressBarVisibilityBinding;
		private ProgressBar _progressBar;

		private IMenuItem _saveMenu;

		public LoginViewModel Vm
		{
			get
			{
				return App.Locator.Login;
			}
		}


		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			//  Create UI before Binding
			SetContentView(Resource.Layout.ChangePasswordView);

			var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(toolbar);
			SupportActionBar.Title = "Change password";
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetHomeAsUpIndicator(Android.Resource.Drawable.IcMenuRevert);

			toolbar.InflateMenu(Resource.Menu.ChangePassword_Toolbar);

			_progressBar = FindViewById<ProgressBar>(Resource.Id.login_progressbar);
			_passwordField = FindViewById<MaterialEditText>(Resource.Id.password_edittext);
			_confirmPasswordField = FindViewById<MaterialEditText>(Resource.Id.confirm_password_edittext);

			_accountService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAccountService>();
			_resources = CommonServiceLocator.ServiceLocator.Current.GetInstance<IResources>();

			// Both bindings follow WorkingOnIt: one makes the bar indeterminate, and the other
			// shows the bar only while the flag is true.
			progressBarBinding = SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
			{
				_progressBar.Indeterminate = Vm.WorkingOnIt;
			});

			progressBarVisibilityBinding = SetBinding(() => Vm.WorkingOnIt).WhenSourceChanges(() =>
			{
				_progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
			});

			_passwordField.RequestFocus();
			// Ugly, but works. Keyboard is not shown by default, needs "action" from user. This fixes it.
			((InputMethodManager)this.GetSystemService(Android.Content.Context.InputMethodService)).ShowSoftInput(_passwordField, Android.Views.InputMethods.ShowFlags.Implicit);

			//Disable buttons if password not valid
			_passwordField.TextChanged += EditTextChanged;
			_confirmPasswordField.TextChanged += EditTextChanged;

			// TextChanged also updates the save item, while AfterTextChanged only refreshes the
			// error texts; both run SetErrors, so each edit evaluates the fields twice.
			_passwordField.AfterTextChanged += AfterTextChanged;
			_confirmPasswordField.AfterTextChanged += AfterTextChanged;
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.ChangePassword_Toolbar, menu);
			return base.OnCreateOptionsMenu(menu);
		}

		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			_saveMenu = menu.GetItem(0);
			// A text change before the menu is prepared finds _saveMenu still null; the state is
			// set here then.
			CheckPasswordFields();
			return base.OnPrepareOptionsMenu(menu);
		}

		//Disable buttons when password fields are not valid
		public void EditTextChanged(object sender, TextChangedEventArgs e)
		{
			CheckPasswordFields();
		}

		private void CheckPasswordFields()
		{
			// SetErrors returns true for every blocking state, including an empty field that shows
			// no error text, so save stays disabled until both fields are filled, valid and equal.
			if (SetErrors())
			{
				_saveMenu?.SetEnabled(false);
			}
			else
			{
				_saveMenu?.SetEnabled(true);
			}
		}

		public override void OnBackPressed()
		{
			var intent = new Android.Content.Intent();
			Bundle b = new Bundle();
			b.PutInt("Result", (int)CustomSubActivityResult.Canceled); // Result cancel
			intent.PutExtras(b);

			SetResult(Android.App.Result.Ok, intent);
			Finish();

			base.OnBackPressed();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			Android.Content.Intent intent = new Android.Content.Intent();
			Bundle b = new Bundle();

			//Back button on actionbar
			if (item.ItemId == Android.Resource.Id.Home)
			{
				b.PutInt("Result", (int)CustomSubActivityResult.Canceled); // Result cancel
				intent.PutExtras(b);

				SetResult(Android.App.Result.Ok, intent);
				Finish();
				return base.OnOptionsItemSelected(item);
			}

			// Save goes ahead only when the password is valid and both fields match; any other
			// press, including save with bad input, falls through to return true and does nothing.
			if (item.ItemId == Resource.Id.save_menu &&
					 _accountService.IsValidPassword(_passwordField.Text) && _passwordField.Text == _confirmPasswordField.Text)
			{
				// The continuation runs on the UI thread, as it reads the fields and shows a
				// dialog; t.Result throws if the task faulted.
				_accountService.ChangePasswordAsync(_passwordField.Text).ContinueWith(t =>
				{
					if (t.Result.Success)
					{
						b.PutInt("Result", (int)CustomSubActivityResult.CodeOk); // Result ok
						// Set before Finish, so the login view model already holds the new
						// password when this screen closes.
						Vm.MyTempCode = _passwordField.Text;
						intent.PutExtras(b);
						SetResult(Android.App.Result.Ok, intent);
						Finish();
					}
					else
					{

						b.PutInt("Result", (int)CustomSubActivityResult.Exception); // Result Problem
						intent.PutExtras(b);
						// Both dialog texts are looked up as resource keys: one from the error
						// value's name and one from the status message.
						Dialog.ShowError(_resources.GetString(t.Result.Error.ToString()), _resources.GetString(t.Result.StatusMessage), "Ok", null);
						SetResult(Android.App.Result.Ok, intent);
						Finish();
					}

				}, TaskScheduler.FromCurrentSynchronizationContext());
			}

			return true;
		}



		//Show errors for invalid password fields
		public void AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			SetErrors();
		}

		/// <summary>
		/// Returns true when the fields block saving.
		/// </summary>
		private bool SetErrors()
		{
			// Example: a valid password with an empty confirmation leaves no error text on either
			// field, yet hasErrors still ends true through the empty-field check below.
			bool hasErrors = false;
			// If password is not valid, show an error.
			if (!string.IsNullOrEmpty(_passwordField.Text) && !_accountService.IsValidPassword(_passwordField.Text))
			{
				_passwordField.Error = _resources.GetString("PasswordRequirementsText");
				hasErrors = true;
			}
			else
			{
				_passwordField.Error = null;
			}


			// If passwords do not match, show an error.
			if (!string.IsNullOrEmpty(_passwordField.Text) && !string.IsNullOrEmpty(_confirmPasswordField.Text) && _passwordField.Text != _confirmPasswordField.Text)
			{
				_confirmPasswordField.Error = _resources.GetString("PasswordNoMatchText");
				hasErrors = true;
			}
			else
			{
				_confirmPasswordField.Error = null;
			}

			// Empty fields carry no message but still block saving.
			if (string.IsNullOrEmpty(_passwordField.Text) || string.IsNullOrEmpty(_confirmPasswordField.Text))
			{
				hasErrors = true;
			}

			return hasErrors;
		}
	}
}
