/*
 * Account operations the view models call: the session e-mail, login and logout, the registration,
 * confirmation and password flows that return server replies, and local checks of e-mail, password
 * and name text.
 */
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services.Interfaces
{
    public interface IAccountService
    {
        string SessionEmail { get; set; }

        /// <summary>
        /// ChatViewModel reads Username from this result on every chat service call, so a null
        /// account makes those calls throw.
        /// </summary>
        Account GetCurrentAccount();

        Task<CommunicationMessage<MyInfoCommunicationModel>> LoginAsync(string username, string password);

        void Logout();

        Task<CommunicationMessageBase> RegisterAsync(string email, string password);

        Task<CommunicationMessageBase> ConfirmCodeAsync(string email, string name, string securityCode);

        Task<CommunicationMessageBase> ConfirmRegistrationCodeAsync(string email, string name, string securityCode);

        Task<CommunicationMessageBase> ConfirmResetSecurityCodeAsync(string email, string name, string securityCode);

        Task<CommunicationMessageBase> RequestNewPasswordAsync(string email);

        Task<CommunicationMessageBase> ResetPasswordAsync(string email, string securityCode, string newPassword);

        Task<CommunicationMessageBase> ChangePasswordAsync(string newPassword);

        /// <summary>
        /// Unlike the other async calls, this returns a plain flag instead of a server message.
        /// </summary>
        Task<bool> DeleteOldData(string email);

        bool IsValidEmail(string strIn);

        bool IsValidPassword(string strIn);

        bool IsValidName(string strIn);

        Task<CommunicationMessageBase> RegisterAsyncV4(string email, string password);

        Task<CommunicationMessageBase> ConfirmRegistrationCodeAsyncV2(string sessionEmail, string myName, string code);
    }
}
