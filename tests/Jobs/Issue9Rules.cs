/*
 * Runs ChatService and BlockedContactsService against a real local database opened through
 * TestDatabase, with the shared test server behind them. Each test gets its own user address,
 * database and memory storage, and the database is created in the constructor and deleted in
 * Dispose. Stored seeds local contacts, which the tests then match against phone-book input or the
 * server's blocked list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Models;
using Common.Services;
using Common.Services.Interfaces;
using Tests.Fakes;
using Tests.Server;
using Xunit;
using Calls = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Tests.Jobs
{
    /// <summary>Issue 9's rules: ChatService.AddContactsAsync, BlockedContactsService's server list and its local fallback.
    /// (CustomFilter's matching needs the app's locator: it is tested through the device in Issue9Jobs.Job4.)</summary>
    public class Issue9Rules : IDisposable
    {
        readonly string me = TestServer.NewEmail();
        readonly TestDatabase database = new TestDatabase();
        readonly MemoryStorage storage = new MemoryStorage();
        readonly SQliteService db;

        /// <summary>
        /// The constructor cannot await, so InitializeDb is waited on. The username is stored first
        /// because the AccountService passed to Open reads it from that storage.
        /// </summary>
        public Issue9Rules()
        {
            Assert.NotNull(TestServer.Shared);
            storage.Set("username", me);
            db = database.Open(new AccountService(null, storage));
            db.InitializeDb().Wait();
        }

        /// <summary>
        /// Deletes the whole database folder recursively so no files are left between tests.
        /// </summary>
        public void Dispose() { Directory.Delete(database.DatabaseRoot, true); }

        /// <summary>
        /// Every seeded contact is named "Stored" and belongs to this user. Later checks use that
        /// name to tell kept local records from new ones.
        /// </summary>
        async Task Stored(string email, bool blocked = false) { await db.InsertContact(new Contact { Email = email, Name = "Stored", Account = me, IsBlocked = blocked }, me); }

        [Fact]
        public async Task AddContacts_SkipsAKnownEmail_ListsABlockedOne_AddsANewOneByItsFirstEmailLowerCased()
        {
            await Stored("known@x.test");
            await Stored("blocked@x.test", true);
            var chat = new ChatService(Fake<IProfileService>.Of(new Calls()), Fake<IFileService>.Of(new Calls()), Fake<IImageProvider>.Of(new Calls()),
                new MemoryTokenStorage(), Fake<ICommunicationService>.Of(new Calls()), db, Fake<IHubService>.Of(new Calls()), new AccountService(null, storage), null);

            var listed = await chat.AddContactsAsync(new List<DeviceContact>
            {
                new DeviceContact { FirstName = "Known", Emails = new[] { " Known@X.test " } },
                new DeviceContact { FirstName = "Blocked", Emails = new[] { "blocked@x.test" } },
                new DeviceContact { DisplayName = "New One", Emails = new[] { "New@X.test", "second@x.test" } }
            }, me);

            Assert.Equal(new[] { "blocked@x.test", "new@x.test" }, listed.Select(c => c.Email));
            Assert.Equal("New One", listed[1].Name);
            var stored = await db.GetMyContacts();
            // Three rows: the two seeded ones plus the new one. The known contact keeps its stored
            // name.
            Assert.Equal(3, stored.Count);
            Assert.Equal("Stored", stored.Single(c => c.Email == "known@x.test").Name);
        }

        [Fact]
        public async Task Blocked_ServerListWins_LocalFlagsWhenTheServerCannotBeReached()
        {
            await Stored("local@x.test", true);
            await Stored("dora@x.test");
            var server = await TestServer.SignUpAsync(me);
            var blocked = new BlockedContactsService(server, Fake<IFileService>.Of(new Calls()), db);
            Assert.True(await blocked.BlockContactAsync("dora@x.test"));
            // The stranger is blocked on the server only, with no local contact, so it can come
            // only from the server's list.
            Assert.True((await server.BlockContactAsync(new MyInfoCommunicationModel { Email = "stranger@x.test" })).Success);

            var listed = await blocked.GetBlockedContactsAsync();
            // Sorted because the order of the server's list is not relied on. Dora's name comes
            // from the local record.
            Assert.Equal(new[] { "dora@x.test", "stranger@x.test" }, listed.Select(c => c.Email).OrderBy(e => e));
            Assert.Equal("Stored", listed.Single(c => c.Email == "dora@x.test").Name);

            var address = ClientServerCommon.Settings.ServerAddress;
            // Points the client at a local address the test treats as unreachable. The finally
            // block restores the address so later tests reach the server again.
            ClientServerCommon.Settings.ServerAddress = "http://127.0.0.1:9/";
            try
            {
                listed = await blocked.GetBlockedContactsAsync();
            }
            finally
            {
                ClientServerCommon.Settings.ServerAddress = address;
            }
            // local@x.test's flag was cleared when the server's list left it out.
            Assert.Equal(new[] { "dora@x.test" }, listed.Select(c => c.Email));
        }
    }
}
