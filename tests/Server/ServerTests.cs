/*
 * Runs CommunicationService and a SignalR hub connection end to end against an in-process
 * ChatServer. TestServer starts the server lazily on the first read of Shared and points the
 * client ServerAddress at it, so Shared must be read before any request; ServerTests' constructor
 * and SignUpAsync both do that. Sign-up calls RegisterAsyncV4, reads the code from the server's
 * recorded mails through LastCode, then confirms it with ConfirmRegistrationSecurityCodeAsyncV2,
 * after which the token is found in the ITokenStorage handed to the service. MemoryTokenStorage
 * keeps that token as raw JSON and parses it on each load.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Model;
using Common.Services;
using Common.Services.Interfaces;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Server
{
    /// <summary>Keeps the token JSON in memory, read back as TokenStorage reads it.</summary>
    public class MemoryTokenStorage : ITokenStorage
    {
        /// <summary>
        /// Raw JSON as stored; null means no token, and any other string counts as present.
        /// </summary>
        private string _json;
        public bool IsTokenPresent { get { return _json != null; } }
        /// <summary>
        /// Parses anew on each call, so a token written by StoreToken is seen by the next load.
        /// </summary>
        public OAuthToken LoadToken() { return _json == null ? null : JsonConvert.DeserializeObject<OAuthToken>(_json); }
        public void StoreToken(string token) { _json = token; }
        public void DeleteToken() { _json = null; }
    }

    /// <summary>One ChatServer per test process on a free loopback port; Settings.ServerAddress points at it.</summary>
    public static class TestServer
    {
        /// <summary>
        /// Lazy runs the factory once and is thread-safe by default, so every test in the process
        /// shares one server.
        /// </summary>
        private static readonly Lazy<ChatServer.Server> Instance = new Lazy<ChatServer.Server>(() =>
        {
            // Port 0 lets the system choose a free port, and the server's Url is what clients are
            // then pointed at.
            var server = ChatServer.Program.Start("http://127.0.0.1:0");
            ClientServerCommon.Settings.ServerAddress = server.Url;
            return server;
        });

        public static ChatServer.Server Shared { get { return Instance.Value; } }

        /// <summary>The code in the last mail the server's mail stand-in sent to email.</summary>
        public static string LastCode(string email)
        {
            // Holds the Store's lock while scanning, then takes the newest matching mail to that
            // address and returns its last space-separated word; Last throws if no such mail
            // exists.
            lock (Shared.Store) return Shared.Store.Mails.Last(m => m.StartsWith("mail to " + email + ": code ")).Split(' ').Last();
        }

        /// <summary>Signs up a new account by e-mail code; the returned service holds its token.</summary>
        public static async Task<CommunicationService> SignUpAsync(string email, ITokenStorage tokens = null)
        {
            // Reading Shared first makes sure the server runs and ServerAddress is set before any
            // request goes out.
            Assert.NotNull(Shared);
            var service = new CommunicationService(tokens ?? new MemoryTokenStorage());
            Assert.True((await service.RegisterAsyncV4(email, "")).Success);
            Assert.True((await service.ConfirmRegistrationSecurityCodeAsyncV2(email, null, LastCode(email))).Success);
            return service;
        }

        /// <summary>
        /// Eight hex characters of a new GUID keep each test's accounts distinct on the shared
        /// server.
        /// </summary>
        public static string NewEmail() { return "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org"; }
    }

    public class ServerTests
    {
        /// <summary>
        /// Starts the shared server before any test body builds a client.
        /// </summary>
        public ServerTests() { Assert.NotNull(TestServer.Shared); }

        [Fact]
        public async Task SignUpByCode_StoresToken_AndRefreshRenewsIt()
        {
            var tokens = new MemoryTokenStorage();
            var service = new CommunicationService(tokens);
            var email = TestServer.NewEmail();
            Assert.True((await service.RegisterAsyncV4(email, "")).Success);
            var code = TestServer.LastCode(email);
            // Adding one modulo 10000 and padding to four digits always gives a different code:
            // for 9999 the guess is "0000".
            var wrong = await service.ConfirmRegistrationSecurityCodeAsyncV2(email, "Anna", ((int.Parse(code) + 1) % 10000).ToString("D4"));
            Assert.Equal(CommunicationError.WrongVerificationCode, wrong.Error);
            // A rejected code must leave no token stored.
            Assert.False(tokens.IsTokenPresent);

            Assert.True((await service.ConfirmRegistrationSecurityCodeAsyncV2(email, "Anna", code)).Success);
            var first = tokens.LoadToken();
            Assert.Equal("bearer", first.token_type);
            // Reusing an accepted code is reported as expired.
            Assert.Equal(CommunicationError.SecurityCodeExpired, (await service.ConfirmRegistrationSecurityCodeAsyncV2(email, "Anna", code)).Error);

            // RequestRefresh returns a new access token and also writes it to the token storage.
            var renewed = await service.RequestRefresh();
            Assert.NotEqual(first.access_token, renewed.access_token);
            Assert.Equal(renewed.access_token, tokens.LoadToken().access_token);
            // A refused access token is refreshed once and the call retried.
            tokens.StoreToken(JsonConvert.SerializeObject(new OAuthToken { access_token = "stale", token_type = "bearer", refresh_token = renewed.refresh_token }));
            // The refresh token is still valid, so the retry can succeed, and afterwards the
            // stored access token is no longer "stale".
            Assert.True((await service.GetProfileTimestampAsync(CancellationToken.None)).Success);
            Assert.NotEqual("stale", tokens.LoadToken().access_token);
            // The older RegisterAsync rejects an email that already has an account.
            Assert.Equal(CommunicationError.MailAlreadyTaken, (await service.RegisterAsync(email, "")).Error);
        }

        [Fact]
        public async Task TextReachesOtherAccount_InBatchesByVersion()
        {
            string anna = TestServer.NewEmail(), bob = TestServer.NewEmail();
            var annaService = await TestServer.SignUpAsync(anna);
            var bobService = await TestServer.SignUpAsync(bob);
            long progress = 0;
            // Only the last reported byte count is kept; any positive value shows the event fired.
            annaService.SendProgress += bytes => progress = bytes;
            // One message more than BatchSize makes the receiver need two fetches.
            var guids = new string[ChatServer.Store.BatchSize + 1];
            // Each send result's Item is kept in sending order, so it can be matched against the
            // guids the receiver gets.
            for (var i = 0; i < guids.Length; i++)
                guids[i] = (await annaService.SendMessageAsync(new SendChatItemModel { Guid = Guid.NewGuid().ToString(), ReceiverEmail = bob, Message = "text " + i }, CancellationToken.None)).Item;
            Assert.True(progress > 0);

            // An empty version fetches from the start; the first reply holds BatchSize messages in
            // send order and sets HasMore.
            var batch = await bobService.GetMessagesAsync(CancellationToken.None, "");
            Assert.True(batch.Success && batch.HasMore);
            Assert.Equal(guids.Take(ChatServer.Store.BatchSize), batch.Item.Select(m => m.Guid));
            // The first message must carry its text, sender and receiver unchanged.
            Assert.Equal(new[] { "text 0", anna, bob }, new[] { batch.Item[0].Message, batch.Item[0].SenderEmail, batch.Item[0].ReceiverMail });

            // The last guid of a batch serves as the version for the next fetch, which returns the
            // one remaining message; fetching past it yields an empty list.
            var rest = await bobService.GetMessagesAsync(CancellationToken.None, batch.Item.Last().Guid);
            Assert.False(rest.HasMore);
            Assert.Equal("text " + (guids.Length - 1), rest.Item.Single().Message);
            Assert.Empty((await bobService.GetMessagesAsync(CancellationToken.None, rest.Item.Last().Guid)).Item);
        }

        [Fact]
        public async Task RefusedRefresh_ThrowsOAuthException()
        {
            var tokens = new MemoryTokenStorage();
            var service = new CommunicationService(tokens);
            // With no stored token, refresh throws, and an unknown refresh token is refused the
            // same way; an authenticated call then reports AuthenticationFailed instead of
            // throwing.
            await Assert.ThrowsAsync<OAuthException>(() => service.RequestRefresh());
            tokens.StoreToken("{\"access_token\":\"x\",\"token_type\":\"bearer\",\"refresh_token\":\"unknown\"}");
            await Assert.ThrowsAsync<OAuthException>(() => service.RequestRefresh());
            Assert.Equal(CommunicationError.AuthenticationFailed, (await service.GetMessagesAsync(CancellationToken.None, "")).Error);
        }

        [Fact]
        public async Task HubConnection_ReceivesNewMessage()
        {
            string anna = TestServer.NewEmail(), bob = TestServer.NewEmail();
            var annaService = await TestServer.SignUpAsync(anna);
            var bobTokens = new MemoryTokenStorage();
            await TestServer.SignUpAsync(bob, bobTokens);

            // Built as HubService builds it.
            var connection = new HubConnection(ClientServerCommon.Settings.ServerAddress);
            connection.Headers.Add("Version", "1.1");
            var proxy = connection.CreateHubProxy("ChatHub");
            // Completes when the server pushes newMessage; TrySetResult ignores any later pushes.
            var arrived = new TaskCompletionSource<bool>();
            proxy.On("newMessage", () => arrived.TrySetResult(true));
            var token = bobTokens.LoadToken();
            // The header reads as token type, a space and the access token, for example "bearer"
            // followed by the token, set before Start so the connection authenticates as the
            // receiving account.
            connection.Headers["Authorization"] = string.Format("{0} {1}", token.token_type, token.access_token);
            // Long polling reconnects after a two-second delay.
            await connection.Start(new LongPollingTransport(new DefaultHttpClient()) { ReconnectDelay = TimeSpan.FromSeconds(2) });
            Assert.Equal(ConnectionState.Connected, connection.State);

            await annaService.SendMessageAsync(new SendChatItemModel { Guid = Guid.NewGuid().ToString(), ReceiverEmail = bob, Message = "hi" }, CancellationToken.None);
            // WhenAny returns the arrival task only if the push came within ten seconds; otherwise
            // the delay finishes first and the assertion fails.
            Assert.Same(arrived.Task, await Task.WhenAny(arrived.Task, Task.Delay(10000)));
            // Stop waits up to one second for the connection to close.
            connection.Stop(TimeSpan.FromSeconds(1));
        }
    }
}
