/*
 * The client side of the chat server's API: sending and polling messages, profiles,
 * push-notification registration, the account flows and blocking. Most results come wrapped in
 * CommunicationMessage or CommunicationListMessage, while some notification and friend calls
 * return a bare status code, id or flag.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common.Model;
using Newtonsoft.Json.Linq;

namespace Common.Services.Interfaces
{
    /// <summary>
    /// The chat server's REST calls. Network failures surface as exceptions, refusals as messages
    /// with Success false.
    /// </summary>
    public interface ICommunicationService
    {
        /// <summary>
        /// Bytes sent so far by SendMessageAsync.
        /// </summary>
        event Action<long> SendProgress;

        /// <summary>
        /// Stores the new token before returning it; throws OAuthException when refused.
        /// </summary>
        Task<OAuthToken> RequestRefresh();

        Task<CommunicationMessage<string>> SendMessageAsync(SendChatItemModel message, CancellationToken cancellationToken);

        Task<CommunicationListMessage<ReceivedChatItemModel>> GetMessagesAsync(CancellationToken cancellationToken, string version);

        /// <summary>
        /// Request and reply have the same CommunicationListMessage&lt;ProfileModel&gt; type.
        /// </summary>
        Task<CommunicationListMessage<ProfileModel>> ReadProfilesAsync(CommunicationListMessage<ProfileModel> request, CancellationToken cancellationToken = default(CancellationToken));

        Task<CommunicationMessage<long>> SaveProfileAsync(ProfileModel profile, CancellationToken cancellationToken);

        Task<CommunicationMessage<long>> GetProfileTimestampAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Answers with a bare flag, the same result type as IChatService.RemoveFriendsFromServer.
        /// </summary>
        Task<bool> RemoveAllFriends(string deviceId);

        /// <summary>
        /// Returns the raw HTTP status instead of a wrapped message, so the caller reads success
        /// from the status code.
        /// </summary>
        Task<HttpStatusCode> UpdateNotificationsRegistrationAsync(string registrationId, DeviceRegistration registration);

        Task<string> GetNotificationsRegistrationIdAsync(string handle);

        Task<bool> UnregisterNotifications(string registrationId);

        /// <summary>
        /// IAccountService.LoginAsync has the same parameters and reply type.
        /// </summary>
        Task<CommunicationMessage<MyInfoCommunicationModel>> LoginAsync(string username, string password);

        void Logout();

        Task<CommunicationMessage<string>> RegisterAsync(string email, string password);

        /// <summary>
        /// The three confirm calls return a JObject payload, so the caller reads its fields from
        /// the JSON without a typed model.
        /// </summary>
        Task<CommunicationMessage<JObject>> ConfirmSecurityCodeAsync(string email, string name, string securityCode);

        Task<CommunicationMessage<JObject>> ConfirmRegistrationSecurityCodeAsync(string email, string name, string securityCode);

        Task<CommunicationMessage<JObject>> ConfirmResetSecurityCodeAsync(string email, string name, string securityCode);

        Task<CommunicationMessage<string>> RequestNewPasswordAsync(string email);

        Task<CommunicationMessage<string>> ResetPasswordAsync(string email, string securityCode, string newPassword);

        Task<CommunicationMessage<string>> ChangePasswordAsync(string newPassword);

        /// <summary>
        /// RegisterAsyncV4 and ConfirmRegistrationSecurityCodeAsyncV2 stand beside the older
        /// register and confirm calls; IAccountService has matching methods.
        /// </summary>
        Task<CommunicationMessage<string>> RegisterAsyncV4(string email, string password);

        Task<CommunicationMessage<JObject>> ConfirmRegistrationSecurityCodeAsyncV2(string sessionEmail, string myName, string code);

        Task<CommunicationListMessage<string>> GetBlockedUsersAsync();

        /// <summary>
        /// Blocking takes a MyInfoCommunicationModel, while unblocking takes only the e-mail
        /// string.
        /// </summary>
        Task<CommunicationMessage<string>> BlockContactAsync(MyInfoCommunicationModel model);

        Task<CommunicationMessage<string>> UnblockContactAsync(string email);
    }
}
