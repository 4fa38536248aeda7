// Stand-in for the GalleNix chat server (not available): accounts with e-mail codes, OAuth tokens, messages with versions,
// profiles, blocked lists, push registrations and the SignalR 2 long-polling endpoints of hub "ChatHub". Data in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app;
            try { app = Build(args, new Store()); }
            catch (ArgumentException e) { Console.Error.WriteLine(e.Message); Environment.Exit(1); return; }
            app.Run();
        }

        /// <summary>In-process start for tests; url may use port 0, Server.Url then tells the bound one.</summary>
        public static Server Start(string url)
        {
            var store = new Store();
            var app = Build(new[] { "--urls", url, "--Logging:LogLevel:Default=Warning" }, store);
            app.Start();
            return new Server(app, store);
        }

        static WebApplication Build(string[] args, Store store)
        {
            var builder = WebApplication.CreateBuilder(args);
            var urls = (builder.Configuration["urls"] ?? "http://127.0.0.1:5000").Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var u in urls)
                if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || !IPAddress.TryParse(uri.Host, out var ip) || !IPAddress.IsLoopback(ip))
                    throw new ArgumentException("ChatServer listens on loopback only, e.g. --urls http://127.0.0.1:5000 (refused: " + u + ")");
            builder.WebHost.UseUrls(urls);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var stopping = app.Lifetime.ApplicationStopping;

            void Api(string method, string path, Func<string, HttpContext, Task<object>> f) =>
                app.MapMethods(path, new[] { method }, async (HttpContext c) =>
                {
                    var user = store.User(c.Request);
                    if (user == null) return Results.Unauthorized();
                    var result = await f(user, c);
                    return result as IResult ?? Json(result);
                });
            void Open(string path, Func<LoginCommunicationModel, object> f) =>
                app.MapPost(path, async (HttpRequest r) => Json(f(await Body<LoginCommunicationModel>(r))));

            // OAuth token endpoint: password and refresh_token grants.
            app.MapPost("/token", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                if (f["client_id"] != ClientServerCommon.Settings.ClientId || f["client_secret"] != ClientServerCommon.Settings.ClientSecret)
                    return Json(new { error = "invalid_client" }, 400);
                string error;
                var token = f["grant_type"] == "password" ? store.PasswordGrant(f["username"], f["password"], out error)
                    : f["grant_type"] == "refresh_token" ? store.RefreshGrant(f["refresh_token"], out error) : Fail("unsupported_grant_type", out error);
                var e = error?.Split('|');
                return token != null ? Json(token) : Json(new { error = e[0], error_description = e.Length > 1 ? e[1] : null }, 400);
            });

            Open("/api/account/register", m => store.Register(m.Email, m.Password, false));
            Open("/api/account/registerv4", m => store.Register(m.Email, m.Password, true));
            Open("/api/account/confirm", m => store.Confirm(m.Email, m.Name, m.SecurityCode, true));
            Open("/api/account/confirmreset", m => store.Confirm(m.Email, m.Name, m.SecurityCode, false));
            Open("/api/account/requestreset", m => store.RequestReset(m.Email));
            Open("/api/account/resetpassword", m => store.ResetPassword(m.Email, m.SecurityCode, m.Password));
            Api("POST", "/api/account/changepassword", async (u, c) => store.ChangePassword(u, (await Body<LoginCommunicationModel>(c.Request)).Password));

            Api("POST", "/api/messages", async (u, c) => store.Send(u, await Body<SendChatItemModel>(c.Request)));
            Api("GET", "/api/messages", (u, c) => Task.FromResult<object>(store.Messages(u, c.Request.Query["version"])));
            Api("POST", "/api/profile", async (u, c) => store.SaveProfile(u, await Body<ProfileModel>(c.Request)));
            Api("GET", "/api/profile/timestamp", (u, c) => Task.FromResult<object>(store.ProfileTimestamp(u)));
            Api("POST", "/api/profiles/read", async (u, c) => store.ReadProfiles(await Body<CommunicationListMessage<ProfileModel>>(c.Request)));
            Api("GET", "/api/blocked", (u, c) => Task.FromResult<object>(store.Blocked(u)));
            Api("POST", "/api/blocked", async (u, c) => store.Block(u, (await Body<MyInfoCommunicationModel>(c.Request)).Email, true));
            Api("DELETE", "/api/blocked", (u, c) => Task.FromResult<object>(store.Block(u, c.Request.Query["email"], false)));
            Api("POST", "/api/friends/removeall", (u, c) => Task.FromResult<object>(store.RemoveAllFriends(u)));
            Api("POST", "/api/notifications", async (u, c) => store.NewRegistration(u, (await Body<NotificationIdMessage>(c.Request)).handle));
            Api("PUT", "/api/notifications/{id}", async (u, c) => Results.StatusCode(store.UpdateRegistration(u, (string)c.Request.RouteValues["id"], await Body<DeviceRegistration>(c.Request))));
            Api("DELETE", "/api/notifications/{id}", (u, c) => Task.FromResult<object>(store.Unregister((string)c.Request.RouteValues["id"]) ? Results.Ok() : Results.NotFound()));

            // SignalR 2 (ASP.NET) protocol, long polling only, one hub "ChatHub" that only calls newMessage on clients.
            app.MapGet("/signalr/negotiate", (HttpRequest r) =>
            {
                var user = store.User(r);
                if (user == null) return Results.Unauthorized();
                var conn = store.NewConnection(user);
                return Json(new
                {
                    Url = "/signalr", ConnectionToken = conn.Token, ConnectionId = conn.Id, KeepAliveTimeout = 20.0, DisconnectTimeout = 30.0,
                    ConnectionTimeout = Store.PollSeconds, TryWebSockets = false, ProtocolVersion = (string)r.Query["clientProtocol"] ?? "1.5",
                    TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                });
            });
            app.MapMethods("/signalr/{op:regex(^(connect|reconnect|poll)$)}", new[] { "GET", "POST" }, async (HttpContext c, string op) =>
            {
                var conn = store.FindConnection(c.Request);
                if (conn == null) return Results.BadRequest();
                if (op != "poll" && store.User(c.Request) != conn.User) return Results.Unauthorized();
                if (op == "connect") { conn.Connected = true; return Json(new { C = conn.LastId.ToString(), S = 1, M = new object[0] }); }
                // The message id a client echoes back is the plain counter this stub sent as C, so
                // a long parse is enough here; SignalR 2 servers send an opaque cursor string
                // instead, which clients only echo.
                long.TryParse(c.Request.Query["messageId"], out var after);
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, stopping))
                    return Results.Content(await conn.Poll(after, cts.Token), "application/json");
            });
            app.MapGet("/signalr/start", (HttpRequest r) => store.FindConnection(r) == null ? Results.BadRequest() : Json(new { Response = "started" }));
            app.MapGet("/signalr/ping", () => Json(new { Response = "pong" }));
            app.MapPost("/signalr/abort", (HttpRequest r) => { store.Abort(r.Query["connectionToken"]); return Results.Ok(); });
            app.MapPost("/signalr/send", async (HttpRequest r) =>
            {
                if (store.FindConnection(r) == null) return Results.BadRequest();
                using (var reader = new StreamReader(r.Body))
                {
                    var call = JObject.Parse(QueryHelpers.ParseQuery(await reader.ReadToEndAsync())["data"]);
                    return Json(new { I = (string)call["I"], E = "'" + call["M"] + "' method could not be resolved." });
                }
            });
            return app;
        }

        static JObject Fail(string error, out string e) { e = error; return null; }

        static IResult Json(object o, int status = 200) => Results.Content(JsonConvert.SerializeObject(o), "application/json", null, status);

        static async Task<T> Body<T>(HttpRequest r)
        {
            using (var reader = new StreamReader(r.Body))
                return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync()) ?? Activator.CreateInstance<T>();
        }
    }

    /// <summary>A started in-process server; Dispose stops it.</summary>
    public sealed class Server : IDisposable
    {
        readonly WebApplication _app;
        public readonly Store Store;
        public Server(WebApplication app, Store store) { _app = app; Store = store; }
        public string Url => _app.Urls.First().TrimEnd('/') + "/";
        public void Dispose() { _app.StopAsync().GetAwaiter().GetResult(); ((IDisposable)_app).Dispose(); }
    }

    public class Account
    {
        public string Email, Password, Name, Code;
        public bool Confirmed;
        public DateTime CodeTime;
        public long ProfileTimestamp;
        public byte[] Thumbnail;
        public readonly List<string> OldCodes = new List<string>();
        public readonly HashSet<string> Blocked = new HashSet<string>(), Friends = new HashSet<string>();
    }

    public class Connection
    {
        public string Id = Guid.NewGuid().ToString(), Token = Guid.NewGuid().ToString("N"), User;
        public bool Connected;
        public long LastId;
        public DateTime Seen = DateTime.UtcNow;
        readonly List<(long Id, object Invocation)> _pending = new List<(long, object)>();
        TaskCompletionSource _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Queues a hub invocation (method null: none) and wakes a waiting poll.</summary>
        public void Invoke(string method)
        {
            TaskCompletionSource signal;
            lock (this)
            {
                if (method != null) _pending.Add((++LastId, new { H = "ChatHub", M = method, A = new object[0] }));
                signal = _signal;
                _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            signal.TrySetResult();
        }

        /// <summary>Answers the hub invocations after messageId, waiting up to PollSeconds for one.</summary>
        public async Task<string> Poll(long after, CancellationToken ct)
        {
            Task wait;
            lock (this) { Seen = DateTime.UtcNow; _pending.RemoveAll(p => p.Id <= after); wait = _pending.Count > 0 ? Task.CompletedTask : _signal.Task; }
            await Task.WhenAny(wait, Task.Delay(TimeSpan.FromSeconds(Store.PollSeconds), ct));
            lock (this)
            {
                Seen = DateTime.UtcNow;
                return JsonConvert.SerializeObject(new { C = LastId.ToString(), M = _pending.Where(p => p.Id > after).Select(p => p.Invocation) });
            }
        }
    }

    public class Store
    {
        public const double PollSeconds = 110;
        public const int BatchSize = 20;
        static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15), TokenLifetime = TimeSpan.FromHours(1);
        /// <summary>The mail stand-in: every mail sent, as printed on the console.</summary>
        public readonly List<string> Mails = new List<string>();
        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, (string User, DateTime Expires)> _accessTokens = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        readonly List<ReceivedChatItemModel> _messages = new List<ReceivedChatItemModel>();
        readonly Dictionary<string, ReceivedChatItemModel> _sentByClientGuid = new Dictionary<string, ReceivedChatItemModel>();
        readonly Dictionary<string, (string User, DeviceRegistration Registration)> _registrations = new Dictionary<string, (string, DeviceRegistration)>();
        readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
        readonly Random _random = new Random();
        long _lastStamp;

        static string Norm(string email) => (email ?? "").Trim().ToLowerInvariant();
        static CommunicationMessage<T> Ok<T>(T item) => new CommunicationMessage<T> { Success = true, Item = item };
        static CommunicationMessage<object> Error(CommunicationError error) => new CommunicationMessage<object> { Error = error };
        long Stamp() => _lastStamp = Math.Max(_lastStamp + 1, DateTime.UtcNow.Ticks);

        public string User(HttpRequest r)
        {
            var auth = ((string)r.Headers.Authorization ?? "").Split(' ');
            lock (this)
                return auth.Length == 2 && auth[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase)
                    && _accessTokens.TryGetValue(auth[1], out var t) && t.Expires > DateTime.UtcNow ? t.User : null;
        }

        JObject Issue(string email, string refresh = null)
        {
            var access = Guid.NewGuid().ToString("N");
            refresh = refresh ?? Guid.NewGuid().ToString("N");
            _accessTokens[access] = (email, DateTime.UtcNow + TokenLifetime);
            _refreshTokens[refresh] = email;
            return JObject.FromObject(new { access_token = access, token_type = "bearer", expires_in = (int)TokenLifetime.TotalSeconds, refresh_token = refresh });
        }

        public JObject PasswordGrant(string email, string password, out string error)
        {
            lock (this)
            {
                _accounts.TryGetValue(Norm(email), out var a);
                error = a == null || string.IsNullOrEmpty(a.Password) || a.Password != password ? "invalid_grant|The user name or password is incorrect."
                    : !a.Confirmed ? "invalid_grant|The user has not confirmed email address." : null;
                return error == null ? Issue(a.Email) : null;
            }
        }

        public JObject RefreshGrant(string refreshToken, out string error)
        {
            lock (this)
            {
                string email = null;
                error = refreshToken != null && _refreshTokens.TryGetValue(refreshToken, out email) ? null : "invalid_grant";
                return error == null ? Issue(email, refreshToken) : null;
            }
        }

        void MailCode(Account a)
        {
            if (a.Code != null) a.OldCodes.Add(a.Code);
            do a.Code = _random.Next(10000).ToString("D4"); while (a.OldCodes.Contains(a.Code));
            a.CodeTime = DateTime.UtcNow;
            var mail = "mail to " + a.Email + ": code " + a.Code;
            Mails.Add(mail);
            Console.WriteLine(mail);
        }

        CommunicationError CheckCode(Account a, string code)
        {
            if (a == null) return CommunicationError.UserNotFound;
            if (a.Code != null && a.Code == code) return DateTime.UtcNow - a.CodeTime > CodeLifetime ? CommunicationError.SecurityCodeExpired : CommunicationError.NoError;
            return a.OldCodes.Contains(code) ? CommunicationError.SecurityCodeExpired : CommunicationError.WrongVerificationCode;
        }

        /// <summary>Mails a code; signIn (the e-mail login) also accepts a confirmed account, sign-up refuses it.</summary>
        public object Register(string email, string password, bool signIn)
        {
            lock (this)
            {
                if (!Norm(email).Contains('@')) return Error(CommunicationError.UserNotFound);
                _accounts.TryGetValue(Norm(email), out var a);
                if (a != null && a.Confirmed && !signIn) return Error(CommunicationError.MailAlreadyTaken);
                if (a == null) _accounts[Norm(email)] = a = new Account { Email = Norm(email) };
                if (!a.Confirmed && !string.IsNullOrEmpty(password)) a.Password = password;
                MailCode(a);
                return Ok(a.Email);
            }
        }

        /// <summary>The right code signs in (the answer's Item is the OAuth token); a registration code is used up by it.</summary>
        public object Confirm(string email, string name, string code, bool registration)
        {
            lock (this)
            {
                _accounts.TryGetValue(Norm(email), out var a);
                var error = CheckCode(a, code);
                if (error != CommunicationError.NoError) return Error(error);
                a.Confirmed = true;
                if (registration) { a.OldCodes.Add(a.Code); a.Code = null; }
                if (registration && !string.IsNullOrWhiteSpace(name)) { a.Name = name; a.ProfileTimestamp = Stamp(); }
                return Ok(Issue(a.Email));
            }
        }

        public object RequestReset(string email)
        {
            lock (this)
            {
                if (!_accounts.TryGetValue(Norm(email), out var a)) return Error(CommunicationError.UserNotFound);
                MailCode(a);
                return Ok(a.Email);
            }
        }

        public object ResetPassword(string email, string code, string password)
        {
            lock (this)
            {
                _accounts.TryGetValue(Norm(email), out var a);
                var error = CheckCode(a, code);
                if (error != CommunicationError.NoError) return Error(error);
                a.Password = password;
                a.Confirmed = true;
                a.OldCodes.Add(a.Code);
                a.Code = null;
                return Ok(a.Email);
            }
        }

        public object ChangePassword(string user, string password)
        {
            lock (this) _accounts[user].Password = password;
            return Ok(user);
        }

        public object Send(string user, SendChatItemModel m)
        {
            lock (this)
            {
                var to = Norm(m.ReceiverEmail);
                if (!to.Contains('@')) return Error(CommunicationError.UserNotFound);
                // A resent item (same sender, same client Guid) is answered as the first time, not stored twice.
                if (m.Guid != null && _sentByClientGuid.TryGetValue(user + " " + m.Guid, out var first))
                    return new CommunicationMessage<string> { Success = true, Item = first.Guid, StatusMessage = first.ServerTimestamp.ToString() };
                var item = new ReceivedChatItemModel
                {
                    Guid = Guid.NewGuid().ToString(), SenderEmail = user, ReceiverMail = to, ItemType = m.ItemType,
                    Message = m.Message, Thumbnail = m.Thumbnail, ServerTimestamp = Stamp()
                };
                if (m.Guid != null) _sentByClientGuid[user + " " + m.Guid] = item;
                // A receiver who blocked the sender gets nothing; the sender is not told.
                if (!(_accounts.TryGetValue(to, out var receiver) && receiver.Blocked.Contains(user)))
                {
                    _messages.Add(item);
                    _accounts[user].Friends.Add(to);
                    receiver?.Friends.Add(user);
                    foreach (var c in _connections.Values.Where(c => c.User == to && c.Connected)) c.Invoke("newMessage");
                }
                return new CommunicationMessage<string> { Success = true, Item = item.Guid, StatusMessage = item.ServerTimestamp.ToString() };
            }
        }

        /// <summary>Oldest first, the user's items after the one whose guid is version (all when unknown or empty).</summary>
        public object Messages(string user, string version)
        {
            lock (this)
            {
                var start = string.IsNullOrEmpty(version) ? 0 : _messages.FindIndex(m => m.Guid == version) + 1;
                var items = _messages.Skip(start).Where(m => m.ReceiverMail == user || m.SenderEmail == user).Take(BatchSize + 1).ToList();
                return new CommunicationListMessage<ReceivedChatItemModel> { Success = true, HasMore = items.Count > BatchSize, Item = items.Take(BatchSize).ToList() };
            }
        }

        public object SaveProfile(string user, ProfileModel p)
        {
            lock (this)
            {
                var a = _accounts[user];
                a.Name = p.Name;
                a.Thumbnail = p.Thumbnail;
                return Ok(a.ProfileTimestamp = Stamp());
            }
        }

        public object ProfileTimestamp(string user) { lock (this) return Ok(_accounts[user].ProfileTimestamp); }

        /// <summary>Profiles newer than the timestamp the asker sent, under the e-mail as asked.</summary>
        public object ReadProfiles(CommunicationListMessage<ProfileModel> request)
        {
            lock (this)
                return new CommunicationListMessage<ProfileModel>
                {
                    Success = true,
                    Item = (request.Item ?? new List<ProfileModel>()).Where(q => _accounts.TryGetValue(Norm(q.Email), out var a) && a.ProfileTimestamp > q.ServerTimestamp)
                        .Select(q => { var a = _accounts[Norm(q.Email)]; return new ProfileModel { Email = q.Email, Name = a.Name, ServerTimestamp = a.ProfileTimestamp, Thumbnail = a.Thumbnail }; }).ToList()
                };
        }

        public object Blocked(string user) { lock (this) return new CommunicationListMessage<string> { Success = true, Item = _accounts[user].Blocked.ToList() }; }

        public object Block(string user, string email, bool block)
        {
            lock (this)
            {
                if (block) _accounts[user].Blocked.Add(Norm(email));
                else _accounts[user].Blocked.Remove(Norm(email));
                return Ok(Norm(email));
            }
        }

        public object RemoveAllFriends(string user) { lock (this) _accounts[user].Friends.Clear(); return Ok(user); }

        /// <summary>A new registration id for the handle; older ids of the same handle are dropped.</summary>
        public object NewRegistration(string user, string handle)
        {
            lock (this)
            {
                foreach (var old in _registrations.Where(r => r.Value.Registration.Handle == handle).Select(r => r.Key).ToList()) _registrations.Remove(old);
                var id = Guid.NewGuid().ToString();
                _registrations[id] = (user, new DeviceRegistration { Handle = handle });
                return id;
            }
        }

        public int UpdateRegistration(string user, string id, DeviceRegistration registration)
        {
            lock (this)
            {
                if (!_registrations.ContainsKey(id)) return StatusCodes.Status410Gone;
                _registrations[id] = (user, registration);
                return StatusCodes.Status202Accepted;
            }
        }

        public bool Unregister(string id) { lock (this) return _registrations.Remove(id); }

        public Connection NewConnection(string user)
        {
            lock (this)
            {
                // Connections that stopped polling without an abort are dropped.
                foreach (var gone in _connections.Where(c => DateTime.UtcNow - c.Value.Seen > TimeSpan.FromSeconds(PollSeconds + 60)).Select(c => c.Key).ToList()) _connections.Remove(gone);
                var conn = new Connection { User = user };
                return _connections[conn.Token] = conn;
            }
        }

        public Connection FindConnection(HttpRequest r)
        {
            lock (this) return _connections.TryGetValue((string)r.Query["connectionToken"] ?? "", out var c) ? c : null;
        }

        public void Abort(string token)
        {
            lock (this)
                if (token != null && _connections.Remove(token, out var c)) c.Invoke(null);
        }
    }
}
