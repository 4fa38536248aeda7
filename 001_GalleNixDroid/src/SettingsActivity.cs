/*
 * Binds three controls of the settings layout to ISettingsService. Each control first shows the
 * stored value, then writes every change straight back.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Common.Services.Interfaces;
using CommonServiceLocator;
using GalleNix.Droid.Helpers;

namespace GalleNix.Droid
{
    /// <summary>
    /// Picture saving, revolve and colour index; every change is stored at once through ISettingsService.
    /// </summary>
    [Activity(Label = "Settings", ParentActivity = typeof(ChatActivity), Theme = "@style/Theme.Norririx")]
    public class SettingsActivity : ActivityBaseEx
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.Settings);

            var settings = ServiceLocator.Current.GetInstance<ISettingsService>();
            var savePictures = FindViewById<CheckBox>(Resource.Id.savePictures);
            savePictures.Checked = settings.GetPictureSavingSetting();
            // Checked is set before the handler is attached, so loading the stored value does not
            // write it back.
            savePictures.CheckedChange += (sender, e) => settings.SetPictureSavingSetting(e.IsChecked);
            var revolve = FindViewById<CheckBox>(Resource.Id.revolve);
            revolve.Checked = settings.GetRevolveSetting();
            revolve.CheckedChange += (sender, e) => settings.SetRevolveSetting(e.IsChecked);
            var colorIndex = FindViewById<EditText>(Resource.Id.colorIndex);
            colorIndex.Text = settings.GetColorIndexSetting();
            // The text is saved after every keystroke, so while typing, each partial text is
            // stored in turn, exactly as typed.
            colorIndex.AfterTextChanged += (sender, e) => settings.SetColorIndexSetting(colorIndex.Text);
        }
    }
}
