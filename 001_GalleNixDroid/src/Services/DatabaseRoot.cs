/*
 * Reports the app's private internal files directory as the database root.
 */
using Common.Services.Interfaces;
using CommonServiceLocator;

namespace GalleNix.Droid.Services
{
    public class DatabaseRoot : IDatabaseRoot
    {
        string IDatabaseRoot.DatabaseRoot
        {
            get
            {
                return Android.App.Application.Context.FilesDir.Path;
            }
        }

    }
}
