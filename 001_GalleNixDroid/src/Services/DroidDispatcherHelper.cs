/*
 * Posts each action to the main thread's synchronization context and returns without waiting for
 * it to run.
 */
using System;
using Common.Services.Interfaces;

namespace GalleNix.Droid.Services
{
    public class DroidDispatcherHelper : IDispatcherHelper
    {
        public void CheckBeginInvokeOnUI(Action action)
        {
            Android.App.Application.SynchronizationContext.Post(_ => action(), null);
        }
    }
}
