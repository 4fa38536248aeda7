/*
 * Defines the outcomes a custom dialog can report, and the callback through which a dialog
 * fragment hands a positive or negative result back.
 */
using Android.App;

namespace GalleNix.Droid
{

    public enum CustomSubActivityResult
    {
        Nothing = 0, CodeOk = 1, LoginOk = 2, IncorrectCode = 3, ExpiredCode = 4, Canceled = 5, Exception = 6
    }

    public interface ICustomDialogListener
    {
        void onDialogPositiveClick(DialogFragment dialog, CustomSubActivityResult result, int requestAction, string code);
        void onDialogNegativeClick(DialogFragment dialog, CustomSubActivityResult result);
    }
}
