/*
 * Exercises SQliteService against a real database that TestDatabase opens for each test instance
 * and Dispose removes with its root folder. The constructor stores the signed-in username in
 * MemoryStorage, opens the database through an AccountService over that storage, and blocks until
 * InitializeDb finishes, so every test starts on freshly initialised tables. Queries such as
 * GetAllContacts and GetUnsentChatItems follow the stored username, which one test switches to
 * read another account's rows. AddContact builds and inserts a contact and returns the same
 * instance, so the Id set by the insert can be checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Models;
using Common.Services;
using Tests.Fakes;
using Xunit;

namespace Tests.Rules
{
    public class SQliteServiceTests : System.IDisposable
    {
        /// <summary>
        /// Username treated as the signed-in account for every query.
        /// </summary>
        private const string Me = "me@example.com";
        private readonly TestDatabase _database = new TestDatabase();
        private readonly MemoryStorage _storage = new MemoryStorage();
        private readonly SQliteService _db;

        public SQliteServiceTests()
        {
            _storage.Set("username", Me);
            // AccountService gets a null first argument and the shared storage, so a later change
            // to _storage's username changes which account the queries see.
            _db = _database.Open(new AccountService(null, _storage));
            // Constructors cannot await, so Wait blocks until the tables are ready before any test
            // body runs.
            _db.InitializeDb().Wait();
        }

        public void Dispose()
        {
            // The recursive delete removes the database and everything else under its root, so no
            // test sees another's rows.
            Directory.Delete(_database.DatabaseRoot, true);
        }

        private async Task<Contact> AddContact(string email, int orderIndex = 0, string account = Me)
        {
            // Account is set on the contact and also passed to InsertContact.
            var contact = new Contact { Email = email, Account = account, OrderIndex = orderIndex };
            await _db.InsertContact(contact, account);
            return contact;
        }

        [Fact]
        public async Task OneContactPerEmailPerAccount()
        {
            // The first row in a fresh table gets Id 1; a second insert of the same email for the
            // same account returns 0 and leaves its Id at 0, while another account may hold the
            // same email, and GetAllContacts still lists one because it shows only Me's contacts.
            Assert.Equal(1, (await AddContact("a@example.com")).Id);
            var twice = new Contact { Email = "a@example.com", Account = Me };
            Assert.Equal(0, await _db.InsertContact(twice, Me));
            Assert.Equal(0, twice.Id);
            Assert.NotEqual(0, (await AddContact("a@example.com", 0, "other@example.com")).Id);
            Assert.Single(await _db.GetAllContacts());
        }

        [Fact]
        public async Task MyContactsLeaveOutTheOwnContactAndFollowTheOrderIndex()
        {
            // The own contact and another account's contact are inserted only to prove
            // GetMyContacts drops them; the rest come back by OrderIndex ascending: b (0), c (1),
            // a (2).
            await AddContact(Me);
            var a = await AddContact("a@example.com", 2);
            var b = await AddContact("b@example.com", 0);
            var c = await AddContact("c@example.com", 1);
            await AddContact("x@example.com", 0, "other@example.com");
            Assert.Equal(new[] { "b", "c", "a" }, (await _db.GetMyContacts()).Select(x => x.Email.Substring(0, 1)));

            // Each listed contact gets its position in the list as OrderIndex.
            await _db.UpdateContactOrder(new List<ContactListItem> { new ContactListItem(c), new ContactListItem(a), new ContactListItem(b) });
            var ordered = await _db.GetMyContacts();
            // The old indexes 1, 2 and 0 are overwritten, so reading back follows the new list
            // order.
            Assert.Equal(new[] { "c", "a", "b" }, ordered.Select(x => x.Email.Substring(0, 1)));
            Assert.Equal(new[] { 0, 1, 2 }, ordered.Select(x => x.OrderIndex));
        }

        [Fact]
        public async Task OneChatItemPerServerGuidPerAccount()
        {
            // InsertChatItem returns 1 for an inserted row and 0 when the account already has that
            // ServerGuid; another account may reuse it.
            Assert.Equal(1, await _db.InsertChatItem(new ChatItem { ServerGuid = "g1", Account = Me }, Me));
            Assert.Equal(0, await _db.InsertChatItem(new ChatItem { ServerGuid = "g1", Account = Me }, Me));
            Assert.Equal(1, await _db.InsertChatItem(new ChatItem { ServerGuid = "g1", Account = "other@example.com" }, "other@example.com"));
            Assert.True(await _db.ChatItemExists("g1"));
            Assert.False(await _db.ChatItemExists("g2"));
        }

        [Fact]
        public async Task UnsentItemsComeOldestFirst()
        {
            // Without a ServerGuid these items count as unsent; the sent one is left out even
            // though its timestamp 5 is the oldest.
            foreach (var timestamp in new long[] { 30, 10, 20 })
            {
                await _db.InsertChatItem(new ChatItem { Account = Me, ClientTimestamp = timestamp });
            }
            await _db.InsertChatItem(new ChatItem { Account = Me, ClientTimestamp = 5, ServerGuid = "sent" });
            // Items inserted as 30, 10, 20 must come back sorted ascending as 10, 20, 30.
            Assert.Equal(new long[] { 10, 20, 30 }, (await _db.GetUnsentChatItems()).Select(i => i.ClientTimestamp));
        }

        [Fact]
        public async Task MessageVersionAndDeviceIdRoundTrip()
        {
            // Both values read as empty before any write, and after two version updates the later
            // one is read back.
            Assert.Equal(string.Empty, await _db.GetLastMessageVersion());
            Assert.Equal(string.Empty, await _db.GetDeviceId());
            await _db.UpdateMessageVersion("v1");
            await _db.UpdateMessageVersion("v2");
            await _db.UpdateDeviceId("device-1");
            Assert.Equal("v2", await _db.GetLastMessageVersion());
            Assert.Equal("device-1", await _db.GetDeviceId());
        }

        [Fact]
        public async Task DeleteMyAccountOldDataNeedsTheOwnContactAndKeepsOtherAccounts()
        {
            // Without a contact for Me itself, DeleteMyAccountOldData returns false and Me's
            // contact survives.
            var a = await AddContact("a@example.com");
            await _db.InsertChatItem(new ChatItem { Account = Me, ContactId = a.Id });
            await _db.UpdateMessageVersion("v1");
            Assert.False(await _db.DeleteMyAccountOldData(Me));
            Assert.Single(await _db.GetAllContacts());

            // With the own contact present the call succeeds and clears Me's contacts, chat items
            // and message version, while the other account's contact and unsent item remain.
            await AddContact(Me);
            await AddContact("a@example.com", 0, "other@example.com");
            await _db.InsertChatItem(new ChatItem { Account = "other@example.com" });
            Assert.True(await _db.DeleteMyAccountOldData(Me));
            Assert.Empty(await _db.GetAllContacts());
            Assert.Empty(await _db.GetChatItemsByContactId(a.Id));
            Assert.Equal(string.Empty, await _db.GetLastMessageVersion());
            // Switching the stored username makes the same queries return the other account's
            // rows.
            _storage.Set("username", "other@example.com");
            Assert.Single(await _db.GetAllContacts());
            Assert.Single(await _db.GetUnsentChatItems());
        }
    }
}
