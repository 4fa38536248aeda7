/*
 * Runs an action on the UI thread; ChatViewModel routes service events through it.
 */
using System;

namespace Common.Services.Interfaces
{
    public interface IDispatcherHelper
    {
        void CheckBeginInvokeOnUI(Action action);
    }
}
