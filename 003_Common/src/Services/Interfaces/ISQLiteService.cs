/*
 * Asynchronous contract for a local SQLite store of contacts and chat items, plus single stored
 * values for the last message version and the device id. Setup is split into InitializeDb and a
 * separate UpgradeDbV1 step.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services.Interfaces
{
    public interface ISQLiteService
    {
        Task InitializeDb();

        Task UpgradeDbV1();

        Task<int> UpdateContact(Contact contact);

        Task UpdateContactOrder(IList<ContactListItem> contacts);

        Task<int> InsertContact(Contact contact);

        /// <summary>
        /// Overload that also takes the current account's email; InsertChatItem has the same pair
        /// of overloads.
        /// </summary>
        Task<int> InsertContact(Contact contact, string currentAccountEmail);

        Task<int> DeleteContact(Contact contact);

        /// <summary>
        /// Takes an email and returns a bool, unlike DeleteContact and DeleteChatItem, which take
        /// an entity and return an int.
        /// </summary>
        Task<bool> DeleteMyAccountOldData(string email);

        Task<Contact> GetContactByEmail(string email);

        Task<Contact> GetContactById(int id);

        Task<IList<Contact>> GetMyContacts();

        Task<IList<Contact>> GetMyNotBlockedContacts();

        Task<int> UpdateChatItem(ChatItem chatItem);

        Task<int> InsertChatItem(ChatItem chatItem);

        Task<int> InsertChatItem(ChatItem chatItem, string currentAccountEmail);

        Task<int> DeleteChatItem(ChatItem chatItem);

        /// <summary>
        /// Checks existence by a string id, while GetChatItemById takes an int id.
        /// </summary>
        Task<bool> ChatItemExists(string chatItemId);

        Task<IList<ChatItem>> GetChatItemsByContactId(int id);

        Task<IList<ChatItem>> GetAllReceivedChatItems();

        Task<IList<ChatItem>> GetMyUnreadedChatItems();

        Task<IList<ChatItem>> GetUnsentChatItems();

        Task<ChatItem> GetChatItemById(int chatItemId);

        // DataVersionV1

        Task<string> GetLastMessageVersion();

        /// <summary>
        /// The version and the device id are kept as strings, and their update methods report the
        /// outcome as a bool.
        /// </summary>
        Task<bool> UpdateMessageVersion(string version);

        // DeviceIdV1

        Task<bool> UpdateDeviceId(string deviceId);

        Task<string> GetDeviceId();
    }
}
