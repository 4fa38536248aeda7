/*
 * Shows a dialog with one email field and Cancel and Save buttons, and adds a contact to the chat
 * view model by email. The save button's state follows IsValidEmail as the text changes, and the
 * click handler checks the address again before calling AddContactAsync with it lowercased. When a
 * contact comes back, the continuation loads chat items for that contact, logs an analytics event
 * and dismisses the dialog; a fault or a null result shows an error and leaves the dialog open.
 * Focus and the soft keyboard are requested both when the view is created and again when the
 * activity is created.
 */
namespace GalleNix.Droid
{
	using System.Linq;
	using System.Threading.Tasks;
	using Android.App;
	using Android.OS;
	using Android.Text;
	using Android.Views;
	using Android.Views.InputMethods;
	using Android.Widget;
	using GalleNix.Droid.Helpers;
	using Common.Services;
	using Common.Services.Interfaces;
	using Common.ViewModel;
	using com.rengwuxian.materialedittext;
	using Flurry.Analytics;
	using CommonServiceLocator;

	public class EmailDialog : DialogFragment
	{
		private IAccountService _accountService;
		private IResources _resources;

		private MaterialEditText _emailField;
		private Button _cancelBtn;
		private Button _saveBtn;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
										   Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.add_contact, container, false);
			_accountService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAccountService>();
			_resources = CommonServiceLocator.ServiceLocator.Current.GetInstance<IResources>();

			Dialog.SetTitle("Add an Email Friend");
			Dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateVisible);

			_emailField = view.FindViewById<MaterialEditText>(Resource.Id.email_edittext);
			_cancelBtn = view.FindViewById<Button>(Resource.Id.cancel_btn);
			_saveBtn = view.FindViewById<Button>(Resource.Id.save_btn);

			// Disable ok button
			_saveBtn.Enabled = false;

			// If input is not a valid email, disable OK button.
			_emailField.AfterTextChanged += (sender, e) =>
			{
				if (!string.IsNullOrEmpty(_emailField.Text))
				{
					// If input is not a valid email, disable OK button.
					if (!_accountService.IsValidEmail(_emailField.Text))
					{
						_saveBtn.Enabled = false;
					}
					else
					{
						_saveBtn.Enabled = true;
					}
				}
				else
				{
					// An empty field enables the button, but Save still does nothing unless
					// IsValidEmail accepts the text.
					_saveBtn.Enabled = true;
				}
			};

			// Cancel button. 
			_cancelBtn.Click += (sender, e) =>
			{
				Dismiss();
			};

			// Save button
			_saveBtn.Click += (sender, e) =>
			{
				if (_accountService.IsValidEmail(_emailField.Text))
				{
					// The address is lowercased here and in the lookup below, so both use the same
					// form of it however it was typed.
					Vm.AddContactAsync(_emailField.Text.ToLowerInvariant(), false, false).ContinueWith(async t =>
					{
						// A contact that was not added keeps the dialog open with an error.
						if (t.Exception != null || t.Result == null)
						{
							_emailField.Error = _resources.GetString("UnknownError");
							return;
						}
						await Vm.ReadChatItemsAsync(Vm.Contacts.FirstOrDefault(c => c.Email == _emailField.Text.ToLowerInvariant()));
						FlurryAgent.LogEvent("NEW_CONTACT_MANUALLY");
						Dismiss();
					}, TaskScheduler.FromCurrentSynchronizationContext());
				}				
			};

			_emailField.RequestFocus();

			// Ugly, but works. Keyboard is not shown by default, needs "action" from user. This fixes it.
			((InputMethodManager)this.Activity.GetSystemService(Android.Content.Context.InputMethodService)).ShowSoftInput(_emailField, Android.Views.InputMethods.ShowFlags.Implicit);

			return view;
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);

			_emailField.RequestFocus();
			((InputMethodManager)this.Activity.GetSystemService(Android.Content.Context.InputMethodService)).ShowSoftInput(_emailField, Android.Views.InputMethods.ShowFlags.Implicit);
		}

		public ChatViewModel Vm
		{
			get
			{
				return App.Locator.Chat;
			}
		}
	}
}
