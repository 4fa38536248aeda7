/*
 * Local chat storage and sync: contacts, conversation items and their sending state, with events
 * for arrivals, status changes, contact updates, failures and the unsent queue. ChatViewModel
 * subscribes to the events in its constructor and replays them through IDispatcherHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.Models;
using PCLStorage;

namespace Common.Services.Interfaces
{
    public interface IChatService
    {
        event Action<CommunicationError> CommunicationFailed;

        event Action<IList<ContactListItem>> ContactsUpdated;

        /// <summary>
        /// (local id, status, server timestamp, server guid)
        /// </summary>
        event Action<int, SendingStatus, long, string> MessageStatusChanged;

        /// <summary>
        /// (item, thumbnail path or null)
        /// </summary>
        event Action<ChatItem, string> NewChatItemArrived;

        event Action<bool> UnsentQueueChanged;

        /// <summary>
        /// The three overloads add a text, a stored file or a stream; itemType carries a
        /// ChatInfoType value cast to int.
        /// </summary>
        Task<ChatListItem> AddChatItemAsync(Contact contact, string message, string currentAccountEmail);

        Task<ChatListItem> AddChatItemAsync(Contact contact, IFile file, string currentAccountEmail, int itemType);

        Task<ChatListItem> AddChatItemAsync(Contact contact, Stream asset, string currentAccountEmail, int itemType);

        Task<ContactListItem> AddContactAsync(string contactEmail, string currentAccountEmail);

        /// <summary>
        /// ChatViewModel inserts each returned contact whose e-mail it does not already list.
        /// </summary>
        Task<IList<ContactListItem>> AddContactsAsync(IList<DeviceContact> contacts, string currentAccountEmail, CancellationToken cancellationToken = default(CancellationToken));

        Task DeleteChatHistory(int contactId);

        Task<int> DeleteChatItem(int chatItemId);

        Task DeleteContactAsync(int contactId);

        Task<ContactListItem> GetContactAsync(string currentAccountEmail, string accountToLookFor);

        Task<ContactListItem> GetContactByIdAsync(string currentAccountEmail, int accountToLookForId);

        Task<IList<ContactListItem>> GetContactsAsync(string currentAccountEmail);

        Task<IList<ChatListItem>> GetLocalChatItemsAllReceivedAsync(string currentAccountEmail);

        /// <summary>
        /// contacts is the view model's current list, passed as a copy taken before the call.
        /// </summary>
        Task<IList<ChatListItem>> GetLocalChatItemsAsync(Contact contact, string currentAccountEmail, IEnumerable<ContactListItem> contacts);

        Task<IList<ChatItem>> GetUnreadedLocalChatItemsAsync(string currentAccountEmail);

        Task InitializeHubConnection();

        void RequestProfilesUpdate();

        /// <summary>
        /// ChatViewModel calls this after its contact list is loaded; StopService is its
        /// counterpart.
        /// </summary>
        void StartService();

        void StopHub();

        void StopService();

        Task<bool> RemoveFriendsFromServer();
    }
}
