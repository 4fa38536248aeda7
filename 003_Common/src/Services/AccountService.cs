/*
 * Wraps the server's account calls for login, registration, code confirmation and password
 * changes. Any exception thrown by those calls becomes a failed message with a connection error,
 * so callers only need to check Success and Error. Local login state lives in a single storage
 * key, "username", which holds the trimmed lowercase email or name. LoginAsync and both
 * registration-code confirmations write that key on success, Logout removes it, and
 * GetCurrentAccount reads it back. The class also offers input checks for email, password and
 * name, and a helper that deletes older account data from the local database.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Common.Services.Interfaces;
using CommonServiceLocator;


namespace Common.Services
{
    public class AccountService : IAccountService
    {
        /// <summary>
        /// Server gateway used by every remote call in this class; each method catches its
        /// exceptions on its own.
        /// </summary>
        private readonly ICommunicationService _serverApi;
        private IStorageService _storageService;

        public AccountService(ICommunicationService commService, IStorageService storageService)
        {
            _serverApi = commService;
            _storageService = storageService;
        }

        /// <summary>
        /// Nothing in this class assigns it; other callers set it for the session, and Logout sets
        /// it back to null.
        /// </summary>
        public string SessionEmail { get; set; } //pro session verfügbar für CommunicationMessage RegisterV4


        public Models.Account GetCurrentAccount()
        {
            var account = new Models.Account();
            if (_storageService.ContainsKey("username"))
            {
                account.Username = _storageService.Get("username").ToString().Trim().ToLowerInvariant();
            }
            return account;
        }

        public async Task<CommunicationMessage<MyInfoCommunicationModel>> LoginAsync(string username, string password)
        {
            // Blank input fails here without calling the server and leaves Error unset, which
            // tells it apart from the ConnectionError case below.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return new CommunicationMessage<MyInfoCommunicationModel> { Success = false };
            }
            try
            {
                var result = await _serverApi.LoginAsync(username, password);
                if (result.Success)
                {
                    // Only a successful login stores the name, normalized so later reads compare
                    // case-insensitively. A failed result is returned unchanged and leaves storage
                    // as it was.
                    _storageService.Set("username", username.Trim().ToLowerInvariant());
                    return result;
                }

                return result;
            }
            catch (Exception)
            {
                // Every exception from the call is reported as ConnectionError, not only network
                // faults.
                return new CommunicationMessage<MyInfoCommunicationModel> { Success = false, Error = CommunicationError.ConnectionError };
            }
        }

        /// <summary>
        /// The stored username and SessionEmail are cleared first, so the user is logged out
        /// locally even if the server logout throws; that exception is swallowed.
        /// </summary>
        public void Logout()
        {
            try
            {
                _storageService.Remove("username");
                SessionEmail = null;
                _serverApi.Logout();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The server wrappers from here on share one shape: they pass the arguments through
        /// unchanged and map any exception to an ErrorMessage with ConnectionError. Only the
        /// registration confirmations also touch local storage.
        /// </summary>
        public async Task<CommunicationMessageBase> RegisterAsync(string email, string password)
        {
            try
            {
                return await _serverApi.RegisterAsync(email, password);
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        public async Task<CommunicationMessageBase> ConfirmCodeAsync(string email, string name, string securityCode)
        {
            try
            {
                return await _serverApi.ConfirmSecurityCodeAsync(email, name, securityCode);
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        public async Task<CommunicationMessageBase> ConfirmRegistrationCodeAsync(string email, string name, string securityCode)
        {
            try
            {
                var result =
                    await _serverApi.ConfirmRegistrationSecurityCodeAsync(email, name, securityCode);

                // A successful confirmation logs the user in locally by storing the email under
                // the same "username" key that LoginAsync writes.
                if (result.Success)
                {
                    _storageService.Set("username", email.Trim().ToLowerInvariant());
                    return result;
                }
                return result;
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        public async Task<CommunicationMessageBase> ConfirmResetSecurityCodeAsync(string email, string name,
            string securityCode)
        {
            try
            {
                return await _serverApi.ConfirmResetSecurityCodeAsync(email, name, securityCode);
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        public async Task<CommunicationMessageBase> RequestNewPasswordAsync(string email)
        {
            try
            {
                return await _serverApi.RequestNewPasswordAsync(email);
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        public async Task<CommunicationMessageBase> ResetPasswordAsync(string email, string securityCode, string newPassword)
        {
            try
            {
                return await _serverApi.ResetPasswordAsync(email, securityCode, newPassword);
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        public async Task<CommunicationMessageBase> ChangePasswordAsync(string newPassword)
        {
            try
            {
                return await _serverApi.ChangePasswordAsync(newPassword);
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        /// <summary>
        /// Gets the database service from the global locator instead of the constructor, so
        /// ViewModelLocator's static setup must already have run. Unlike the server wrappers,
        /// exceptions from the delete are not caught here and reach the caller.
        /// </summary>
        public async Task<bool> DeleteOldData(string email)
        {
            var result = await
                   ServiceLocator.Current.GetInstance<ISQLiteService>().DeleteMyAccountOldData(email);
            if (result)
            {
                return true;
            }
            return false;
        }

        //Helper für eingaben der Kontaktinformationen email, pw und Name!!
        public bool IsValidEmail(string strIn)
        {
            // Return true if strIn is in valid e-mail format.
            if (string.IsNullOrEmpty(strIn)) return false;
            try
            {
                // Accepts a quoted or unquoted local part and then either a dotted domain or a
                // bracketed numeric address, ignoring case. A match that runs longer than 250 ms
                // throws, and the catch below reports it as invalid.
                return Regex.IsMatch(strIn,
                    "^(?(\")(\".+?(?<!\\\\)\"@)|(([0-9a-z]((\\.(?!\\.))|[-!#\\$%&'\\*\\+/=\\?\\^`\\{\\}\\|~\\w])*)(?<=[0-9a-z])@))(?(\\[)(\\[(\\d{1,3}\\.){3}\\d{1,3}\\])|(([0-9a-z][-\\w]*[0-9a-z]*\\.)+[a-z0-9][\\-a-z0-9]{0,22}[a-z0-9]))$",
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        public bool IsValidPassword(string strIn)
        {
            // Return true if strIn is in valid Passwort format.
            if (string.IsNullOrEmpty(strIn)) return false;
            try
            {
                //Check ob PW mind 1 Zahl und 1 Buchstaben enthält!
                bool hasDigitAndLetter = Regex.IsMatch(strIn, @"^((?=.*\d)(?=.*[A-Za-z]))");
                if (hasDigitAndLetter)
                {
                    //Max und Min Länge muss eingehalten werden!
                    if (strIn.Length < 8 || strIn.Length > 16)
                    {
                        return false;
                    }
                    return hasDigitAndLetter;
                }
                return false;
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }

        }

        public bool IsValidName(string strIn)
        {
            // Returns if a string has only letters, digits or spaces in between
            if (string.IsNullOrWhiteSpace(strIn)) return false;
            bool status = true;
            // Letters and digits from any script count, and spaces may appear anywhere, but an
            // all-whitespace name was already rejected above. For example, "Anna Maria 2" passes,
            // while "O'Neil" fails at the apostrophe.
            foreach (var item in strIn)
            {
                if (!Char.IsLetterOrDigit(item) && !Char.IsWhiteSpace(item))
                {
                    status = false;
                    return false;
                }
            }
            return status;

        }

        public async Task<CommunicationMessageBase> RegisterAsyncV4(string email, string password)
        {
            try
            {
                return await _serverApi.RegisterAsyncV4(email, password);
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }

        /// <summary>
        /// Same flow as ConfirmRegistrationCodeAsync but uses the V2 server call. On success it
        /// stores the confirmed email as the local username, just like the older version.
        /// </summary>
        public async Task<CommunicationMessageBase> ConfirmRegistrationCodeAsyncV2(string sessionEmail, string myName,
            string code)
        {
            try
            {
                var result =
                    await _serverApi.ConfirmRegistrationSecurityCodeAsyncV2(sessionEmail, myName, code);

                if (result.Success)
                {
                    _storageService.Set("username", sessionEmail.Trim().ToLowerInvariant());
                    return result;
                }
                return result;
            }
            catch (Exception)
            {
                return new ErrorMessage(CommunicationError.ConnectionError);
            }
        }
    }
}
