/*
 * Keeps three observable lists for the chat screen in step with IChatService and re-raises their
 * change notifications as plain events, so a view can follow them without binding. Loads replace a
 * whole list from local storage, while arrivals, sends and service pushes insert at the top or
 * edit rows in place. Deleting and blocking wait for the service call and then change the lists.
 * StartChatServiceAsync fills the contact list and opens the first contact before it starts the
 * service, and Clear empties all three lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Models;
using Common.Services.Interfaces;
using GalaSoft.MvvmLight;
using PCLStorage;

namespace Common.ViewModel
{
    /// <summary>
    /// The chat screen: the contact list, the open conversation (index 0 is the newest item) and
    /// the received items. Events of IChatService reach the collections and listeners on the UI
    /// thread.
    /// </summary>
    public class ChatViewModel : ViewModelBase
    {
        /// <summary>
        /// Does the storage and sync; every call into it passes the username read through Account.
        /// </summary>
        private readonly IChatService _chatService;
        private readonly IAccountService _accountService;
        private readonly IProfileService _profileService;
        private readonly IBlockedContactsService _blockedContactsService;
        private readonly ITimestamp _timestamp;
        private readonly IDispatcherHelper _dispatcherHelper;
        /// <summary>
        /// ReadChatItemsAsync compares this after its await to drop a load that a later selection
        /// has overtaken.
        /// </summary>
        private ContactListItem _selectedContact;
        private bool _workingOnIt;

        public ChatViewModel(IChatService chatService, IAccountService accountService, IProfileService profileService,
            IBlockedContactsService blockedContactsService, ITimestamp timestamp, IDispatcherHelper dispatcherHelper)
        {
            _chatService = chatService;
            _accountService = accountService;
            _profileService = profileService;
            _blockedContactsService = blockedContactsService;
            _timestamp = timestamp;
            _dispatcherHelper = dispatcherHelper;
            Contacts = new ObservableCollection<ContactListItem>();
            ChatItems = new ObservableCollection<ChatListItem>();
            ChatItemsReceivedOnly = new ObservableCollection<ChatListItem>();
            // The null check makes each re-raise a no-op when no view listens.
            Contacts.CollectionChanged += (s, e) => { if (ContactsCollectionChanged != null) ContactsCollectionChanged(e); };
            ChatItems.CollectionChanged += (s, e) => { if (ChatItemsCollectionChanged != null) ChatItemsCollectionChanged(e); };
            ChatItemsReceivedOnly.CollectionChanged += (s, e) => { if (ChatItemsReceivedCollectionChanged != null) ChatItemsReceivedCollectionChanged(e); };
            // These two events are only relayed to this class's listeners; nothing here adds the
            // arrived item to a list, which NewChatItemReceivedAsync does when it is called.
            _chatService.NewChatItemArrived += (item, imagePath) => _dispatcherHelper.CheckBeginInvokeOnUI(() => { if (NewChatItemArrived != null) NewChatItemArrived(item, imagePath); });
            _chatService.CommunicationFailed += error => _dispatcherHelper.CheckBeginInvokeOnUI(() => { if (CommunicationFailed != null) CommunicationFailed(error); });
            // MessageStatusChanged and ContactsUpdated here are this class's private handlers, not
            // events, so they run even with no subscriber.
            _chatService.MessageStatusChanged += (id, status, serverTimestamp, serverGuid) => _dispatcherHelper.CheckBeginInvokeOnUI(() => MessageStatusChanged(id, status, serverTimestamp, serverGuid));
            _chatService.ContactsUpdated += contacts => _dispatcherHelper.CheckBeginInvokeOnUI(() => ContactsUpdated(contacts));
        }

        public event Action<NotifyCollectionChangedEventArgs> ContactsCollectionChanged;

        public event Action<NotifyCollectionChangedEventArgs> ChatItemsCollectionChanged;

        public event Action<NotifyCollectionChangedEventArgs> ChatItemsReceivedCollectionChanged;

        public event Action<ChatItem, string> NewChatItemArrived;

        public event Action<CommunicationError> CommunicationFailed;

        public ObservableCollection<ContactListItem> Contacts { get; private set; }

        public ObservableCollection<ChatListItem> ChatItems { get; private set; }

        public ObservableCollection<ChatListItem> ChatItemsReceivedOnly { get; private set; }

        public ContactListItem SelectedContact
        {
            get { return _selectedContact; }
            private set { Set(ref _selectedContact, value); }
        }

        public bool WorkingOnIt
        {
            get { return _workingOnIt; }
            set { Set(ref _workingOnIt, value); }
        }

        private string Account
        {
            // Read afresh on each use, so it follows the account service's current account; a null
            // account throws here.
            get { return _accountService.GetCurrentAccount().Username; }
        }

        /// <summary>
        /// Selects the contact and loads its conversation; a null contact changes nothing.
        /// </summary>
        public async Task ReadChatItemsAsync(ContactListItem contact)
        {
            if (contact == null) return;
            // Uses the instance already in Contacts when one has the same e-mail, so the flags
            // below change the row the list shows; otherwise the passed object is used as is.
            var listed = Contacts.FirstOrDefault(c => c.Email == contact.Email) ?? contact;
            // ToList copies the matches before their flags change, and every other selected row is
            // cleared, so at most one row stays selected.
            foreach (var other in Contacts.Where(c => c.IsSelected && c != listed).ToList())
            {
                other.IsSelected = false;
            }
            listed.IsSelected = true;
            listed.HasNewMessages = false;
            SelectedContact = listed;
            // Contacts.ToList() hands the service a copy, so list changes made during the await do
            // not affect this load.
            var items = await _chatService.GetLocalChatItemsAsync(listed, Account, Contacts.ToList());
            // A later selection wins over a load that finishes after it.
            if (SelectedContact != listed) return;
            // Replaces the whole conversation: if A and then B are selected quickly, A's late
            // result returns above and only B's items land here.
            ChatItems.Clear();
            foreach (var item in items)
            {
                // UpdateTimestamp is applied to every item before it enters a list, here and on
                // each other path that adds or re-times an item.
                _timestamp.UpdateTimestamp(item);
                ChatItems.Add(item);
            }
        }

        public async Task ReadChatItemsAllReceivedAsync()
        {
            // Reloads from storage, replacing any items that NewChatItemReceivedAsync inserted in
            // the meantime.
            var items = await _chatService.GetLocalChatItemsAllReceivedAsync(Account);
            ChatItemsReceivedOnly.Clear();
            foreach (var item in items)
            {
                _timestamp.UpdateTimestamp(item);
                ChatItemsReceivedOnly.Add(item);
            }
        }

        /// <summary>
        /// An item of the open conversation goes on top of it; for another contact, that contact is
        /// marked and moved to the top. onAdded runs after that.
        /// </summary>
        public async Task NewChatItemReceivedAsync(ChatItem chatItem, string imagePath, Action<ChatListItem> onAdded)
        {
            // Matches on contact Id, not on e-mail as ReadChatItemsAsync does.
            var contact = Contacts.FirstOrDefault(c => c.Id == chatItem.ContactId);
            if (contact == null)
            {
                // The sender was added as a contact by the chat service just now.
                contact = await _chatService.GetContactByIdAsync(Account, chatItem.ContactId);
                // If the service knows no such contact, the item is dropped and onAdded is never
                // called.
                if (contact == null) return;
                Contacts.Insert(0, contact);
            }
            var senderName = contact.Name;
            if (chatItem.CreatedByMe)
            {
                var myProfile = await _profileService.GetMyProfileAsync();
                senderName = myProfile == null ? null : myProfile.Name;
            }
            var item = new ChatListItem(chatItem, senderName, imagePath);
            _timestamp.UpdateTimestamp(item);
            // Example: with contact 7 open, an item for 7 goes to ChatItems[0]; an item for 9
            // instead marks contact 9 and moves it to index 0, leaving ChatItems untouched.
            if (SelectedContact != null && SelectedContact.Id == chatItem.ContactId)
            {
                ChatItems.Insert(0, item);
            }
            else
            {
                contact.HasNewMessages = true;
                // Skipping the move when the contact is already first avoids a remove and insert
                // pair of change events.
                if (Contacts.IndexOf(contact) != 0)
                {
                    Contacts.Remove(contact);
                    Contacts.Insert(0, contact);
                }
            }
            if (!chatItem.CreatedByMe)
            {
                ChatItemsReceivedOnly.Insert(0, item);
            }
            if (onAdded != null) onAdded(item);
        }

        /// <summary>
        /// The two flags are false at every caller and change nothing.
        /// </summary>
        public async Task<ContactListItem> AddContactAsync(string email, bool select, bool notify)
        {
            var contact = await _chatService.AddContactAsync(email.Trim().ToLowerInvariant(), Account);
            // A null result or an e-mail already listed leaves Contacts as is; the contact is
            // still returned.
            if (contact != null && !Contacts.Any(c => c.Email == contact.Email))
            {
                Contacts.Insert(0, contact);
            }
            return contact;
        }

        /// <summary>
        /// Each added contact goes on top, so the list ends up in the reverse of the given order.
        /// </summary>
        public async Task AddContactsAsync(IList<DeviceContact> contacts, CancellationToken cancellationToken)
        {
            var added = await _chatService.AddContactsAsync(contacts, Account, cancellationToken);
            // Where is evaluated lazily against the growing list, so an e-mail repeated in the
            // result is inserted only once.
            foreach (var contact in added.Where(a => !Contacts.Any(c => c.Email == a.Email)))
            {
                Contacts.Insert(0, contact);
            }
        }

        public async Task<ChatListItem> AddNewChatItemAsync(ContactListItem contact, string text)
        {
            return AddToConversation(await _chatService.AddChatItemAsync(contact, text, Account));
        }

        public async Task<ChatListItem> AddNewChatItemAsync(ContactListItem contact, Stream asset, ChatInfoType type)
        {
            return AddToConversation(await _chatService.AddChatItemAsync(contact, asset, Account, (int)type));
        }

        public async Task<ChatListItem> AddNewChatItemAsync(ContactListItem contact, Picture picture, ChatInfoType type)
        {
            // The picture is reopened from its path through PCLStorage and handed to the file
            // overload.
            var file = await FileSystem.Current.GetFileFromPathAsync(picture.Path);
            return AddToConversation(await _chatService.AddChatItemAsync(contact, file, Account, (int)type));
        }

        /// <summary>
        /// Shared by the three send overloads: a null result passes straight through, and an item
        /// for a contact that is not open is returned but not shown.
        /// </summary>
        private ChatListItem AddToConversation(ChatListItem item)
        {
            if (item != null)
            {
                _timestamp.UpdateTimestamp(item);
                if (SelectedContact != null && SelectedContact.Id == item.ContactId)
                {
                    ChatItems.Insert(0, item);
                }
            }
            return item;
        }

        private void MessageStatusChanged(int id, SendingStatus status, long serverTimestamp, string serverGuid)
        {
            // Only the open conversation is searched, by local id.
            var item = ChatItems.FirstOrDefault(i => i.Id == id);
            // Statuses other than Sent change nothing here.
            if (item != null && status == SendingStatus.Sent)
            {
                item.ServerGuid = serverGuid;
                item.ServerTimestamp = serverTimestamp;
                _timestamp.UpdateTimestamp(item);
            }
        }

        /// <summary>
        /// Copies name and picture onto the listed rows, matched by Id; updated contacts that are
        /// not in the list are ignored.
        /// </summary>
        private void ContactsUpdated(IList<ContactListItem> contacts)
        {
            foreach (var updated in contacts)
            {
                var contact = Contacts.FirstOrDefault(c => c.Id == updated.Id);
                if (contact != null)
                {
                    contact.Name = updated.Name;
                    contact.ImagePath = updated.ImagePath;
                }
            }
            // Raised even though SelectedContact is the same object, so views bound to it re-read
            // the updated name and picture.
            RaisePropertyChanged(() => SelectedContact);
        }

        public async Task RemoveSelectedContactAsync()
        {
            var contact = SelectedContact;
            if (contact == null) return;
            // The store is changed first; if that call throws, the list and the selection stay as
            // they were.
            await _chatService.DeleteContactAsync(contact.Id);
            Contacts.Remove(contact);
            SelectedContact = null;
            ChatItems.Clear();
        }

        /// <summary>
        /// Deletes every contact with its history on the device and the friend list on the server.
        /// </summary>
        public async Task RemoveAllContactsAsync()
        {
            foreach (var contact in Contacts.ToList())
            {
                // Deletes one contact at a time over a copy, so Contacts does not change while it
                // is walked.
                await _chatService.DeleteContactAsync(contact.Id);
            }
            // The server's friend list is cleared only after every local delete has succeeded,
            // since an exception stops the loop.
            await _chatService.RemoveFriendsFromServer();
            RemoveAllContacts();
        }

        /// <summary>
        /// Empties the lists of this view model only; stored contacts stay.
        /// </summary>
        public void RemoveAllContacts()
        {
            SelectedContact = null;
            ChatItems.Clear();
            Contacts.Clear();
        }

        public async Task DeleteSelectedDiscussionAsync()
        {
            if (SelectedContact == null) return;
            // The contact stays; only its conversation is deleted.
            await _chatService.DeleteChatHistory(SelectedContact.Id);
            ChatItems.Clear();
        }

        public async Task DeleteOneMessage(ChatListItem item)
        {
            await _chatService.DeleteChatItem(item.Id);
            // The item is removed by reference from the received list and by Id from the
            // conversation, where another instance may hold the same message; Remove(null) on no
            // match leaves the list as is.
            ChatItemsReceivedOnly.Remove(item);
            ChatItems.Remove(ChatItems.FirstOrDefault(i => i.Id == item.Id));
        }

        /// <summary>
        /// A blocked contact leaves the list; a null contact changes nothing.
        /// </summary>
        public async Task BlockContact(ContactListItem contact)
        {
            // A block that fails leaves the list and the selection unchanged.
            if (contact == null || !await _blockedContactsService.BlockContactAsync(contact.Email)) return;
            // Compares references, so only the same row object clears the open conversation.
            if (SelectedContact == contact)
            {
                SelectedContact = null;
                ChatItems.Clear();
            }
            Contacts.Remove(contact);
        }

        public void Clear()
        {
            // Unlike RemoveAllContacts, this also empties the received list and resets
            // WorkingOnIt.
            RemoveAllContacts();
            ChatItemsReceivedOnly.Clear();
            WorkingOnIt = false;
        }

        /// <summary>
        /// Loads the stored, not blocked contacts when the list is empty and opens the first one,
        /// then starts sending and receiving.
        /// </summary>
        public async Task StartChatServiceAsync()
        {
            // A non-empty list is kept, so a repeated start does not reload it; the service is
            // started either way.
            if (!Contacts.Any())
            {
                var contacts = await _chatService.GetContactsAsync(Account);
                // Blocked contacts are skipped, and the Id check drops duplicates within the
                // stored list.
                foreach (var contact in contacts.Where(c => !c.IsBlocked && !Contacts.Any(l => l.Id == c.Id)))
                {
                    Contacts.Add(contact);
                }
                if (SelectedContact == null && Contacts.Any())
                {
                    // Awaited, so the first conversation is fully loaded before the service
                    // starts.
                    await ReadChatItemsAsync(Contacts[0]);
                }
            }
            _chatService.StartService();
        }

        public Task StartHub()
        {
            // The hub connection is started apart from StartService, so the two can be started and
            // stopped separately.
            return _chatService.InitializeHubConnection();
        }

        public void StopChatService()
        {
            _chatService.StopService();
        }

        public void StopHub()
        {
            _chatService.StopHub();
        }

        public Task PrepareProfileAsync()
        {
            // Both profile preparations go straight to the profile service; the V1 form also
            // passes a name.
            return _profileService.PrepareProfileAsync();
        }

        public Task PrepareProfileAsyncV1(string name)
        {
            return _profileService.PrepareProfileAsyncV1(name);
        }
    }
}
