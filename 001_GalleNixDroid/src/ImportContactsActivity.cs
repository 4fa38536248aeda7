using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using GalleNix.Droid.Helpers;

using Common.Services.Interfaces;
using Common.ViewModel;

using CommonServiceLocator;

namespace GalleNix.Droid
{
    /// <summary>
    /// Imports the device contacts as soon as the screen is shown, then always moves on to the
    /// chat.
    /// </summary>
    [Activity(Label = "EmailLoginActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ImportContactsActivity : ActivityBaseEx
    {
        private Button progressStopBtn;
        public ChatViewModel Vm => App.Locator.Chat;
        private CancellationTokenSource _importContactsCTS;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.ImportContacts);

            progressStopBtn = FindViewById<Button>(Resource.Id.progressStopBtn);
            // Stop cancels the running import; between imports the token source is null and the
            // tap does nothing.
            progressStopBtn.Click += (sender, e) => {
                if (_importContactsCTS != null)
                {
                    _importContactsCTS.Cancel();
                }
            };
        }

        /// <summary>
        /// OnStart runs again each time the activity becomes visible; a run starts an import only
        /// when none is running, so a return during an import lets that one finish alone.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();

            // Import Contacts
            if (_importContactsCTS == null)
            {
                await AddDeviceContacts();
            }
        }

        // First we read contacts from device and
        // then call AddContactsAsync from viewmodel(handles server stuff).
        private async Task AddDeviceContacts()
        {
            var deviceContactProvider = ServiceLocator.Current.GetInstance<IDeviceContactInfoProvider>();
            _importContactsCTS = new CancellationTokenSource();

            try
            {
                // Can be called cancelled
                var deviceContacts = await deviceContactProvider.GetDeviceContacts(_importContactsCTS.Token);

                // Possible to cancel the method when it can throw.
                _importContactsCTS.Token.ThrowIfCancellationRequested();
                // Contacts are passed to the view model in reverse of the order the provider
                // returned them.
                var items = deviceContacts.Reverse().ToList();
                await this.Vm.AddContactsAsync(items, _importContactsCTS.Token);
            }
            catch (System.Exception ex)
            {
                var name = ex.Message;
                // Any failure or cancellation clears every contact from the view model, so no
                // partial import remains.
                this.Vm.RemoveAllContacts();
            }
            finally
            {
                // Whether the import succeeded, failed or was cancelled, the token is released and
                // the chat screen opens as the only activity.
                _importContactsCTS.Dispose();
                _importContactsCTS = null;

                // Clear out all activities, to call startActivity below
                this.FinishAffinity();
                this.StartActivity(typeof(ChatActivity));
            }
        }
    }
}
