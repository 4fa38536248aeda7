/*
 * Stores contacts, chat items and two named settings for the app in one SQLite file, and most
 * reads and all deletes go through an async connection that wraps a single locked connection. The
 * constructor gets the database folder from the service locator, builds the locked connection and
 * then wraps it, so both fields share one underlying connection. InitializeDb, or UpgradeDbV1 for
 * an existing file, must run before queries touch the tables. Most reads filter rows by the
 * current account's Username, so several accounts can share one file. The two insert-if-absent
 * overloads take the lock directly so that their check and insert happen as one step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Services.Interfaces;
using CommonServiceLocator;
using System.IO;
using SQLite.Net;
using Common.Models;
using SQLite.Net.Async;

namespace Common.Services
{
    public class SQliteService : ISQLiteService
    {
        private readonly IAccountService _accountService;
        private readonly SQLite.Net.Interop.ISQLitePlatform _platform;
        private const string _databaseName = "Norririx.db";
        private string _databasePath;
        /// <summary>
        /// Async facade whose factory always returns _connectionWithLock, so async calls and the
        /// locked overloads use the same connection.
        /// </summary>
        private readonly SQLiteAsyncConnection _connection;
        private readonly SQLiteConnectionWithLock _connectionWithLock;

        public SQliteService(SQLite.Net.Interop.ISQLitePlatform platform, IAccountService accountService)
        {
            _platform = platform;
            _accountService = accountService;
            // An IDatabaseRoot must already be registered with the service locator, or
            // construction fails here.
            _databasePath = Path.Combine(ServiceLocator.Current.GetInstance<IDatabaseRoot>().DatabaseRoot, _databaseName);

            // Built first so the field is set before the factory in GetConnection can read it.
            _connectionWithLock = GetConnectionWithLock();
            _connection = GetConnection();
        }

        private SQLiteConnectionWithLock GetConnectionWithLock()
        {
            // The true argument makes the library store DateTime values as ticks.
            return new SQLiteConnectionWithLock(_platform, new SQLiteConnectionString(_databasePath, true));
        }

        private SQLiteAsyncConnection GetConnection()
        {
            return new SQLiteAsyncConnection(() => _connectionWithLock);
        }

        /// <summary>
        /// Creates each table if it does not exist yet; the three calls do not depend on each
        /// other's order.
        /// </summary>
        public async Task InitializeDb()
        {
            await _connection.CreateTableAsync<Contact>();
            await _connection.CreateTableAsync<ChatItem>();
            await _connection.CreateTableAsync<Setting>();
        }

        /// <summary>
        /// Adds the Setting table to a database created without it; any exception is swallowed so
        /// the upgrade cannot break startup.
        /// </summary>
        public async Task UpgradeDbV1()
        {
            try
            {
                await _connection.CreateTableAsync<Setting>();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Matches the row by primary key and returns the number of rows changed.
        /// </summary>
        public async Task<int> UpdateContact(Contact contact)
        {
            return await _connection.UpdateAsync(contact).ConfigureAwait(false);
        }

        public async Task<int> InsertContact(Contact contact)
        {
            return await _connection.InsertAsync(contact).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on a background task while holding the connection lock, so no other write can slip
        /// in between the lookup and the insert. Returns 1 when inserted and 0 when a contact with
        /// the same Email already exists under currentAccountEmail. Email is compared exactly as
        /// passed, without the lowercasing done in GetContactByEmail.
        /// </summary>
        public async Task<int> InsertContact(Contact contact, string currentAccountEmail)
        {
            // Because the method is async, this exception reaches the caller as a faulted task,
            // not as a direct throw.
            if (contact == null) throw new ArgumentNullException("contact");
            return await Task.Factory.StartNew(() =>
            {
                using (_connectionWithLock.Lock())
                {
                    var result =
                        _connectionWithLock.Table<Contact>()
                                           .Where(c => c.Email == contact.Email && c.Account == currentAccountEmail)
                                           .FirstOrDefault();
                    int savedRows = 0;
                    if (result == null)
                    {
                        savedRows = _connectionWithLock.Insert(contact);
                    }
                    return savedRows;
                }
            }).ConfigureAwait(false);
        }

        public async Task<int> DeleteContact(Contact contact)
        {
            return await _connection.DeleteAsync(contact).ConfigureAwait(false);
        }

        /// <summary>
        /// Only returns the contact if it belongs to the current account, so an Id owned by another
        /// account gives null.
        /// </summary>
        public async Task<Contact> GetContactById(int id)
        {
            var myAccount = _accountService.GetCurrentAccount();
            var item = await _connection.Table<Contact>().FirstOrDefaultAsync(c => c.Account == myAccount.Username && c.Id == id).ConfigureAwait(false);
            return item;
        }

        public async Task<Contact> GetContactByEmail(string email)
        {
            var myAccount = _accountService.GetCurrentAccount();
            email = email.ToLowerInvariant();
            var item = await _connection.Table<Contact>().FirstOrDefaultAsync(c => c.Email == email && c.Account == myAccount.Username).ConfigureAwait(false);
            return item;
        }

        /// <summary>
        /// Treats the account's own contact row, where both Email and Account equal email, as the
        /// sign that old data exists, and returns false without deleting anything when that row is
        /// absent.
        /// </summary>
        public async Task<bool> DeleteMyAccountOldData(string email)
        {
            try
            {
                var ownContact = await _connection.Table<Contact>().FirstOrDefaultAsync(c => c.Email == email && c.Account == email).ConfigureAwait(false);
                if (ownContact == null)
                {
                    return false;
                }

                // Chat items are deleted before contacts, one row at a time; if a step throws
                // partway, the rows already deleted stay gone and the method returns false.
                var itemsToDelete = await _connection.Table<ChatItem>().Where(c => c.Account == email).ToListAsync().ConfigureAwait(false);
                foreach (var chatItem in itemsToDelete)
                {
                    await _connection.DeleteAsync(chatItem).ConfigureAwait(false);
                }
                
                var contactsToDelete = await _connection.Table<Contact>().Where(c => c.Account == email).ToListAsync().ConfigureAwait(false);
                foreach (var contact in contactsToDelete)
                {
                    await _connection.DeleteAsync(contact).ConfigureAwait(false);
                }

                // Resets the stored version to empty, the same value GetLastMessageVersion returns
                // when no row exists.
                await UpdateMessageVersion(string.Empty);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<IList<Contact>> GetAllContacts()
        {
            var myAccount = _accountService.GetCurrentAccount();
            var items = await _connection.Table<Contact>().Where(c => c.Account == myAccount.Username).ToListAsync().ConfigureAwait(false);
            return items;
        }

        /// <summary>
        /// Leaves out the account's own contact, whose Email equals the Username, and sorts by
        /// OrderIndex with ties going to the higher Id first: two contacts with OrderIndex 0 and
        /// Ids 3 and 5 come out as 5, then 3.
        /// </summary>
        public async Task<IList<Contact>> GetMyContacts()
        {
            var myAccount = _accountService.GetCurrentAccount();
            var items = await _connection.Table<Contact>().Where(t => t.Account == myAccount.Username && t.Email != myAccount.Username).OrderBy(a => a.OrderIndex).ThenByDescending(c=>c.Id).ToListAsync().ConfigureAwait(false);
            return items;
        }

        /// <summary>
        /// Unlike GetMyContacts, this query applies no ordering.
        /// </summary>
        public async Task<IList<Contact>> GetMyNotBlockedContacts()
        {
            var myAccount = _accountService.GetCurrentAccount();
            var items = await _connection.Table<Contact>().Where(t => t.Account == myAccount.Username && t.Email != myAccount.Username && t.IsBlocked == false).ToListAsync().ConfigureAwait(false);
            return items;
        }

        public async Task<int> UpdateChatItem(ChatItem chatItem)
        {
            return await _connection.UpdateAsync(chatItem).ConfigureAwait(false);
        }

        public async Task<int> InsertChatItem(ChatItem chatItem)
        {
            return await _connection.InsertAsync(chatItem).ConfigureAwait(false);
        }

        /// <summary>
        /// Same locked check-then-insert as the contact overload, with ServerGuid as the duplicate
        /// key: returns 1 when inserted and 0 when that GUID already exists for the account.
        /// </summary>
        public async Task<int> InsertChatItem(ChatItem chatItem, string currentAccountEmail)
        {
            if (chatItem == null) throw new ArgumentNullException("chatItem");
            return await Task.Factory.StartNew(() =>
            {
                using (_connectionWithLock.Lock())
                {
                    var result =
                        _connectionWithLock.Table<ChatItem>()
                                           .Where(i => i.ServerGuid == chatItem.ServerGuid && i.Account == currentAccountEmail)
                                           .FirstOrDefault();
                    int savedRows = 0;
                    if (result == null)
                    {
                        savedRows = _connectionWithLock.Insert(chatItem);
                    }
                    return savedRows;
                }
            }).ConfigureAwait(false);
        }

        public async Task<int> DeleteChatItem(ChatItem chatItem)
        {
            return await _connection.DeleteAsync(chatItem).ConfigureAwait(false);
        }

        /// <summary>
        /// Looks up by the server-assigned GUID string, not by the local integer Id.
        /// </summary>
        public async Task<bool> ChatItemExists(string chatItemId)
        {
            var myAccount = _accountService.GetCurrentAccount();
            var chatItem = await _connection.Table<ChatItem>().FirstOrDefaultAsync(i => i.ServerGuid == chatItemId && i.Account == myAccount.Username).ConfigureAwait(false);
            return chatItem != null;
        }

        public async Task<IList<ChatItem>> GetChatItemsByContactId(int id)
        {
            var myAccount = _accountService.GetCurrentAccount();
            // Newest first by ClientTimestamp.
            var items = await _connection.Table<ChatItem>().Where(item => item.ContactId == id && item.Account == myAccount.Username).OrderByDescending(i => i.ClientTimestamp).ToListAsync().ConfigureAwait(false);
            return items;
        }

        public async Task<ChatItem> GetChatItemById(int chatItemId)
        {
            var myAccount = _accountService.GetCurrentAccount();
            var item = await _connection.Table<ChatItem>().Where(i => i.Id == chatItemId && i.Account == myAccount.Username).FirstOrDefaultAsync().ConfigureAwait(false);
            return item;
        }

        public async Task<IList<ChatItem>> GetAllReceivedChatItems()
        {
            var myAccount = _accountService.GetCurrentAccount();
            var items = await _connection.Table<ChatItem>().Where(item => item.CreatedByMe == false && item.Account == myAccount.Username).OrderByDescending(i => i.ClientTimestamp).ToListAsync().ConfigureAwait(false);
            return items;
        }

        public async Task<IList<ChatItem>> GetMyUnreadedChatItems()
        {
            var myAccount = _accountService.GetCurrentAccount();
            var items = await _connection.Table<ChatItem>().Where(item => item.NotReaded && item.Account == myAccount.Username).OrderByDescending(i => i.ClientTimestamp).ToListAsync().ConfigureAwait(false);
            return items;
        }

        /// <summary>
        /// Not filtered by account, so it returns unsent items for every account in the file; a
        /// null ServerGuid marks an item as unsent, and the oldest come first.
        /// </summary>
        public async Task<IList<ChatItem>> GetUnsentChatItems()
        {
            var items = await _connection.Table<ChatItem>().Where(c => c.ServerGuid == null).OrderBy(c => c.ClientTimestamp).ToListAsync().ConfigureAwait(false);
            return items;
        }

        /// <summary>
        /// Each contact's position in the passed list becomes its OrderIndex, and only changed
        /// contacts are written, in one batch. For the list [Id 7, Id 2], contact 7 gets 0 and
        /// contact 2 gets 1; if contact 2 already had 1, only contact 7 is updated. Contacts
        /// missing from the list keep their old index, and if the list holds no changes nothing is
        /// written.
        /// </summary>
        public async Task UpdateContactOrder(IList<ContactListItem> contacts)
        {
            var myContacts = await GetMyContacts();
            var contactsToUpdate = new List<Contact>();
            foreach (var contact in myContacts)
            {
                var contactListItem = contacts.FirstOrDefault(a => a.Id == contact.Id);
                if (contactListItem != null)
                {
                    // IndexOf finds the same element that FirstOrDefault returned, so if an Id
                    // appears twice its first position wins.
                    var index = contacts.IndexOf(contactListItem);
                    if (contact.OrderIndex != index)
                    {
                        contact.OrderIndex = index;
                        contactsToUpdate.Add(contact);
                    }
                }
            }

            if (contactsToUpdate.Any())
            {
                await _connection.UpdateAllAsync(contactsToUpdate);
            }
        }

        public async Task<string> GetLastMessageVersion()
        {
            // The "version" row holds the last message version; if the row is missing, the result
            // is an empty string, not null.
            var item = await _connection.Table<Setting>().Where(a => a.Name == "version").FirstOrDefaultAsync().ConfigureAwait(false);
            return item != null ? item.Value : string.Empty;
        }

        public async Task<bool> UpdateMessageVersion(string version)
        {
            var item = new Setting { Value = version, Name = "version" };
            // Returns true when the library reports a non-zero row count for the insert or
            // replace.
            var result = await _connection.InsertOrReplaceAsync(item).ConfigureAwait(false);
            return result != 0;
        }

        public async Task<string> GetDeviceId()
        {
            // Reads the "DeviceId" setting in the same way as the version, giving an empty string
            // when the row is absent.
            var item = await _connection.Table<Setting>().Where(a => a.Name == "DeviceId").FirstOrDefaultAsync().ConfigureAwait(false);
            return item != null ? item.Value : string.Empty;
        }

        public async Task<bool> UpdateDeviceId(string deviceId)
        {
            // Writes the "DeviceId" row in the same way as UpdateMessageVersion writes "version".
            var item = new Setting { Value = deviceId, Name = "DeviceId" };
            var result = await _connection.InsertOrReplaceAsync(item).ConfigureAwait(false);
            return result != 0;
        }
    }
}
