/*
 * Covers the rules behind blocking, ChatService's send queue, its receive loop and own-profile
 * refresh, and the profile screen's load. NewChat builds a ChatService on fakes whose hub
 * registrations are captured, so a test fires new-message and hub-connected events itself. Sends
 * go to the shared test server and are read back from its store as messages for the other address.
 * Fetching counts GetMessagesAsync calls so a test can see whether the receive loop tried again.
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
using Common.ViewModel;
using CommonServiceLocator;
using Tests.Fakes;
using Tests.Server;
using Xunit;
using Calls = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Tests.Rules
{
    /// <summary>Issue 17's rules: blocking, ChatService's send queue, receive loop and own-profile refresh, the profile screen's load.</summary>
    public class Issue17Rules : IDisposable
    {
        readonly string me = TestServer.NewEmail(), other = TestServer.NewEmail();
        readonly MemoryStorage storage = new MemoryStorage();
        /// <summary>
        /// Call table for the hub fake. The constructor adds entries that capture the handlers
        /// ChatService registers.
        /// </summary>
        readonly Calls hub = new Calls();
        ChatService chat;
        Action newMessage, hubConnected;
        /// <summary>
        /// Number of GetMessagesAsync calls made on a Fetching server.
        /// </summary>
        int fetches;

        public Issue17Rules()
        {
            storage.Set("username", me);
            Assert.NotNull(TestServer.Shared);
            hub["add_NewMessageArrived"] = a => newMessage = (Action)a[0];
            hub["add_HubConnected"] = a => hubConnected = (Action)a[0];
        }

        /// <summary>
        /// Stops the service only if a test created one.
        /// </summary>
        public void Dispose() { chat?.StopService(); }

        ChatService NewChat(ICommunicationService server, Calls sqlite, IFileService files = null)
        {
            sqlite["GetContactById"] = a => Task.FromResult(new Contact { Id = 1, Email = other });
            sqlite["GetMyNotBlockedContacts"] = a => Task.FromResult<IList<Contact>>(new List<Contact>());
            // TryAdd keeps a GetUnsentChatItems entry the test supplied. Otherwise the send queue
            // starts empty.
            sqlite.TryAdd("GetUnsentChatItems", a => Task.FromResult<IList<ChatItem>>(new List<ChatItem>()));
            var profile = Fake<IProfileService>.Of(new Calls { { "GetMyProfileAsync", a => Task.FromResult(new Contact { Name = "Me", Email = me }) } });
            return chat = new ChatService(profile, files ?? Fake<IFileService>.Of(new Calls()), Fake<IImageProvider>.Of(new Calls()), new MemoryTokenStorage(),
                server, Fake<ISQLiteService>.Of(sqlite), Fake<IHubService>.Of(hub), new AccountService(null, storage), null);
        }

        /// <summary>A server whose first message batch is batch(), the later ones empty.</summary>
        ICommunicationService Fetching(Func<CommunicationListMessage<ReceivedChatItemModel>> batch)
        {
            // The prefix increment makes the first call return batch() and every later call an
            // empty successful list.
            return Fake<ICommunicationService>.Of(new Calls { { "GetMessagesAsync", a => Task.FromResult(++fetches > 1
                ? new CommunicationListMessage<ReceivedChatItemModel> { Success = true, Item = new List<ReceivedChatItemModel>() } : batch()) } });
        }

        async Task<ReceivedChatItemModel> SentToOther()
        {
            var items = new List<ReceivedChatItemModel>();
            // Polls the store up to 100 times at 100 ms. Single then requires exactly one message
            // for the other address.
            for (var i = 0; i < 100 && !items.Any(); i++, await Task.Delay(100))
                items = ((CommunicationListMessage<ReceivedChatItemModel>)TestServer.Shared.Store.Messages(other, "")).Item;
            return items.Single();
        }

        [Fact]
        public async Task Block_AnAddressWithNoLocalContact_ReturnsTheServersYes()
        {
            var server = Fake<ICommunicationService>.Of(new Calls { { "BlockContactAsync", a => Task.FromResult(new CommunicationMessage<string> { Success = true }) } });
            var blocked = new BlockedContactsService(server, Fake<IFileService>.Of(new Calls()), Fake<ISQLiteService>.Of(new Calls()));
            Assert.True(await blocked.BlockContactAsync("stranger@x.test"));
        }

        [Fact]
        public async Task Send_LongTextWithLineBreaks_ShorterThan1024OnceJoined_GoesOut()
        {
            // 200 lines of "line\r\n" are 1,200 characters. With "\n" breaks they are 1,000, under
            // 1,024, and that is the text expected to arrive.
            var text = string.Concat(Enumerable.Repeat("line\r\n", 200));
            NewChat(await TestServer.SignUpAsync(me), new Calls()).StartService();
            await chat.AddChatItemAsync(new Contact { Id = 1 }, text, me);
            Assert.Equal(text.Replace("\r\n", "\n"), (await SentToOther()).Message);
        }

        [Fact]
        public async Task Send_QueuedPictureWithUnreadableThumbnail_GoesOutAsTheErrorText()
        {
            // A queued picture whose image name has no file behind it in the empty file fake.
            var picture = new ChatItem { Id = 7, ContactId = 1, Guid = Guid.NewGuid().ToString(), ChatItemType = (int)MessageType.Picture, ImageName = "gone" };
            NewChat(await TestServer.SignUpAsync(me), new Calls { { "GetUnsentChatItems", a => Task.FromResult<IList<ChatItem>>(new List<ChatItem> { picture }) } }).StartService();
            var sent = await SentToOther();
            Assert.Equal((int)MessageType.Text, sent.ItemType);
            Assert.Equal("ERROR", sent.Message);
        }

        [Fact]
        public async Task ProfileScreen_LoadsWhenNoProfileIsStored()
        {
            var profile = new ProfileViewModel(Fake<IProfileService>.Of(new Calls()), Fake<IFileService>.Of(new Calls()));
            await profile.LoadAsync();
            // With fakes that return nothing, loading ends and WorkingOnIt goes back to false.
            Assert.False(profile.WorkingOnIt);
        }

        [Fact]
        public async Task Receive_AFailureWithNoListener_EndsTheRun()
        {
            NewChat(Fetching(() => new CommunicationListMessage<ReceivedChatItemModel> { Error = CommunicationError.ConnectionError }), new Calls());
            newMessage();
            // One second is long enough for a retry that would raise fetches above one.
            await Task.Delay(1000);
            Assert.Equal(1, fetches);
        }

        [Fact]
        public async Task Receive_AnErrorStoringTheBatch_EndsTheRun()
        {
            var batch = new List<ReceivedChatItemModel> { new ReceivedChatItemModel { Guid = "g1", SenderEmail = other, Message = "hi" } };
            NewChat(Fetching(() => new CommunicationListMessage<ReceivedChatItemModel> { Success = true, Item = batch }),
                new Calls { { "GetMyContacts", a => { throw new IOException("disk full"); } } });
            newMessage();
            await Task.Delay(1000);
            Assert.Equal(1, fetches);
        }

        class Settings : ServiceLocatorImplBase
        {
            /// <summary>
            /// Returns a fresh empty settings fake for every request and nothing for all-instances
            /// requests.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) { return Fake<ISettingsService>.Of(new Calls()); }
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) { return new object[0]; }
        }

        [Fact]
        public async Task Receive_APictureWithoutThumbnailBytes_IsStored()
        {
            var folder = new PCLStorage.FileSystem(Directory.CreateTempSubdirectory("thumbs").FullName).LocalStorage;
            // Files are created in a temporary folder, replacing any existing file of the same
            // name.
            var files = Fake<IFileService>.Of(new Calls { { "CreateFileAsync", a => folder.CreateFileAsync((string)a[1], PCLStorage.CreationCollisionOption.ReplaceExisting) } });
            var stored = new List<ChatItem>();
            var sqlite = new Calls
            {
                { "GetMyContacts", a => Task.FromResult<IList<Contact>>(new List<Contact> { new Contact { Id = 1, Email = other, Account = me } }) },
                { "InsertChatItem", a => { lock (stored) stored.Add((ChatItem)a[0]); return Task.FromResult(1); } }
            };
            var server = await TestServer.SignUpAsync(me);
            var picture = new SendChatItemModel { Guid = Guid.NewGuid().ToString(), ReceiverEmail = me, ItemType = (int)MessageType.Picture };
            // The other user sends this user a picture with no thumbnail bytes. The server's
            // returned guid is what the stored item must carry.
            var guid = (await (await TestServer.SignUpAsync(other)).SendMessageAsync(picture, CancellationToken.None)).Item;
            NewChat(server, sqlite, files).StartService();
            var previous = ServiceLocator.IsLocationProviderSet ? ServiceLocator.Current : null;
            // Swaps in the settings locator for the receive and restores the previous provider in
            // finally.
            ServiceLocator.SetLocatorProvider(() => new Settings());
            try
            {
                newMessage();
                for (var i = 0; i < 50 && !stored.Any(); i++) await Task.Delay(100);
            }
            finally
            {
                ServiceLocator.SetLocatorProvider(() => previous);
            }
            Assert.Equal(guid, stored.First().ServerGuid);
        }

        [Fact]
        public async Task OwnProfileRefresh_AfterAThrowingCall_WaitsBeforeTheNextTry()
        {
            var tries = 0;
            var server = Fake<ICommunicationService>.Of(new Calls
            {
                { "GetMessagesAsync", a => Task.FromResult(new CommunicationListMessage<ReceivedChatItemModel> { Success = true, Item = new List<ReceivedChatItemModel>() }) },
                { "GetProfileTimestampAsync", a => ++tries > 1 ? Task.FromResult(new CommunicationMessage<long>()) : throw new IOException("no answer") }
            });
            NewChat(server, new Calls());
            hubConnected();
            await Task.Delay(1000);
            // The first profile-timestamp call throws, and within one second no second call is
            // made.
            Assert.Equal(1, tries);
        }
    }
}
