/*
 * Keeps a local chat store in step with a server for the signed-in account. Outgoing items are
 * written to the local store, put in a concurrent queue and sent by a background loop that
 * StartService starts. Incoming items are fetched page by page whenever the hub reports a
 * connection or a new message, then stored with their pictures saved as thumbnail files. Contacts
 * come from phonebook data or bare addresses, and a second background loop reloads their server
 * profiles whenever the shared _profileUpdateNeeded flag is set. StartService creates the
 * cancellation source that both loops and later receive runs observe, and StopService cancels it;
 * results reach the UI only through the public events.
 */
using Common.Helper;
using Common.Models;
using Common.Services;
using Common.Services.Interfaces;
using CommonServiceLocator;
using PCLStorage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Services
{
    /// <summary>
    /// One instance owns the send queue, the cached own profile, the update flag and the current
    /// cancellation source, and every background task it starts reads these fields.
    /// </summary>
    public class ChatService : IChatService
    {
        private readonly IAccountService _accountService;
        private readonly IDeviceContactInfoProvider _contactInfoProvider;
        private readonly IFileService _fileService;
        private readonly IHubService _hubService;
        private readonly IImageProvider _imageProvider;
        private readonly IProfileService _profileService;
        /// <summary>
        /// Filled by SaveChatItem and EnqueueUnsentChatItemsAsync and drained by the send loop,
        /// which peeks first and dequeues only just before sending; an item whose send is not
        /// successful is enqueued again at the tail.
        /// </summary>
        private readonly ConcurrentQueue<ChatItem> _sendQueue;
        private readonly ICommunicationService _server;
        private readonly ISQLiteService _sqliteService;
        private readonly ITokenStorage _tokenStorage;
        /// <summary>
        /// Replaced by StartService and swapped to null by StopService; its token ends the profile
        /// loop, the send loop and any receive run started while it was set.
        /// </summary>
        private CancellationTokenSource _cancelSend;
        /// <summary>
        /// Set from the current account in StartService; ReceiveMessages uses it to match senders
        /// to local contacts and to spot the account's own messages sent from another device.
        /// </summary>
        private string _currentAccountEmail;
        /// <summary>
        /// Lazily filled by GetMyProfileAsync and cleared by StopService, so the next start reloads
        /// the profile from the profile service.
        /// </summary>
        private Contact _myProfile;
        /// <summary>
        /// Polled every 3 seconds by the profile loop; contact adds, RequestProfilesUpdate and
        /// messages from unknown senders set it, and the loop clears it after
        /// UpdateAllProfilesAsync returns.
        /// </summary>
        private bool _profileUpdateNeeded;
        /// <summary>
        /// Held by StartService and StopService so that swapping the cancellation source and
        /// starting or stopping the loops do not interleave.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// Only stores the services, creates the empty send queue and hooks the three hub events;
        /// receiving begins when the hub later raises HubConnected or NewMessageArrived.
        /// </summary>
        public ChatService(IProfileService profileService, IFileService fileService, IImageProvider imageProvider, ITokenStorage tokenStorage,
                                ICommunicationService commService, ISQLiteService sqliteService, IHubService hubService, IAccountService accountService, IDeviceContactInfoProvider contactInfoProvider)
        {
            _profileService = profileService;
            _fileService = fileService;
            _imageProvider = imageProvider;
            _tokenStorage = tokenStorage;
            _server = commService;
            _sqliteService = sqliteService;
            _hubService = hubService;
            _accountService = accountService;
            _contactInfoProvider = contactInfoProvider;
            _sendQueue = new ConcurrentQueue<ChatItem>();
            _hubService.HubConnected += hubService_HubConnected;
            _hubService.NewMessageArrived += hubService_NewMessageArrived;
            _hubService.AuthFailed += hubService_AuthFailed;
        }

        /// <summary>
        /// Raised with the error of a failed receive, an authentication failure during a profile
        /// refresh, or a hub authentication failure; the authentication cases also stop the
        /// service.
        /// </summary>
        public event Action<CommunicationError> CommunicationFailed;

        /// <summary>
        /// Raised once per successful UpdateAllProfilesAsync with a list item for every profile the
        /// server returned, even when that list is empty.
        /// </summary>
        public event Action<IList<ContactListItem>> ContactsUpdated;

        /// <summary>
        /// Arguments are the local item id, the status, the server timestamp ticks and the server
        /// guid; the last two are 0 and null for Sending and Failed.
        /// </summary>
        public event Action<int, SendingStatus, long, string> MessageStatusChanged;

        /// <summary>
        /// Raised once for each newly stored incoming item whose insert gave a nonzero Id; the
        /// string is the thumbnail file path for pictures and GIFs and null otherwise.
        /// </summary>
        public event Action<ChatItem, string> NewChatItemArrived;

        /// <summary>
        /// Raised on every pass of the send loop, about every 500 ms: true when an item sits at the
        /// head of the queue, false when the queue is empty.
        /// </summary>
        public event Action<bool> UnsentQueueChanged;

        /// <summary>
        /// Null or whitespace text stores nothing and returns null. Otherwise the item is built as
        /// a Text item, inserted, queued for the send loop, and returned with the own profile name
        /// as sender.
        /// </summary>
        public async Task<ChatListItem> AddChatItemAsync(Contact contact, string message, string currentAccountEmail)
        {
            if (!String.IsNullOrWhiteSpace(message))
            {
                var chatItem = CreateChatItem(contact, currentAccountEmail, message);
                var myProfile = await GetMyProfileAsync();
                return await SaveChatItem(chatItem, myProfile.Name);
            }

            return null;
        }

        /// <summary>
        /// Copies the file into the thumbnails folder under the new item's random image name,
        /// passing ClientSettings.SendFileSize; the item is stored and queued only when that copy
        /// reports success, otherwise null is returned.
        /// </summary>
        public async Task<ChatListItem> AddChatItemAsync(Contact contact, IFile file, string currentAccountEmail, int itemType)
        {
            if (file != null)
            {
                // A null message makes CreateChatItem use itemType and give the item the fresh
                // image name the copy below writes to.
                var chatItem = CreateChatItem(contact, currentAccountEmail, null, itemType);
                var myProfile = await GetMyProfileAsync();
                if (await _fileService.CopyThumbnailAsync(file, "thumbnails", chatItem.ImageName, ClientSettings.SendFileSize))
                {
                    var localPath = await _fileService.GetFilePathAsync("thumbnails", chatItem.ImageName);
                    return await SaveChatItem(chatItem, myProfile.Name, localPath);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the existing contact after restoring it, or a newly inserted one built from the
        /// phonebook entry when there is one. Null comes back when an insert leaves Id at 0, which
        /// returns before the flag is set, or when the thumbnail copy fails, which leaves retval
        /// null but still sets the flag. Every other path sets _profileUpdateNeeded so the profile
        /// loop fetches the contact's server profile.
        /// </summary>
        public async Task<ContactListItem> AddContactAsync(string contactEmail, string currentAccountEmail)
        {
            ContactListItem retval = null;

            // The lookup passes only the address; currentAccountEmail is used only when a new row
            // is written.
            var contactWithSameEmail = await _sqliteService.GetContactByEmail(contactEmail);
            
            if (contactWithSameEmail == null)
            {
                // add new contact
                var deviceContact = await _contactInfoProvider.GetDeviceContactByEmailAsync(contactEmail);
                // The phonebook first name is preferred and the display name is used when the
                // first name is blank.
                if (deviceContact != null)
                {
                    // contact exists in device phonebook and has email
                    var newContact = new Contact
                    {
                        Name = string.IsNullOrWhiteSpace(deviceContact.FirstName) ? deviceContact.DisplayName : deviceContact.FirstName,
                        Email = contactEmail,
                        Account = currentAccountEmail
                    };
                    // The thumbnail stream is disposed when this block ends, after the copy and
                    // insert have finished with it.
                    using (var imageStream = await _contactInfoProvider.GetDeviceContactThumbnail(deviceContact.Id))
                    {
                        if (imageStream == null)
                        {
                            await _sqliteService.InsertContact(newContact, currentAccountEmail);
                            // An Id still at 0 after the insert is treated as a failed insert, and
                            // the method returns null without setting the update flag.
                            if (newContact.Id == 0)
                            {
                                return null;
                            }

                            retval = new ContactListItem(newContact);
                            retval.ImagePath = GetDefaultContactImagePath();
                        }
                        else
                        {
                            // A random GUID names the contact image file and is set on the contact
                            // before the insert, so the stored row points at the file the copy
                            // creates.
                            var imageName = Guid.NewGuid().ToString();
                            newContact.ImageName = imageName;
                            if (await _fileService.CopyThumbnailAsync(imageStream, "contacts", imageName, ClientSettings.ContactThumbnailSize))
                            {
                                await _sqliteService.InsertContact(newContact, currentAccountEmail);
                                if (newContact.Id == 0)
                                {
                                    return null;
                                }

                                retval = new ContactListItem(newContact);
                                var localPath = await _fileService.GetFilePathAsync("contacts", imageName);
                                // An empty or null path from the file service falls back to the
                                // default contact image.
                                retval.ImagePath = String.IsNullOrEmpty(localPath) ? GetDefaultContactImagePath() : localPath;
                            }
                        }
                    }
                }
                else
                {
                    // Without a phonebook entry the contact holds only the address and account; a
                    // name can arrive later from UpdateAllProfilesAsync.
                    var newContact = new Contact
                    {
                        Email = contactEmail,
                        Account = currentAccountEmail
                    };
                    await _sqliteService.InsertContact(newContact, currentAccountEmail);
                    if (newContact.Id == 0)
                    {
                        return null;
                    }

                    retval = new ContactListItem(newContact);
                    retval.ImagePath = GetDefaultContactImagePath();
                }
                _profileUpdateNeeded = true;
            }
            else
            {
                // restore contact
                --contactWithSameEmail.ServerTimeStamp;
                // The ServerTimeStamp decrement just before this save lowers the stored stamp by
                // one, e.g. 500 becomes 499, and that lower stamp is what UpdateAllProfilesAsync
                // sends for this contact. The returned item gets no ImagePath here, unlike new
                // contacts.
                await _sqliteService.UpdateContact(contactWithSameEmail);

                retval = new ContactListItem(contactWithSameEmail);
                _profileUpdateNeeded = true;
            }
            
            return retval;
        }

        /// <summary>
        /// Imports phonebook entries in order, checking the token before each; a cancel throws
        /// OperationCanceledException and the items built so far are not returned. New addresses
        /// are inserted much as in AddContactAsync, existing blocked contacts are returned as they
        /// are, and existing contacts that are not blocked are skipped and left out of the result.
        /// </summary>
        public async Task<IList<ContactListItem>> AddContactsAsync(IList<DeviceContact> contacts, string currentAccountEmail, CancellationToken cancellationToken = default(CancellationToken))
        {
            var contactListItems = new List<ContactListItem>();

            foreach (var contact in contacts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first email of the entry, trimmed and lowercased, is the key, so surrounding
                // spaces and case differences map to the same stored contact.
                var email = contact.Emails.FirstOrDefault().Trim().ToLowerInvariant();
                var contactWithSameEmail = await _sqliteService.GetContactByEmail(email);               
                if (contactWithSameEmail == null)
                {
                    // add new contact
                    var newContact = new Contact { Name = string.IsNullOrWhiteSpace(contact.FirstName) ? contact.DisplayName : contact.FirstName, Email = email, Account = currentAccountEmail };
                    // Entries without a thumbnail are inserted directly and get the default image;
                    // an insert that leaves Id at 0 adds nothing to the result.
                    if (contact.Thumbnail == null)
                    {
                        await _sqliteService.InsertContact(newContact, currentAccountEmail);
                        if (newContact.Id != 0)
                        {
                            var item = new ContactListItem(newContact);
                            item.ImagePath = GetDefaultContactImagePath();
                            contactListItems.Add(item);
                        }
                    }
                    else
                    {
                        var imageName = Guid.NewGuid().ToString();
                        newContact.ImageName = imageName;
                        // When the copy fails the contact is neither inserted nor returned, though
                        // the update flag below is still set.
                        if (await _fileService.CopyThumbnailAsync(contact.Thumbnail, "contacts", imageName, ClientSettings.ContactThumbnailSize))
                        {
                            await _sqliteService.InsertContact(newContact, currentAccountEmail);
                            if (newContact.Id != 0)
                            {
                                var item = new ContactListItem(newContact);
                                var localPath = await _fileService.GetFilePathAsync("contacts", imageName);
                                item.ImagePath = string.IsNullOrEmpty(localPath) ? GetDefaultContactImagePath() : localPath;
                                contactListItems.Add(item);
                            }
                        }

                        // The phonebook thumbnail stream is disposed here whether or not the copy
                        // succeeded, so the caller must not reuse it afterwards.
                        contact.Thumbnail.Dispose();
                    }

                    // Set for every new address that reaches this point, including ones whose
                    // insert or copy failed.
                    _profileUpdateNeeded = true;
                }
                else if (contactWithSameEmail.IsBlocked)
                {
                    // A blocked contact is reported back with a resolved image path, falling back
                    // to the default when it has no image name or no file path.
                    var item = new ContactListItem(contactWithSameEmail);
                    if (string.IsNullOrWhiteSpace(contactWithSameEmail.ImageName))
                    {
                        item.ImagePath = GetDefaultContactImagePath();
                    }
                    else
                    {
                        var localPath = await _fileService.GetFilePathAsync("contacts", contactWithSameEmail.ImageName);
                        item.ImagePath = String.IsNullOrEmpty(localPath) ? GetDefaultContactImagePath() : localPath;
                    }

                    contactListItems.Add(item);
                }
            }

            return contactListItems;
        }

        /// <summary>
        /// Deletes the contact's items one at a time, removing each thumbnail file first when the
        /// item has an image name; the contact row itself stays. An unknown contact id deletes
        /// nothing.
        /// </summary>
        public async Task DeleteChatHistory(int contactId)
        {
            var contact = await _sqliteService.GetContactById(contactId);
            var myProfile = await GetMyProfileAsync();
            if (contact != null)
            {
                var messages = await _sqliteService.GetChatItemsByContactId(contactId);
                foreach (var message in messages)
                {
                    if (!string.IsNullOrWhiteSpace(message.ImageName))
                    {
                        var file = await _fileService.GetFileAsync("thumbnails", message.ImageName);
                        if (file != null)
                        {
                            await file.DeleteAsync();
                        }
                    }

                    await _sqliteService.DeleteChatItem(message);
                }
            }
        }

        /// <summary>
        /// Returns the store's result for the delete, or 0 when no item has that id. Only the row
        /// is removed; unlike DeleteChatHistory, no thumbnail file is touched.
        /// </summary>
        public async Task<int> DeleteChatItem(int chatItemId)
        {
            var chatItem = await _sqliteService.GetChatItemById(chatItemId);
            if (chatItem != null)
            {
                var retval = await _sqliteService.DeleteChatItem(chatItem);
                return retval;
            }

            return 0;
        }

        /// <summary>
        /// History goes first, so the contact's items and thumbnail files are gone before the
        /// contact row is deleted.
        /// </summary>
        public async Task DeleteContactAsync(int contactId)
        {
            await DeleteChatHistory(contactId);

            var contact = await _sqliteService.GetContactById(contactId);
            if (contact != null)
            {
                await _sqliteService.DeleteContact(contact);
            }
        }

        /// <summary>
        /// Looks up by address alone and returns null when no contact matches. The image path is
        /// the stored file, or the default when the image name is blank or the file path comes back
        /// empty.
        /// </summary>
        public async Task<ContactListItem> GetContactAsync(string currentAccountEmail, string accountToLookFor)
        {
            var contact = await _sqliteService.GetContactByEmail(accountToLookFor);
            if (contact != null)
            {
                var contactListItem = new ContactListItem(contact);
                if (string.IsNullOrWhiteSpace(contact.ImageName))
                {
                    contactListItem.ImagePath = GetDefaultContactImagePath();
                }
                else
                {
                    var localPath = await _fileService.GetFilePathAsync("contacts", contact.ImageName);
                    contactListItem.ImagePath = string.IsNullOrEmpty(localPath) ? GetDefaultContactImagePath() : localPath;
                }
                return contactListItem;
            }
            
            return null;
        }

        /// <summary>
        /// Same image-path rules as GetContactAsync, with the contact looked up by its local id
        /// instead of its address.
        /// </summary>
        public async Task<ContactListItem> GetContactByIdAsync(string currentAccountEmail, int accountToLookForId)
        {
            var contact = await _sqliteService.GetContactById(accountToLookForId);
            if (contact != null)
            {
                var contactListItem = new ContactListItem(contact);
                if (string.IsNullOrWhiteSpace(contact.ImageName))
                {
                    contactListItem.ImagePath = GetDefaultContactImagePath();
                }
                else
                {
                    var localPath = await _fileService.GetFilePathAsync("contacts", contact.ImageName);
                    contactListItem.ImagePath = string.IsNullOrEmpty(localPath) ? GetDefaultContactImagePath() : localPath;
                }
                return contactListItem;
            }
            
            return null;
        }

        /// <summary>
        /// Unlike the single lookups, a contact without an image name gets no ImagePath at all
        /// here; only contacts whose image file path comes back empty fall back to the default.
        /// </summary>
        public async Task<IList<ContactListItem>> GetContactsAsync(string currentAccountEmail)
        {
            var contacts = await _sqliteService.GetMyContacts();
            var contactListItems = new List<ContactListItem>();

            // With no contacts the empty list is returned.
            if (contacts.Any())
            {
                foreach (var contact in contacts)
                {
                    var contactListItem = new ContactListItem(contact);
                    if (!string.IsNullOrWhiteSpace(contact.ImageName))
                    {
                        var localPath = await _fileService.GetFilePathAsync("contacts", contact.ImageName);
                        if (string.IsNullOrEmpty(localPath))
                        {
                            contactListItem.ImagePath = GetDefaultContactImagePath();
                        }
                        else
                        {
                            contactListItem.ImagePath = localPath;
                        }
                    }

                    contactListItems.Add(contactListItem);
                }
            }

            return contactListItems;
        }

        /// <summary>
        /// Pairs every item GetAllReceivedChatItems returns with its contact by ContactId and
        /// leaves out items whose contact is not in GetMyContacts. A picture or GIF whose thumbnail
        /// path is null is shown as a Text item reading ERROR; this changes only the list item, not
        /// the stored row.
        /// </summary>
        public async Task<IList<ChatListItem>> GetLocalChatItemsAllReceivedAsync(string currentAccountEmail)
        {
            var chatListItems = new List<ChatListItem>();
            var allContacts = await _sqliteService.GetMyContacts();
            var chatItems = await _sqliteService.GetAllReceivedChatItems();

            foreach (var chatItem in chatItems)
            {
                var contact = allContacts.FirstOrDefault(c => c.Id == chatItem.ContactId);
                if (contact != null)
                {
                    var senderName = contact.Name;
                    var chatListItem = new ChatListItem(chatItem, senderName);
                    if (chatItem.ChatItemType == (int)MessageType.Picture || chatItem.ChatItemType == (int)MessageType.GIF)
                    {
                        // picture or gif stored on device
                        var localPath = await _fileService.GetFilePathAsync("thumbnails", chatItem.ImageName);
                        // Only a null path counts as missing here; an empty string is kept as the
                        // image path.
                        if (localPath == null)
                        {
                            chatListItem.ChatItemType = (int)MessageType.Text;
                            chatListItem.Message = "ERROR";
                        }
                        else
                        {
                            chatListItem.ImagePath = localPath;
                        }
                    }

                    chatListItems.Add(chatListItem);
                }
            }

            return chatListItems;
        }

        /// <summary>
        /// Builds the list for one contact and marks each unread item as read in the store as it
        /// goes, so opening a chat clears its unread state. Own items take the own profile name;
        /// other items need exactly one entry in contacts with their ContactId, or Single throws. A
        /// null contact gives an empty list.
        /// </summary>
        public async Task<IList<ChatListItem>> GetLocalChatItemsAsync(Contact contact, string currentAccountEmail, IEnumerable<ContactListItem> contacts)
        {
            var chatListItems = new List<ChatListItem>();

            if (contact != null)
            {
                var chatItems = await _sqliteService.GetChatItemsByContactId(contact.Id);
                var myProfile = await GetMyProfileAsync();
                foreach (var chatItem in chatItems)
                {
                    var senderName = chatItem.CreatedByMe
                        ? myProfile.Name
                        : contacts.Single(c => c.Id == chatItem.ContactId).Name;
                    // Each unread item is written back on its own before its list item is built.
                    if (chatItem.NotReaded)
                    {
                        chatItem.NotReaded = false;
                        await UpdateChatItem(chatItem);
                    }

                    var chatListItem = new ChatListItem(chatItem, senderName);
                    if (chatItem.ChatItemType == (int)MessageType.Picture || chatItem.ChatItemType == (int)MessageType.GIF)
                    {
                        // picture or gif stored on device
                        var localPath = await _fileService.GetFilePathAsync("thumbnails", chatItem.ImageName);
                        if (localPath == null)
                        {
                            chatListItem.ChatItemType = (int)MessageType.Text;
                            chatListItem.Message = "ERROR";
                        }
                        else
                        {
                            chatListItem.ImagePath = localPath;
                        }
                    }

                    chatListItems.Add(chatListItem);
                }
            }

            return chatListItems;
        }

        public async Task<IList<ChatItem>> GetUnreadedLocalChatItemsAsync(string currentAccountEmail)
        {
            return await _sqliteService.GetMyUnreadedChatItems();
        }

        /// <summary>
        /// After this completes, the hub's HubConnected event starts the first receive run through
        /// hubService_HubConnected.
        /// </summary>
        public async Task InitializeHubConnection()
        {
            await _hubService.InitializeHubConnection();
        }

        /// <summary>
        /// If the profile loop is running it notices the flag within about 3 seconds.
        /// </summary>
        public void RequestProfilesUpdate()
        {
            _profileUpdateNeeded = true;
        }

        /// <summary>
        /// Reads the current account, installs a new cancellation source and starts two background
        /// loops on its token: one refreshing contact profiles, one sending own profile changes and
        /// queued items. StopService cancels that token, and the token-aware Task.Delay calls then
        /// throw and end the loops.
        /// </summary>
        public void StartService()
        {
            lock (_stateLock)
            {
                _currentAccountEmail = _accountService.GetCurrentAccount().Username;
                var cts = new CancellationTokenSource();
                Interlocked.Exchange(ref _cancelSend, cts);
                // The token is captured here so both loops keep observing this source even after
                // StopService sets _cancelSend to null. The next statement casts _server to
                // CommunicationService and sets its _personIsAuthenticated field, so _server must
                // be that class.
                var token = _cancelSend.Token;
                ((CommunicationService)_server)._personIsAuthenticated = true;

                // Sets the flag first, so the first pass refreshes every contact's profile at
                // once, then checks the flag every 3 seconds.
                Task.Run(async () =>
                {
                    _profileUpdateNeeded = true;
                    while (!token.IsCancellationRequested)
                    {
                        if (_profileUpdateNeeded)
                        {
                            await UpdateAllProfilesAsync(_currentAccountEmail, token);
                            _profileUpdateNeeded = false;
                        }

                        await Task.Delay(TimeSpan.FromSeconds(3), token);
                    }
                }, token);

                // Queues every stored unsent item once, then on each pass about 500 ms apart
                // pushes a changed own profile and handles at most one queued item.
                Task.Run(async () =>
                {
                    await EnqueueUnsentChatItemsAsync();

                    while (!token.IsCancellationRequested)
                    {
                        await SendMyProfileAsync(token);

                        Contact receivingContact = null;

                        // check for new unsent messages
                        ChatItem chatItem;
                        // Peeking keeps the item at the head until its contact is loaded and its
                        // payload built.
                        if (_sendQueue.TryPeek(out chatItem))
                        {
                            RaiseMessageQueueChanged(true);
                            // receivingContact is declared inside the loop and is null here, so
                            // the contact is read from the store on every pass.
                            if (receivingContact == null || chatItem.ContactId != receivingContact.Id)
                            {
                                receivingContact = await _sqliteService.GetContactById(chatItem.ContactId);
                            }

                            if (receivingContact == null)
                            {
                                // Receiver has been deleted... remove from list 
                                _sendQueue.TryDequeue(out chatItem);
                            }
                            else
                            {
                                var message = chatItem.Message;
                                // Messages over 1024 characters are cut down. CRLF pairs are first
                                // turned into LF, then a text still over 1024 is cut to 1024, so a
                                // 1500-character text goes out as its first 1024 characters.
                                if (message != null && message.Length > 1024)
                                {
                                    message = message.Replace("\r\n", "\n");
                                    message = message.Substring(0, Math.Min(message.Length, 1024));
                                }

                                var sendModel = new SendChatItemModel
                                {
                                    Guid = chatItem.Guid,
                                    ItemType = chatItem.ChatItemType,
                                    Message = message,
                                    ReceiverEmail = receivingContact.Email
                                };
                                // A picture whose thumbnail bytes are missing is sent as a Text
                                // item reading ERROR, and the same change is made on chatItem;
                                // that change is stored only by the save after a successful send.
                                if (chatItem.ChatItemType == (int)MessageType.Picture || chatItem.ChatItemType == (int)MessageType.GIF)
                                {
                                    // picture or gif stored on device
                                    var imageBytes = await _fileService.GetBytesAsync("thumbnails", chatItem.ImageName);
                                    if (imageBytes == null)
                                    {
                                        chatItem.ChatItemType = (int)MessageType.Text;
                                        chatItem.Message = "ERROR";
                                        sendModel.ItemType = chatItem.ChatItemType;
                                        sendModel.Message = chatItem.Message;
                                    }
                                    else
                                    {
                                        sendModel.Thumbnail = imageBytes;
                                    }
                                }

                                // Progress from the server is reported against the local item id,
                                // and the handler is attached only for the duration of this one
                                // send.
                                Action<long> bytesTransferredHandler = bytesTransferred => server_SendProgress(bytesTransferred, chatItem.Id);

                                // The item leaves the queue here and goes back only through the
                                // enqueue after a send that is not successful, so with queue A, B
                                // a failing A becomes B, A.
                                _sendQueue.TryDequeue(out chatItem);
                                _server.SendProgress += bytesTransferredHandler;
                                try
                                {
                                    // Any exception, cancellation included, passes out of the loop
                                    // after the finally block and ends the send task.
                                    var sendResult = await _server.SendMessageAsync(sendModel, token);
                                    _server.SendProgress -= bytesTransferredHandler;

                                    if (sendResult.Success)
                                    {
                                        // ServerTimestamp is set from this device's clock as
                                        // DateTime.Now ticks; the server reply supplies only the
                                        // guid.
                                        chatItem.ServerGuid = sendResult.Item;
                                        chatItem.ServerTimestamp = DateTime.Now.Ticks;
                                        await _sqliteService.UpdateChatItem(chatItem);

                                        RaiseMessageStatusChanged(chatItem.Id, SendingStatus.Sent, chatItem.ServerTimestamp, chatItem.ServerGuid);
                                    }
                                    else
                                    {
                                        // The item is retried on a later pass, at the earliest 500
                                        // ms later, behind anything queued meanwhile.
                                        _sendQueue.Enqueue(chatItem);
                                        RaiseMessageStatusChanged(chatItem.Id, SendingStatus.Failed, 0, null);
                                    }
                                }
                                finally
                                {
                                    _server.SendProgress -= bytesTransferredHandler;
                                }
                            }
                        }
                        else
                        {
                            // An empty queue is reported again on every pass.
                            RaiseMessageQueueChanged(false);
                        }

                        // Throws once the token is cancelled, which ends this loop.
                        await Task.Delay(500, token);
                    }
                }, token);
            }
        }

        public void StopHub()
        {
            _hubService.StopHub();
        }

        /// <summary>
        /// Swaps _cancelSend to null and cancels and disposes the old source, ending loops and
        /// receive runs that observe its token, then clears the cached own profile. A second call
        /// finds null and only clears the profile.
        /// </summary>
        public void StopService()
        {
            lock (_stateLock)
            {
                // Stop existing requests and wait for cancellation before releasing lock and proceeding
                var cts = Interlocked.Exchange(ref _cancelSend, null);
                if (cts != null)
                {
                    cts.Cancel();
                    cts.Dispose();
                }

                _myProfile = null;
            }
        }

        /// <summary>
        /// Starts every item as Text; only a null or whitespace message switches it to itemType and
        /// gives it a fresh image name. So text with an item type, e.g. "hi" with Picture, stays
        /// Text with no image name.
        /// </summary>
        private ChatItem CreateChatItem(Contact contact, string currentAccountEmail, string message = null, int itemType = (int)MessageType.Text)
        {
            var chatItem = new ChatItem
            {
                Guid = Guid.NewGuid().ToString(),
                ContactId = contact.Id,
                Account = currentAccountEmail,
                ClientTimestamp = DateTime.Now.Ticks,
                CreatedByMe = true,
                Message = message,
                ChatItemType = (int)MessageType.Text
            };
            if (string.IsNullOrWhiteSpace(message))
            {
                chatItem.ImageName = Guid.NewGuid().ToString();
                chatItem.ChatItemType = itemType;
            }

            return chatItem;
        }

        /// <summary>
        /// Appends the store's unsent items in the order the store returns them; runs once at the
        /// start of each send loop.
        /// </summary>
        private async Task EnqueueUnsentChatItemsAsync()
        {
            var unsentChatItems = await _sqliteService.GetUnsentChatItems();
            foreach (var chatItem in unsentChatItems)
            {
                _sendQueue.Enqueue(chatItem);
            }
        }

        /// <summary>
        /// Same literal as the one UpdateAllProfilesAsync uses for contacts without a thumbnail.
        /// </summary>
        private string GetDefaultContactImagePath()
        {
            return "ms-appx:///Assets/PeopleIcon.png";
        }

        /// <summary>
        /// A null result is not kept in the cache, so each call asks the profile service again
        /// until a profile exists.
        /// </summary>
        private async Task<Contact> GetMyProfileAsync()
        {
            return _myProfile ?? (_myProfile = await _profileService.GetMyProfileAsync());
        }

        /// <summary>
        /// Requests a single profile by address and returns the entry whose Email equals it
        /// exactly, or null when the call fails, returns no list, or has no match.
        /// </summary>
        private async Task<ProfileModel> GetServerAccount(string email, CancellationToken cancellationToken)
        {
            var request = new CommunicationListMessage<ProfileModel>();
            request.Item = new List<ProfileModel>();
            request.Item.Add(new ProfileModel { Email = email });
            var response = await _server.ReadProfilesAsync(request, cancellationToken);
            if (response.Success && response.Item != null)
            {
                return response.Item.FirstOrDefault(a => a.Email == email);
            }

            return null;
        }

        /// <summary>
        /// Tells listeners about the authentication failure before stopping, so handlers run while
        /// the loops are still being cancelled.
        /// </summary>
        private void hubService_AuthFailed()
        {
            if (CommunicationFailed != null)
            {
                CommunicationFailed(CommunicationError.AuthenticationFailed);
            }

            StopService();
        }

        private async void hubService_HubConnected()
        {
            // Before StartService runs, a throwaway token source is used, so this receive run and
            // profile refresh cannot be cancelled by StopService.
            var cts = _cancelSend ?? new CancellationTokenSource();
            // ReceiveMessages only starts a background task and returns, so UpdateProfile runs
            // alongside the first fetch.
            ReceiveMessages(cts.Token);
            await UpdateProfile(cts.Token);
        }

        /// <summary>
        /// Each new-message signal starts another receive run; runs can overlap, and each reads the
        /// stored version when it starts.
        /// </summary>
        private void hubService_NewMessageArrived()
        {
            var cts = _cancelSend ?? new CancellationTokenSource();
            ReceiveMessages(cts.Token);
        }

        /// <summary>
        /// Copying the delegate first means the invoked handler is the one that passed the null
        /// check even if a listener is removed in between.
        /// </summary>
        private void RaiseMessageQueueChanged(bool hasItems)
        {
            var handler = UnsentQueueChanged;
            if (handler != null)
            {
                handler(hasItems);
            }
        }

        private void RaiseMessageStatusChanged(int id, SendingStatus status, long serverTimeStamp, string serverGuid)
        {
            var handler = MessageStatusChanged;
            if (handler != null)
            {
                handler(id, status, serverTimeStamp, serverGuid);
            }
        }

        /// <summary>
        /// In the background, reads the last stored version, then asks the server for messages
        /// after it, stores the new ones and advances the version to each page's last item. It
        /// repeats until the server reports no more, a call fails, an exception is thrown or the
        /// token is cancelled.
        /// </summary>
        private void ReceiveMessages(CancellationToken cancellationToken = default(CancellationToken))
        {
            Task.Run(async () =>
            {
                var token = cancellationToken;
                // Read once per run; later pages use the version set at the end of each loop pass.
                var version = await _sqliteService.GetLastMessageVersion();
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            var messages = await _server.GetMessagesAsync(token, version);
                            // Any failure ends this run and is told to a listener, if one is
                            // attached. Authentication and server errors also stop the service.
                            if (messages.Success == false)
                            {
                                if (CommunicationFailed != null)
                                {
                                    CommunicationFailed(messages.Error);
                                }
                                if (messages.Error == CommunicationError.AuthenticationFailed  || messages.Error == CommunicationError.Server)
                                {
                                    StopService();
                                }

                                break;
                            }

                            if (messages != null && messages.Success && messages.Item.Any())
                            {
                                // Contacts are loaded once per page; contacts created for unknown
                                // senders are appended so later messages from the same address in
                                // this page find them.
                                var contacts = await _sqliteService.GetMyContacts();

                                // Sorting by server timestamp stores items in server time order
                                // and creates any missing contact on its earliest message.
                                foreach (var message in messages.Item.OrderBy(i => i.ServerTimestamp))
                                {
                                    // An item whose Guid is already stored is skipped, so fetching
                                    // an overlapping page does not store it twice.
                                    var result = await _sqliteService.ChatItemExists(message.Guid);
                                    if (!result)
                                    {
                                        // Addresses are compared trimmed and lowercased, and only
                                        // contacts of the current account match.
                                        var contact = contacts.FirstOrDefault(c => c.Email.Trim().ToLowerInvariant() == message.SenderEmail.Trim().ToLowerInvariant() && c.Account == _currentAccountEmail);
                                        if (contact == null)
                                        {
                                            // contact does not exist on this device -> most likely the user was restored -> create local contact
                                            if (_currentAccountEmail != message.SenderEmail)
                                            {
                                                // current user is the target receiver
                                                contact = await AddContactAsync(message.SenderEmail, _currentAccountEmail);
                                            }
                                            else
                                            {
                                                // current user got a message from another device, add it as contact
                                                contact = await AddContactAsync(message.ReceiverMail, _currentAccountEmail);
                                            }

                                            // When AddContactAsync returns null the message is not
                                            // stored, yet the version still moves past it at the
                                            // end of the page.
                                            if (contact != null)
                                            {
                                                contacts.Add(contact);
                                            }

                                            // profile update needed by default:
                                            _profileUpdateNeeded = true;
                                        }

                                        if (contact != null)
                                        {
                                            // Incoming items start unread, keep the server guid
                                            // and timestamp, and take the local receive time as
                                            // ClientTimestamp.
                                            var chatItem = new ChatItem
                                            {
                                                Account = _currentAccountEmail,
                                                ChatItemType = message.ItemType,
                                                ServerGuid = message.Guid,
                                                ContactId = contact.Id,
                                                ServerTimestamp = message.ServerTimestamp,
                                                ClientTimestamp = DateTime.Now.Ticks,
                                                Message = message.Message,
                                                NotReaded = true
                                            };
                                            // A message whose sender is the current account, sent
                                            // from another device, is stored as the account's own.
                                            if (_currentAccountEmail == message.SenderEmail)
                                            {
                                                chatItem.CreatedByMe = true;
                                            }

                                            if (message.ItemType == (int)MessageType.Picture || message.ItemType == (int)MessageType.GIF)
                                            {
                                                // Pictures will be stored on storage and serialized
                                                chatItem.ImageName = Guid.NewGuid().ToString();
                                                // The thumbnail file is created under a random name
                                                // that is also the item's ImageName.
                                                var thumbFile = await _fileService.CreateFileAsync("thumbnails", chatItem.ImageName);
                                                using (var toStream = await thumbFile.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                                                {
                                                    // A picture sent without thumbnail bytes is stored with an
                                                    // empty thumbnail file.
                                                    if (message.Thumbnail != null)
                                                    {
                                                        toStream.Write(message.Thumbnail, 0, message.Thumbnail.Length);
                                                    }
                                                    toStream.Flush();
                                                    // The item row is inserted while the thumbnail
                                                    // stream is still open, after its bytes have been
                                                    // flushed to the file.
                                                    await _sqliteService.InsertChatItem(chatItem, _currentAccountEmail);
                                                    toStream.Seek(0, SeekOrigin.Begin);
                                                }

                                                // The event needs both a listener and a nonzero Id
                                                // from the insert.
                                                if (NewChatItemArrived != null && chatItem.Id != 0)
                                                {
                                                    NewChatItemArrived(chatItem, thumbFile.Path);
                                                }

                                                // if picture saving enabled and not a gif, save image on device
                                                if (ServiceLocator.Current.GetInstance<ISettingsService>().GetPictureSavingSetting() && message.ItemType != (int)MessageType.GIF)
                                                {
                                                    // The thumbnail file is reopened and passed to the
                                                    // image provider under the same image name; the
                                                    // setting is read through the service locator for
                                                    // each such message.
                                                    using (var imageStream = await thumbFile.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                                                    {
                                                        await _imageProvider.SaveImageOnDeviceFolder(imageStream, chatItem.ImageName);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Non-picture items have no file and are inserted
                                                // directly.
                                                await _sqliteService.InsertChatItem(chatItem, _currentAccountEmail);
                                                if (NewChatItemArrived != null && chatItem.Id != 0)
                                                {
                                                    NewChatItemArrived(chatItem, null);
                                                }
                                            }
                                        }
                                    }
                                }

                                // The version is the Guid of the last item in the server's page
                                // order, not the sorted order, and is stored so the next run
                                // resumes from there.
                                version = messages.Item[messages.Item.Count - 1].Guid;
                                await _sqliteService.UpdateMessageVersion(version);
                            }

                            // repeat until everything is read
                            if (messages.HasMore == false && messages.Success)
                            {
                                // With HasMore true the loop fetches the next page at once,
                                // starting from the version just stored.
                                break;
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // Cancellation ends the run without raising CommunicationFailed.
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception)
                        {
                            // Any other error ends this run, as a failure does; the next new
                            // message or hub connection fetches again.
                            break;
                        }
                    }

            }, cancellationToken);
          
        }

        /// <summary>
        /// The same object is stored and then queued, so the send loop later updates the instance
        /// whose row was inserted. Without an image path the list item gets no ImagePath.
        /// </summary>
        private async Task<ChatListItem> SaveChatItem(ChatItem chatItem, string contactName, string imagePath = null)
        {
            await _sqliteService.InsertChatItem(chatItem);
            _sendQueue.Enqueue(chatItem);
            if (string.IsNullOrEmpty(imagePath))
            {
                return new ChatListItem(chatItem, contactName);
            }
            
            return new ChatListItem(chatItem, contactName, imagePath);
        }

        /// <summary>
        /// Sends own name, client stamp and image only while ServerTimeStamp &lt; ClientTimeStamp,
        /// and on success stores the stamp the server returns. E.g. server 10 and client 12 sends;
        /// a reply of 12 is saved and 12 &lt; 12 is false, so the next pass skips. A failed save is
        /// retried on the next send-loop pass.
        /// </summary>
        private async Task SendMyProfileAsync(CancellationToken cancellationToken)
        {
            var myProfile = await GetMyProfileAsync();

            if (myProfile != null && myProfile.ServerTimeStamp < myProfile.ClientTimeStamp)
            {
                var profile = new ProfileModel
                {
                    Name = myProfile.Name,
                    ClientTimestamp = myProfile.ClientTimeStamp
                };
                
                // A missing image file sends the profile without a thumbnail.
                var imageBytes = await _fileService.GetBytesAsync("contacts", myProfile.ImageName);
                if (imageBytes != null)
                {
                    profile.Thumbnail = imageBytes;
                }

                var sendResult = await _server.SaveProfileAsync(profile, cancellationToken);
                if (sendResult.Success)
                {
                    myProfile.ServerTimeStamp = sendResult.Item;
                    await _profileService.SaveProfileAsync(myProfile);
                }
            }
        }

        /// <summary>
        /// Sending is raised only past 1024 transferred bytes and then on every later progress
        /// report; e.g. 800 raises nothing, 2048 raises Sending.
        /// </summary>
        private void server_SendProgress(long bytesTransferred, int itemId)
        {
            if (bytesTransferred > 1024)
            {
                // one chunk must be transferred successfully        
                RaiseMessageStatusChanged(itemId, SendingStatus.Sending, 0, null);
            }
        }

        /// <summary>
        /// Sends one request with each non-blocked contact's address and stored server stamp. For
        /// every returned profile it replaces the contact's image file or clears its image name,
        /// stores the new stamp, and reports all changes in one ContactsUpdated. On
        /// AuthenticationFailed it raises CommunicationFailed and stops both service and hub; other
        /// failures end the call silently.
        /// </summary>
        private async Task UpdateAllProfilesAsync(string currentAccountEmail, CancellationToken token)
        {
            var updateContacts = await _sqliteService.GetMyNotBlockedContacts();
            if (updateContacts.Any())
            {
                var request = new CommunicationListMessage<ProfileModel>();
                request.Item = new List<ProfileModel>();
                foreach (var contact in updateContacts)
                {
                    // Addresses are compared exactly, so two contacts with the same address add
                    // one entry and only the first one's stamp is sent.
                    if (request.Item.All(a => a.Email != contact.Email))
                    {
                        request.Item.Add(new ProfileModel
                        {
                            Email = contact.Email,
                            ServerTimestamp = contact.ServerTimeStamp
                        });
                    }
                }

                if (!request.Item.Any())
                {
                    return;
                }

                var response = await _server.ReadProfilesAsync(request, token);
                if (response.Success)
                {
                    var updateContactsList = new List<ContactListItem>();
                    foreach (var profile in response.Item)
                    {
                        // The server must return only addresses that were sent, spelled the same,
                        // or First throws; with duplicate addresses the first contact is the one
                        // updated.
                        var currentContact = updateContacts.First(c => c.Email == profile.Email);
                        if (!string.IsNullOrWhiteSpace(currentContact.ImageName))
                        {
                            // The old image file is deleted before a new one is written or the
                            // image name is cleared.
                            var oldFile = await _fileService.GetFileAsync("contacts", currentContact.ImageName);
                            if (oldFile != null)
                            {
                                await oldFile.DeleteAsync();
                            }
                        }

                        string imagePath;
                        if (profile.Thumbnail == null)
                        {
                            // Without a thumbnail the contact's name is left as it was; a new name
                            // is taken only together with a thumbnail.
                            currentContact.ImageName = null;
                            imagePath = "ms-appx:///Assets/PeopleIcon.png";
                        }
                        else
                        {
                            currentContact.ImageName = Guid.NewGuid().ToString();
                            var imageFile = await _fileService.CreateFileAsync("contacts", currentContact.ImageName, profile.Thumbnail);
                            if (!string.IsNullOrWhiteSpace(profile.Name))
                            {
                                currentContact.Name = profile.Name;
                            }

                            imagePath = imageFile.Path;
                        }

                        // The returned stamp is stored, so the next request for this contact sends
                        // it.
                        currentContact.ServerTimeStamp = profile.ServerTimestamp;
                        await _sqliteService.UpdateContact(currentContact);

                        var contactListItem = new ContactListItem(currentContact, imagePath);
                        updateContactsList.Add(contactListItem);
                    }

                    if (ContactsUpdated != null)
                    {
                        ContactsUpdated(updateContactsList);
                    }
                }
                else
                {
                    // Only an authentication failure stops the service and the hub; any other
                    // error leaves the loop running for the next flagged pass.
                    if (response.Error == CommunicationError.AuthenticationFailed)
                    {
                        if (CommunicationFailed != null)
                        {
                            CommunicationFailed(response.Error);
                        }

                        StopService();
                        StopHub();
                    }
                }
            }
        }

        private async Task UpdateChatItem(ChatItem chatItem)
        {
            await _sqliteService.UpdateChatItem(chatItem);
        }

        /// <summary>
        /// Waits for the own profile, polling every 50 ms while it is null, then asks the server
        /// for its profile timestamp. If that is newer, it downloads the profile and overwrites the
        /// local name, both stamps and, when the server sends one, the image.
        /// </summary>
        private async Task UpdateProfile(CancellationToken cancellationToken = default(CancellationToken))
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var profile = await GetMyProfileAsync();

                    if (profile == null)
                    {
                        // This delay ignores the token, but the loop condition checks cancellation
                        // before the next try.
                        await Task.Delay(50);

                        continue;
                    }

                    var timestampResponse = await _server.GetProfileTimestampAsync(cancellationToken);
                    // E.g. server 20 against a stored 15 downloads the profile; an equal or older
                    // stamp ends the method without changes.
                    if (timestampResponse != null && timestampResponse.Success && timestampResponse.Item > profile.ServerTimeStamp)
                    {
                        var serverProfile = await GetServerAccount(profile.Email, cancellationToken);
                        if (serverProfile != null)
                        {
                            profile.Name = serverProfile.Name;
                            profile.ServerTimeStamp = serverProfile.ServerTimestamp;
                            // Setting ClientTimeStamp equal to the server stamp keeps
                            // SendMyProfileAsync, which sends only while ServerTimeStamp <
                            // ClientTimeStamp, from sending the downloaded profile back.
                            profile.ClientTimeStamp = serverProfile.ServerTimestamp;
                            if (serverProfile.Thumbnail != null) 
                            {
                                var serverImagePath = await _profileService.SaveNewProfileImageFromByteArrayAsync(serverProfile.Thumbnail);
                                // A failed write returns null and keeps the stored image name.
                                if (serverImagePath != null)
                                {
                                    // Only the file name of the returned path is kept as
                                    // ImageName.
                                    profile.ImageName = Path.GetFileName(serverImagePath);
                                }
                            }

                            await _profileService.SaveProfileAsync(profile);
                        }
                    }
                }
                catch
                {
                    // Any error restarts the attempt after 3 seconds. The loop ends only on
                    // success or cancellation.
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    continue;
                }

                // finished
                return;
            }
        }

        /// <summary>
        /// Works like the file overload but reads the picture from a stream; the caller keeps the
        /// stream, and it is not disposed here.
        /// </summary>
        public async Task<ChatListItem> AddChatItemAsync(Contact contact, Stream asset, string currentAccountEmail, int itemType)
        {
            if (asset != null)
            {
                var chatItem = this.CreateChatItem(contact, currentAccountEmail, null, itemType);
                var myProfile = await this.GetMyProfileAsync();
                if (await this._fileService.CopyThumbnailAsync(asset, "thumbnails", chatItem.ImageName, ClientSettings.SendFileSize))
                {
                    var localPath = await this._fileService.GetFilePathAsync("thumbnails", chatItem.ImageName);
                    return await this.SaveChatItem(chatItem, myProfile.Name, localPath);
                }
            }
            return null;
        }

        /// <summary>
        /// Removes all friends from the server, the client table stays unchanged 
        /// </summary>
        public async Task<bool> RemoveFriendsFromServer()
        {

            // The device id from the local store identifies this device to the server, and the
            // server's result is returned unchanged.
            string deviceId = await _sqliteService.GetDeviceId();
            return await _server.RemoveAllFriends(deviceId);
           
        }


    }
}
