/*
 * Sets up the app-wide service locator and registers the services and view models with SimpleIoc;
 * the properties then hand out view models through that locator. The string constants are page
 * keys. By default, SimpleIoc builds a registered type by filling its constructor parameters from
 * its registrations and keeps one instance per type. As a result, every access to a property
 * returns the same view model, and the registered services share one communication service and one
 * database service.
 */
using System.Net.Http;
using Common.Services;
using Common.Services.Interfaces;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;

namespace Common.ViewModel
{
    public class ViewModelLocator
    {
        public const string ChatViewKey = "ChatView";
        public const string LoginPageKey = "LoginPage";
        public const string RegisterPageKey = "RegisterPage";
        public const string PrivacyPageKey = "PrivacyPage";
        public const string PasswordPageKey = "PasswordPage";
        public const string ProfilePageKey = "ProfilePage";
        public const string ImagePageKey = "ImagePage";
        public const string SettingsPageKey = "SettingsPage";
        public const string AboutPageKey = "BlockedUsers"; //hier wurde vertauscht
        public const string ContactPageKey = "ContactPage";
        public const string BlockedUsersKey = "AboutPage"; //hier wurde vertauscht
        public const string FullScreenPageKey = "FullScreenPage";
        public const string AllReceivedPageKey = "AllReceivedPage";
        /// <summary>
        /// Neu für V4 - GetStarted Einleitungsseite!
        /// </summary>
        public const string GetStartedPageKey = "GetStartedPage"; 
        /// <summary>
        /// Neu für V4 - Login Seite!
        /// </summary>
        public const string EmailLoginPageKey = "EmailLoginPage"; 
        /// <summary>
        /// Neu für V4 - Email Bestätigungscode-Eingabe Seite!
        /// </summary>
        public const string EmailCodeConfirmPageKey = "EmailCodeConfirmPage"; 
        /// <summary>
        /// Neu für V4 - Name hinzufügen!
        /// </summary>
        public const string AddNamePageKey = "AddNamePage"; 
        /// <summary>
        /// Neu für V4 - Kontakte importieren!
        /// </summary>
        public const string ImportContactsPageKey = "ImportContactsPage";
        /// <summary>
        /// Captured from ServiceLocator.Current during static setup; the properties read
        /// ServiceLocator.Current directly instead of this field.
        /// </summary>
        private static IServiceLocator locator;
        /// <summary>
        /// Gets the Login property.
        /// </summary>
        public LoginViewModel Login
        {
            get
            {
                // Resolved on each access, but SimpleIoc returns the same cached instance every
                // time, so state persists between pages.
                return ServiceLocator.Current.GetInstance<LoginViewModel>();
            }
        }
        /// <summary>
        /// Gets the Chat property.
        /// </summary>
        public ChatViewModel Chat
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ChatViewModel>();
            }
        }

        public ProfileViewModel Profile
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ProfileViewModel>();
            }
        }

        public ContactInfoViewModel ContactInfo
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ContactInfoViewModel>();
            }
        }

        public BlockedContactViewModel BlockedContacts
        {
            get
            {
                return ServiceLocator.Current.GetInstance<BlockedContactViewModel>();
            }
        }

        /// <summary>
        /// Runs once, before the first instance is created or a non-constant static member is used.
        /// Reading the page-key constants does not trigger it, because constants are inlined where
        /// they are used.
        /// </summary>
        static ViewModelLocator()
        {
            // Every ServiceLocator.Current lookup in these files goes through the provider set
            // here, including the one in AccountService.DeleteOldData.
            ServiceLocator.SetLocatorProvider(() =>
                new SimpleIocServiceLocator());
            locator = ServiceLocator.Current;

            // Services
            SimpleIoc.Default.Register<IChatService, ChatService>();
            // Registered once, so this single communication service instance is injected into both
            // the account and blocked-contacts services.
            SimpleIoc.Default.Register<ICommunicationService, CommunicationService>();
            SimpleIoc.Default.Register<IAccountService, AccountService>();
            SimpleIoc.Default.Register<IProfileService, ProfileService>();
            SimpleIoc.Default.Register<INotificationService, NotificationService>();
            SimpleIoc.Default.Register<IBlockedContactsService, BlockedContactsService>();
            SimpleIoc.Default.Register<ISQLiteService, SQliteService>();

            // ViewModels
            SimpleIoc.Default.Register<LoginViewModel>();
            SimpleIoc.Default.Register<ChatViewModel>();
            SimpleIoc.Default.Register<ProfileViewModel>();
            SimpleIoc.Default.Register<ContactInfoViewModel>();
            SimpleIoc.Default.Register<BlockedContactViewModel>();

        }
    }
}
