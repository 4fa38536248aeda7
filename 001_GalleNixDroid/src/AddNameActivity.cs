/*
 * Asks for a display name. A binding copies the profile view model's Name into the text field, and
 * the Continue button writes the field back, saves the profile and opens the chat screen. The
 * binding is created before LoadAsync runs, so the loaded name reaches the field.
 */
using Android.App;
using Android.OS;
using com.rengwuxian.materialedittext;
using GalaSoft.MvvmLight.Helpers;
using Common.ViewModel;
using Android.Views;
using System;
using System.Linq;

namespace GalleNix.Droid
{
    [Activity(Label = "AddNameActivity", Theme = "@style/Theme.Norririx", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class AddNameActivity : Helpers.ActivityBaseEx
    {
        private MaterialEditText _nameField;
        /// <summary>
        /// Kept in a field so the binding object stays referenced while the activity lives.
        /// </summary>
        private GalaSoft.MvvmLight.Helpers.Binding nameBinding;
        public ProfileViewModel Vm => App.Locator.Profile;


        protected async override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.AddName);
            _nameField = FindViewById<MaterialEditText>(Resource.Id.meEtDisplayName);

            //when name is updated, update ui
            nameBinding = this.SetBinding(() => Vm.Name).WhenSourceChanges(() => 
            {
                _nameField.Text = Vm.Name;
            } );

            await Vm.LoadAsync();

        }

        [Java.Interop.Export("ContinueClick")]
        public async void Continue(View v)
        {
            // Requires at least three characters, all of them allowed letters; "Al" and "Anna
            // Maria" (space) are both rejected, and then nothing happens.
            if (IsNameValid(_nameField.Text) && _nameField.Text.Length > 2)
            {
                Vm.Name = _nameField.Text;
                await Vm.SaveAsync();
                // FinishAffinity closes this activity and those beneath it in the task, so Back
                // from the chat does not return here.
                FinishAffinity();
                StartActivity(typeof(ChatActivity));
            }
        }

        bool IsNameValid(string name)
        {
            if (name.Length == 0)
                return false;

            // Only a–z, A–Z and å, ä, ö pass; digits, spaces, hyphens or letters such as é make
            // the name invalid.
            if (name.Any(c => !"abcdefghijklmnopqrstuvwxyzåäöABCDEFGHIJKLMNOPQRSTUVWXYZÅÄÖ".Contains(c)))
                return false;

            return true;
        }
    }
}
