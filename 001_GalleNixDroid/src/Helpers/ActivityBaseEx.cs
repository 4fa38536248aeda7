/*
 * Activity base that exposes the app-wide dialog and navigation services, resolved from the
 * service locator on every property read instead of being cached.
 */
using GalaSoft.MvvmLight.Views;
using CommonServiceLocator;


namespace GalleNix.Droid.Helpers
{
    public class ActivityBaseEx: ActivityBase
    {
        public IDialogService Dialog
        {
            get
            {
                return ServiceLocator.Current.GetInstance<IDialogService>();
            }
        }

        public NavigationService GlobalNavigation
        {
            get
            {
                return (NavigationService)ServiceLocator.Current.GetInstance<INavigationService>();
            }
        }
    }
}
