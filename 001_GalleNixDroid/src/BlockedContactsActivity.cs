/*
 * Shows the blocked contacts screen with a toolbar that has an up button, a progress bar driven by
 * the view model's WorkingOnIt flag, and a list filled once loading ends. OnCreate binds the
 * progress bar, awaits the view model's LoadAsync, and only then attaches a BlockedCustomAdapter
 * to the recycler view. OnDestroy releases that adapter if it was ever created.
 */
using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using GalaSoft.MvvmLight.Ioc;
using GalleNix.Droid.Helpers;
using Android.Widget;
using GalaSoft.MvvmLight.Helpers;
using System;
using Android.Views;
using System.Linq.Expressions;
using Android.Content.PM;
using Common.ViewModel;
namespace GalleNix.Droid
{
	[Activity(Label = "Blocked contacts", ParentActivity = typeof(ChatActivity), Theme = "@style/Theme.Norririx", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BlockedContactsActivity : ActivityBaseEx
    {
        /// <summary>
        /// Read from App.Locator on every access rather than stored in a field.
        /// </summary>
        public BlockedContactViewModel Vm { get { return App.Locator.BlockedContacts; } }

        /// <summary>
        /// Held in fields so the MvvmLight bindings keep a strong reference and stay active while
        /// the activity lives.
        /// </summary>
        private Binding progressBarBinding, progressBarVisibilityBinding;

        /// <summary>
        /// Because this is async void, OnCreate returns to Android at the await, before the list is
        /// set up.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.BlockedContactsLayout);
            var toolbar = FindViewById<Toolbar>(Resource.Id.InclToolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Necessary for API level 21 or higher.
            if (Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
                this.Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

            // Get our progress bar
            var progressBar = FindViewById<ProgressBar>(Resource.Id.clientListLoader);
            // set progress bar to indeterminate
            progressBarBinding = this.SetBinding(() => this.Vm.WorkingOnIt).WhenSourceChanges(() =>
            {
                progressBar.Indeterminate = Vm.WorkingOnIt;
            });
            // This binding watches the same flag as the one above and shows the bar only while
            // WorkingOnIt is true.
            progressBarVisibilityBinding = this.SetBinding(() => this.Vm.WorkingOnIt).WhenSourceChanges(() =>
            {
                progressBar.Visibility = Vm.WorkingOnIt ? ViewStates.Visible : ViewStates.Gone;
            });
            // Load
            await Vm.LoadAsync();
            var recyclerView = FindViewById<RecyclerView>(Resource.Id.recycler_view_blocked);

            // Plug in the linear layout manager:
            var layoutManager = new LinearLayoutManager(this);
            recyclerView.SetLayoutManager(layoutManager);

            // Built only after LoadAsync completes, so the adapter field stays null until then.
            adapter = new BlockedCustomAdapter(this);
            recyclerView.SetAdapter(adapter);
        }

        private BlockedCustomAdapter adapter;

        protected override void OnDestroy()
        {
            // Null when the screen goes before the blocked contacts are loaded.
            adapter?.Release();
            base.OnDestroy();
        }
    }
}
