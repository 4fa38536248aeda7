using System;
using Android.App;
using Android.Runtime;

namespace GalleNix.Droid
{
    /// <summary>
    /// Registers the services before Android creates any activity, receiver or service of the app.
    /// </summary>
    [Application]
    public class MainApplication : Application
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transfer)
            : base(handle, transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            App.Init();
        }
    }
}
