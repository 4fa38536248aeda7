/*
 * Tests ChatService against the shared test server and against fakes, and checks the labels
 * TimestampDroid builds for chat items. Each test that needs a ChatService builds it through
 * NewChat, which keeps it in the chat field so Dispose can stop it before deleting the temporary
 * database folder. The send test makes the first contact lookup return an unusable address, so the
 * first send fails and a later attempt succeeds. The receive test uses a real database and
 * triggers fetching by hand through the handler ChatService subscribes on the fake hub. Until
 * polls the background work these tests wait on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Models;
using Common.Services;
using Common.Services.Interfaces;
using CommonServiceLocator;
using GalleNix.Droid.Services;
using Tests.Fakes;
using Tests.Server;
using Xunit;
using Calls = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Tests.Jobs
{
    /// <summary>Issue 10's rules: ChatService's send queue and receive loop against the chat-server replacement, TimestampDroid's labels.</summary>
    public class Issue10Rules : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets two fresh accounts on the
        /// shared server.
        /// </summary>
        readonly string me = TestServer.NewEmail(), other = TestServer.NewEmail();
        readonly TestDatabase database = new TestDatabase();
        readonly MemoryStorage storage = new MemoryStorage();
        ChatService chat;

        /// <summary>
        /// Every AccountService in this class is built on this storage, which holds me under
        /// "username". The assert stops the test early if the shared server is not running.
        /// </summary>
        public Issue10Rules() { storage.Set("username", me); Assert.NotNull(TestServer.Shared); }

        public void Dispose()
        {
            // chat stays null in tests that never call NewChat, such as the timestamp test, hence
            // the null check; the service is stopped before its database folder is removed.
            chat?.StopService();
            Directory.Delete(database.DatabaseRoot, true);
        }

        ChatService NewChat(ICommunicationService server, ISQLiteService sqlite, IHubService hub)
        {
            // The profile fake answers GetMyProfileAsync with a contact named "Me".
            var profile = Fake<IProfileService>.Of(new Calls { { "GetMyProfileAsync", a => Task.FromResult(new Contact { Name = "Me" }) } });
            // The new service is also stored in chat, so Dispose stops it even if the test fails.
            return chat = new ChatService(profile, Fake<IFileService>.Of(new Calls()), Fake<IImageProvider>.Of(new Calls()), new MemoryTokenStorage(),
                server, sqlite, hub, new AccountService(null, storage), null);
        }

        static async Task Until(Func<Task<bool>> done)
        {
            // At most 100 checks with 100 ms pauses, so about ten seconds in all.
            for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
            // Checking once more turns a timeout into a failed assertion instead of a silent pass.
            Assert.True(await done());
        }

        [Fact]
        public async Task SendQueue_AFailedSendIsReportedAndRetried_ThenSent()
        {
            // Only the first GetContactById call returns "no-address", so the first send fails;
            // every later lookup returns the other account.
            var lookups = 0;
            var sqlite = Fake<ISQLiteService>.Of(new Calls
            {
                { "GetContactById", a => Task.FromResult(new Contact { Id = 1, Email = lookups++ == 0 ? "no-address" : other }) },
                { "InsertChatItem", a => { ((ChatItem)a[0]).Id = 5; return Task.FromResult(1); } },
                { "UpdateChatItem", a => Task.FromResult(1) },
                { "GetUnsentChatItems", a => Task.FromResult<IList<ChatItem>>(new List<ChatItem>()) },
                { "GetMyNotBlockedContacts", a => Task.FromResult<IList<Contact>>(new List<Contact>()) }
            });
            NewChat(await TestServer.SignUpAsync(me), sqlite, Fake<IHubService>.Of(new Calls()));
            var events = new List<(int Id, SendingStatus Status, long Stamp, string Guid)>();
            // The lock guards the list, because the event can be raised off the test's thread.
            chat.MessageStatusChanged += (id, status, stamp, guid) => { lock (events) events.Add((id, status, stamp, guid)); };
            chat.StartService();
            await chat.AddChatItemAsync(new Contact { Id = 1 }, "hello", me);
            await Until(() => Task.FromResult(events.Any(e => e.Status == SendingStatus.Sent)));

            // The failed attempt reports item 5 with stamp 0 and no server guid.
            Assert.Equal((5, SendingStatus.Failed, 0L, (string)null), events[0]);
            // Exactly two events come in: one failure, then one success.
            Assert.Equal(new[] { SendingStatus.Failed, SendingStatus.Sent }, events.Select(e => e.Status));
            var received = (CommunicationListMessage<ReceivedChatItemModel>)TestServer.Shared.Store.Messages(other, "");
            // The message reached the other account exactly once.
            Assert.Equal("hello", received.Item.Single().Message);
            // The Sent event carries the guid the server gave the stored message, and its stamp is
            // set.
            Assert.Equal(received.Item[0].Guid, events[1].Guid);
            Assert.True(events[1].Stamp > 0);
        }

        [Fact]
        public async Task Receive_StoresTheLastVersion_AndSkipsItemsItHasAlready()
        {
            var db = database.Open(new AccountService(null, storage));
            await db.InitializeDb();
            var server = await TestServer.SignUpAsync(me);
            var sender = await TestServer.SignUpAsync(other);
            var contact = new Contact { Email = other, Account = me };
            // contact.Id is read after this insert to count the stored chat items.
            await db.InsertContact(contact, me);
            var guids = new List<string>();
            foreach (var text in new[] { "one", "two" })
                guids.Add((await sender.SendMessageAsync(new SendChatItemModel { Guid = Guid.NewGuid().ToString(), ReceiverEmail = me, Message = text }, CancellationToken.None)).Item);
            Action newMessage = null;
            // The hub fake records the handler ChatService adds to NewMessageArrived, so the test
            // can raise it as if a push had come in.
            NewChat(server, db, Fake<IHubService>.Of(new Calls { { "add_NewMessageArrived", a => newMessage = (Action)a[0] } }));
            var arrived = new List<string>();
            chat.NewChatItemArrived += (item, path) => { lock (arrived) arrived.Add(item.Message); };
            chat.StartService();

            // newMessage is still null if ChatService never subscribed, so the test then fails
            // here.
            newMessage();
            await Until(async () => await db.GetLastMessageVersion() == guids[1]);
            Assert.Equal(new[] { "one", "two" }, arrived);

            // Overwrites the stored version and triggers again. The wait ends when the version is
            // back at the second guid, and the counts show items already stored were neither
            // announced nor stored twice.
            await db.UpdateMessageVersion("");
            newMessage();
            await Until(async () => await db.GetLastMessageVersion() == guids[1]);
            Assert.Equal(2, arrived.Count);
            Assert.Equal(2, (await db.GetChatItemsByContactId(contact.Id)).Count);
        }

        /// <summary>
        /// Acts both as the service locator and as IResources: every lookup returns this object,
        /// and GetString returns the key itself, so labels contain plain keys such as "Pending".
        /// </summary>
        class KeyResources : ServiceLocatorImplBase, IResources
        {
            public string GetString(string name) { return name; }
            public string GetFirstLanguage() { return "en"; }
            protected override object DoGetInstance(Type serviceType, string key) { return this; }
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) { return new object[0]; }
        }

        static string Label(ChatItem item)
        {
            // Wraps the item with "x" as the second argument and lets TimestampDroid fill in the
            // label text.
            var listItem = new ChatListItem(item, "x");
            new TimestampDroid().UpdateTimestamp(listItem);
            return listItem.Timestamp;
        }

        [Fact]
        public void Timestamp_PendingUntilTheServerTookIt_SentOrReceivedWithTime()
        {
            // The current locator is saved so the finally block can restore it for other tests; if
            // none was set, the restored provider returns null.
            var previous = ServiceLocator.IsLocationProviderSet ? ServiceLocator.Current : null;
            ServiceLocator.SetLocatorProvider(() => new KeyResources());
            try
            {
                // Both times are at 14:05, one day apart, so the expected labels show which of the
                // two stamps each case uses.
                DateTime today = DateTime.Today.AddHours(14).AddMinutes(5), yesterday = today.AddDays(-1);
                // An own item without a ServerGuid is labelled Pending, whatever its client time.
                Assert.Equal("Pending", Label(new ChatItem { CreatedByMe = true, ClientTimestamp = today.Ticks }));
                // Once the server has a guid, an own item shows "Sent" and the server time in
                // short time format; the client time is ignored.
                Assert.Equal("Sent " + today.ToString("t"), Label(new ChatItem { CreatedByMe = true, ServerGuid = "g", ServerTimestamp = today.Ticks, ClientTimestamp = yesterday.Ticks }));
                // A received item shows its client time in general date-and-time format, here
                // yesterday's, rather than the server time.
                Assert.Equal("Received " + yesterday.ToString("g"), Label(new ChatItem { ServerTimestamp = today.Ticks, ClientTimestamp = yesterday.Ticks }));
            }
            finally
            {
                ServiceLocator.SetLocatorProvider(() => previous);
            }
        }
    }
}
