/*
 * Public methods build a path and a body factory and pass them to CallAsync. CallAsync sends
 * through SendAsync and turns the answer into a CommunicationMessage: deserialized on success, and
 * an error code with the reason phrase otherwise. SendAsync adds the stored token to each request.
 * On a 401 it calls RequestRefresh and sends once more. Token requests go through
 * RequestTokenAsync, which stores the server's raw JSON, so every later request reads the new
 * token from ITokenStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Model;
using Common.Services.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.Services
{
    /// <summary>
    /// The chat server's REST API over HTTP and JSON at Settings.ServerAddress. The OAuth token is kept in ITokenStorage; an
    /// authenticated call answered 401 refreshes the token once and is retried. Network failures throw; refusals come back as
    /// messages with Success false.
    /// </summary>
    public class CommunicationService : ICommunicationService
    {
        /// <summary>
        /// One client is shared by all instances. The token is set on each request, not on the
        /// client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly ITokenStorage _tokenStorage;
        /// <summary>
        /// Logout sets this back to false.
        /// </summary>
        public bool _personIsAuthenticated;

        /// <summary>
        /// Receives the running byte total of a SendMessageAsync body, for example 4096, 8192, then
        /// the full length.
        /// </summary>
        public event Action<long> SendProgress;

        public CommunicationService(ITokenStorage tokenStorage)
        {
            _tokenStorage = tokenStorage;
        }

        #region Tokens
        /// <summary>
        /// Stores the new token. Throws OAuthException when the server refuses or no token is stored, HttpRequestException
        /// when the server cannot be reached.
        /// </summary>
        public async Task<OAuthToken> RequestRefresh()
        {
            var token = _tokenStorage.LoadToken();
            // Without a stored refresh token no request is sent.
            if (token == null || string.IsNullOrEmpty(token.refresh_token)) throw new OAuthException("No token stored");
            // On success, RequestTokenAsync replaces the stored token with the new one.
            return await RequestTokenAsync(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", token.refresh_token } });
        }

        public async Task<CommunicationMessage<MyInfoCommunicationModel>> LoginAsync(string username, string password)
        {
            try
            {
                // The token itself is not needed here, because RequestTokenAsync has already
                // stored it. Item only echoes the username as Email.
                await RequestTokenAsync(new Dictionary<string, string> { { "grant_type", "password" }, { "username", username }, { "password", password } });
                return new CommunicationMessage<MyInfoCommunicationModel> { Success = true, Item = new MyInfoCommunicationModel { Email = username } };
            }
            catch (OAuthException e)
            {
                // LoginActivity tells the causes apart by the server's error_description text.
                return new CommunicationMessage<MyInfoCommunicationModel> { Error = CommunicationError.AuthenticationFailed, StatusMessage = e.Message };
            }
        }

        public void Logout()
        {
            // After this, requests go out without an Authorization header.
            _tokenStorage.DeleteToken();
            _personIsAuthenticated = false;
        }

        private async Task<OAuthToken> RequestTokenAsync(Dictionary<string, string> form)
        {
            // Every token form gets the client id and secret; the caller's dictionary is changed
            // in place.
            form["client_id"] = ClientServerCommon.Settings.ClientId;
            form["client_secret"] = ClientServerCommon.Settings.ClientSecret;
            using (var response = await Http.PostAsync(Url("token"), new FormUrlEncodedContent(form)))
            {
                var json = await response.Content.ReadAsStringAsync();
                // 400 and 401 count as refusals. Any other failing status reaches
                // EnsureSuccessStatusCode and throws HttpRequestException instead.
                if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A body that is not a JSON object gives an empty object. The message then
                    // tries error_description, then error, then the reason phrase.
                    var error = json.TrimStart().StartsWith("{") ? JObject.Parse(json) : new JObject();
                    throw new OAuthException((string)(error["error_description"] ?? error["error"]) ?? response.ReasonPhrase);
                }
                response.EnsureSuccessStatusCode();
                // The raw JSON is stored before it is parsed, so storage keeps the server's exact
                // text.
                _tokenStorage.StoreToken(json);
                return JsonConvert.DeserializeObject<OAuthToken>(json);
            }
        }
        #endregion

        #region Account
        public Task<CommunicationMessage<string>> RegisterAsync(string email, string password)
        {
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/account/register", Json(new LoginCommunicationModel { Email = email, Password = password }));
        }

        public Task<CommunicationMessage<string>> RegisterAsyncV4(string email, string password)
        {
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/account/registerv4", Json(new LoginCommunicationModel { Email = email, Password = password }));
        }

        public Task<CommunicationMessage<JObject>> ConfirmSecurityCodeAsync(string email, string name, string securityCode)
        {
            // The same endpoint and arguments as the two registration confirms below; all three
            // sign in.
            return SignInAsync("api/account/confirm", email, name, securityCode);
        }

        public Task<CommunicationMessage<JObject>> ConfirmRegistrationSecurityCodeAsync(string email, string name, string securityCode)
        {
            return SignInAsync("api/account/confirm", email, name, securityCode);
        }

        public Task<CommunicationMessage<JObject>> ConfirmRegistrationSecurityCodeAsyncV2(string sessionEmail, string myName, string code)
        {
            return SignInAsync("api/account/confirm", sessionEmail, myName, code);
        }

        public Task<CommunicationMessage<JObject>> ConfirmResetSecurityCodeAsync(string email, string name, string securityCode)
        {
            // The only confirm that uses the reset endpoint.
            return SignInAsync("api/account/confirmreset", email, name, securityCode);
        }

        public Task<CommunicationMessage<string>> RequestNewPasswordAsync(string email)
        {
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/account/requestreset", Json(new LoginCommunicationModel { Email = email }));
        }

        public Task<CommunicationMessage<string>> ResetPasswordAsync(string email, string securityCode, string newPassword)
        {
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/account/resetpassword", Json(new LoginCommunicationModel { Email = email, SecurityCode = securityCode, Password = newPassword }));
        }

        public Task<CommunicationMessage<string>> ChangePasswordAsync(string newPassword)
        {
            // No e-mail is sent, so the server can only tell the account by the token.
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/account/changepassword", Json(new LoginCommunicationModel { Password = newPassword }));
        }

        /// <summary>
        /// A confirmed code signs in: the answer's Item is the OAuth token, which is stored.
        /// </summary>
        private async Task<CommunicationMessage<JObject>> SignInAsync(string path, string email, string name, string securityCode)
        {
            var result = await CallAsync<CommunicationMessage<JObject>>(HttpMethod.Post, path, Json(new LoginCommunicationModel { Email = email, Name = name, SecurityCode = securityCode }));
            // Item is saved in compact JSON, the same shape RequestTokenAsync stores. A success
            // without Item stores nothing.
            if (result.Success && result.Item != null) _tokenStorage.StoreToken(result.Item.ToString(Formatting.None));
            return result;
        }
        #endregion

        #region Messages and profiles
        /// <summary>
        /// Item is the server's guid of the message. SendProgress reports the bytes uploaded so far.
        /// </summary>
        public Task<CommunicationMessage<string>> SendMessageAsync(SendChatItemModel message, CancellationToken ct)
        {
            // The message is serialized once. Each attempt gets a new ProgressContent over the
            // same bytes, so a retry after a refresh reports progress from zero again.
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/messages", () => new ProgressContent(bytes, sent => SendProgress?.Invoke(sent)), ct);
        }

        /// <summary>
        /// The next batch, oldest first, after the message whose server guid is version ("" for all).
        /// </summary>
        public Task<CommunicationListMessage<ReceivedChatItemModel>> GetMessagesAsync(CancellationToken ct, string version)
        {
            // A null version is sent as empty, which asks for all messages.
            return CallAsync<CommunicationListMessage<ReceivedChatItemModel>>(HttpMethod.Get, "api/messages?version=" + Uri.EscapeDataString(version ?? ""), null, ct);
        }

        public Task<CommunicationListMessage<ProfileModel>> ReadProfilesAsync(CommunicationListMessage<ProfileModel> request, CancellationToken ct = default(CancellationToken))
        {
            return CallAsync<CommunicationListMessage<ProfileModel>>(HttpMethod.Post, "api/profiles/read", Json(request), ct);
        }

        public Task<CommunicationMessage<long>> SaveProfileAsync(ProfileModel profile, CancellationToken ct)
        {
            return CallAsync<CommunicationMessage<long>>(HttpMethod.Post, "api/profile", Json(profile), ct);
        }

        public Task<CommunicationMessage<long>> GetProfileTimestampAsync(CancellationToken ct)
        {
            return CallAsync<CommunicationMessage<long>>(HttpMethod.Get, "api/profile/timestamp", null, ct);
        }

        public async Task<bool> RemoveAllFriends(string deviceId)
        {
            // Only Success is returned, so a connection error and a server refusal both give
            // false.
            return (await CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/friends/removeall?deviceId=" + Uri.EscapeDataString(deviceId ?? ""), null)).Success;
        }
        #endregion

        #region Blocked users
        public Task<CommunicationListMessage<string>> GetBlockedUsersAsync()
        {
            return CallAsync<CommunicationListMessage<string>>(HttpMethod.Get, "api/blocked", null);
        }

        public Task<CommunicationMessage<string>> BlockContactAsync(MyInfoCommunicationModel model)
        {
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Post, "api/blocked", Json(model));
        }

        public Task<CommunicationMessage<string>> UnblockContactAsync(string email)
        {
            // The e-mail travels in the query string, escaped; null becomes empty.
            return CallAsync<CommunicationMessage<string>>(HttpMethod.Delete, "api/blocked?email=" + Uri.EscapeDataString(email ?? ""), null);
        }
        #endregion

        #region Push registrations
        public async Task<string> GetNotificationsRegistrationIdAsync(string handle)
        {
            // SendAsync is used directly, not CallAsync. Any failing status gives null, and an
            // unreachable server throws HttpRequestException to the caller.
            using (var response = await SendAsync(HttpMethod.Post, "api/notifications", Json(new NotificationIdMessage { handle = handle }), default(CancellationToken)))
                return response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()) : null;
        }

        /// <summary>
        /// Accepted when the id is known and updated, Gone when the server no longer knows it.
        /// </summary>
        public async Task<HttpStatusCode> UpdateNotificationsRegistrationAsync(string registrationId, DeviceRegistration registration)
        {
            // The raw status is returned so the caller can tell Accepted from Gone.
            using (var response = await SendAsync(HttpMethod.Put, "api/notifications/" + Uri.EscapeDataString(registrationId), Json(registration), default(CancellationToken)))
                return response.StatusCode;
        }

        public async Task<bool> UnregisterNotifications(string registrationId)
        {
            using (var response = await SendAsync(HttpMethod.Delete, "api/notifications/" + Uri.EscapeDataString(registrationId), null, default(CancellationToken)))
                return response.IsSuccessStatusCode;
        }
        #endregion

        #region HTTP
        private static Uri Url(string path)
        {
            // Trailing slashes are trimmed, so an address ending in "/" plus path "token" still
            // joins with a single slash.
            return new Uri(ClientServerCommon.Settings.ServerAddress.TrimEnd('/') + "/" + path);
        }

        private static Func<HttpContent> Json(object body)
        {
            // Serializes the body each time the factory is called, so a resend sends new content
            // reflecting the object at that moment.
            return () => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Sends with the stored token; a 401 refreshes the token and sends once more. A refused refresh returns the 401.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, Func<HttpContent> content, CancellationToken ct)
        {
            // The loop runs at most twice: first with retry false, then once with retry true.
            for (var retry = false; ; retry = true)
            {
                // The token is reloaded on each pass, so the second pass uses the refreshed one.
                var token = _tokenStorage.LoadToken();
                var request = new HttpRequestMessage(method, Url(path)) { Content = content == null ? null : content() };
                // Without a stored token the request goes out with no Authorization header. A 401
                // is then returned as is, since there is nothing to refresh.
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue(token.token_type, token.access_token);
                var response = await Http.SendAsync(request, ct);
                // The response is kept unless it is a 401 on the first pass with a token present.
                if (response.StatusCode != HttpStatusCode.Unauthorized || retry || token == null) return response;
                try
                {
                    // An HttpRequestException from the refresh is not caught here; CallAsync turns
                    // it into ConnectionError.
                    await RequestRefresh();
                }
                catch (OAuthException)
                {
                    // The 401 is returned undisposed; the caller disposes it.
                    return response;
                }
                // The first 401 is disposed before the loop sends again.
                response.Dispose();
            }
        }

        /// <summary>
        /// An unreachable server is a failed answer (ConnectionError), as the callers' fallbacks and re-queues expect.
        /// </summary>
        private async Task<T> CallAsync<T>(HttpMethod method, string path, Func<HttpContent> content, CancellationToken ct = default(CancellationToken)) where T : CommunicationMessageBase, new()
        {
            HttpResponseMessage sent;
            // Only HttpRequestException is mapped to an answer. Cancellation and HttpClient
            // timeouts throw TaskCanceledException, which reaches the caller.
            try { sent = await SendAsync(method, path, content, ct); }
            catch (HttpRequestException e) { return new T { Error = CommunicationError.ConnectionError, StatusMessage = e.Message }; }
            using (var response = sent)
            {
                // A success body is deserialized straight into T.
                if (response.IsSuccessStatusCode) return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                // A 401 still left after the retry becomes AuthenticationFailed; every other
                // failing status becomes Server.
                return new T { Error = response.StatusCode == HttpStatusCode.Unauthorized ? CommunicationError.AuthenticationFailed : CommunicationError.Server, StatusMessage = response.ReasonPhrase };
            }
        }

        /// <summary>
        /// Writes the body in chunks and reports the bytes written so far.
        /// </summary>
        private class ProgressContent : HttpContent
        {
            private readonly byte[] _data;
            private readonly Action<long> _progress;

            public ProgressContent(byte[] data, Action<long> progress)
            {
                _data = data;
                _progress = progress;
                // Labelled as UTF-8 JSON, like the StringContent that Json builds.
                Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                for (var sent = 0; sent < _data.Length;)
                {
                    // For example, 10000 bytes are written as 4096, 4096 and 1808, with progress
                    // 4096, 8192 and 10000. An empty body writes and reports nothing.
                    var count = Math.Min(4096, _data.Length - sent);
                    await stream.WriteAsync(_data, sent, count);
                    sent += count;
                    _progress(sent);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // The length is known in advance, so the request carries a Content-Length instead
                // of being chunked.
                length = _data.Length;
                return true;
            }
        }
        #endregion
    }
}
