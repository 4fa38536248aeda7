using System;
using System.Threading.Tasks;
using Common.Services.Interfaces;
using Common.ViewModel;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Views;
using GalleNix.Droid.Services;
using SQLite.Net.Interop;
using SQLite.Net.Platform.XamarinAndroid;

namespace GalleNix.Droid
{
    /// <summary>
    /// Registers the platform services next to ViewModelLocator's own. Init may be called from every entry point;
    /// only the first call registers.
    /// </summary>
    public static class App
    {
        public static ViewModelLocator Locator { get; private set; }

        public static void Init()
        {
            if (Locator != null)
            {
                return;
            }
            var serverAddress = Environment.GetEnvironmentVariable("CHAT_SERVER_ADDRESS");
            if (!string.IsNullOrEmpty(serverAddress))
            {
                ClientServerCommon.Settings.ServerAddress = serverAddress;
            }
            // Creating the locator runs its static constructor, which sets the service locator and registers the
            // shared services and view models.
            Locator = new ViewModelLocator();

            var ioc = SimpleIoc.Default;
            ioc.Register<IStorageService, StorageService>();
            ioc.Register<ITokenStorage, TokenStorage>();
            ioc.Register<IResources, ResourceService>();
            ioc.Register<ISettingsService, SettingsService>();
            ioc.Register<IFileService, FileService>();
            ioc.Register<IThumbnailCreator, ThumbnailCreator>();
            ioc.Register<IImageProvider, AndroidImageLoader>();
            ioc.Register<IHubService, GalleNix.Services.HubService>();
            ioc.Register<IDeviceContactInfoProvider, DeviceContactInfoProvider>();
            ioc.Register<IDatabaseRoot, DatabaseRoot>();
            ioc.Register<ITimestamp, TimestampDroid>();
            ioc.Register<IDispatcherHelper, DroidDispatcherHelper>();
            ioc.Register<ISQLitePlatform, SQLitePlatformAndroid>();
            ioc.Register<IDialogService, DialogService>();

            var nav = new NavigationService();
            nav.Configure(ViewModelLocator.ChatViewKey, typeof(ChatActivity));
            nav.Configure(ViewModelLocator.LoginPageKey, typeof(LoginActivity));
            nav.Configure(ViewModelLocator.RegisterPageKey, typeof(RegisterActivity));
            nav.Configure(ViewModelLocator.PasswordPageKey, typeof(ChangePasswordSubActivity));
            nav.Configure(ViewModelLocator.ProfilePageKey, typeof(MyProfileActivity));
            nav.Configure(ViewModelLocator.ImagePageKey, typeof(ImageViewer));
            nav.Configure(ViewModelLocator.SettingsPageKey, typeof(SettingsActivity));
            nav.Configure(ViewModelLocator.AboutPageKey, typeof(AboutActivity));
            nav.Configure(ViewModelLocator.ContactPageKey, typeof(ContactInfoActivity));
            nav.Configure(ViewModelLocator.BlockedUsersKey, typeof(BlockedContactsActivity));
            nav.Configure(ViewModelLocator.FullScreenPageKey, typeof(Fullscreen));
            nav.Configure(ViewModelLocator.AllReceivedPageKey, typeof(AllReceived));
            nav.Configure(ViewModelLocator.GetStartedPageKey, typeof(GetStartedActivity));
            nav.Configure(ViewModelLocator.EmailLoginPageKey, typeof(EmailLoginActivity));
            nav.Configure(ViewModelLocator.EmailCodeConfirmPageKey, typeof(EmailCodeConfirmActivity));
            nav.Configure(ViewModelLocator.AddNamePageKey, typeof(AddNameActivity));
            nav.Configure(ViewModelLocator.ImportContactsPageKey, typeof(ImportContactsActivity));
            ioc.Register<INavigationService>(() => nav);

            // Nothing else creates the tables, so start-up waits for them (off the UI context, which it blocks).
            var database = ioc.GetInstance<ISQLiteService>();
            Task.Run(async () =>
            {
                await database.InitializeDb();
                await database.UpgradeDbV1();
            }).Wait();
        }

        /// <summary>
        /// The Google Play key for in-app billing. The project ships none, so there is no key and nothing is bought.
        /// </summary>
        public static string GetLicenseKey()
        {
            return null;
        }
    }
}
