/*
 * Keeps a bindable list of blocked contacts in sync with the blocked-contacts service and lets the
 * view block or unblock a contact by email. LoadAsync replaces the list with the service's current
 * entries. UnblockContact removes an entry from the list only after the service confirms the
 * unblock and the contact has been re-added through the chat service. WorkingOnIt is set to true
 * at the start of each async operation and back to false at its end, so the view can show a busy
 * state. Every change to the list is re-published through ContactsCollectionChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Common.Models;
using Common.Services.Interfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Views;
using CommonServiceLocator;

namespace Common.ViewModel
{
    public class BlockedContactViewModel : ViewModelBase
    {
        private readonly IBlockedContactsService _blockedContactsService;
        private readonly IChatService _chatService;
        private readonly IAccountService _accountService;

        public BlockedContactViewModel(IBlockedContactsService blockedContactsService, IChatService chatService,
            IAccountService accountService)
        {
            _blockedContactsService = blockedContactsService;
            _chatService = chatService;
            _accountService = accountService;
            BlockedContacts = new ObservableCollection<ContactListItem>();
            // Subscribed once, here, so every Add, Remove and Clear made by the methods below
            // reaches ContactsCollectionChanged subscribers.
            BlockedContacts.CollectionChanged += Contacts_CollectionChanged;
        }

        public ObservableCollection<ContactListItem> BlockedContacts { get; private set; }

        private bool _workingOnIt;

        public bool WorkingOnIt
        {
            get { return _workingOnIt; }
            set
            {
                if (_workingOnIt != value)
                {
                    _workingOnIt = value;
                    RaisePropertyChanged(() => WorkingOnIt);
                }
            }
        }

        /// <summary>
        /// This value is computed, so it raises no change notification of its own; the methods that
        /// change the list raise it by hand.
        /// </summary>
        public bool HasBlockedContacts
        {
            get
            {
                if (BlockedContacts != null && BlockedContacts.Any())
                    return true;
                return false;
            }
        }

        public async Task LoadAsync()
        {
            WorkingOnIt = true;
            // The list is cleared before the service call, so an empty result leaves it empty
            // rather than stale.
            BlockedContacts.Clear();
            var contacts = await _blockedContactsService.GetBlockedContactsAsync();
            if (contacts.Any())
            {
                foreach (var contact in contacts)
                {
                    BlockedContacts.Add(contact);
                }
            }
            RaisePropertyChanged(() => HasBlockedContacts);
            WorkingOnIt = false;
        }

        public async Task BlockContact(ContactListItem contact)
        {
            WorkingOnIt = true;
            await _blockedContactsService.BlockContactAsync(contact.Email);
            WorkingOnIt = false;
        }

        public async Task<bool> UnblockContact(ContactListItem contact)
        {
            WorkingOnIt = true;
            var result = await _blockedContactsService.UnblockContactAsync(contact.Email);
            // A false result means the service did not unblock the contact; the list is left
            // unchanged and a message box is shown instead.
            if (result)
            {
                // The unblocked contact is added back as a chat contact of the current account's
                // username.
                await _chatService.AddContactAsync(contact.Email, GetProfileEmail());
                // The entry is matched by Email rather than by reference, so a different
                // ContactListItem instance with the same address still removes the listed entry.
                BlockedContacts.Remove(BlockedContacts.FirstOrDefault(c => c.Email == contact.Email));
                RaisePropertyChanged(() => HasBlockedContacts);
            }
            else
            {
                await ServiceLocator.Current.GetInstance<IDialogService>()
                    .ShowMessageBox("Can`t unblock, contact not blocked", "Not blocked");
            }
            WorkingOnIt = false;
            return result;
        }

        private string GetProfileEmail()
        {
            return _accountService.GetCurrentAccount().Username;
        }

        /// <summary>
        /// Each subscriber receives the collection's own change arguments unchanged.
        /// </summary>
        public event Action<NotifyCollectionChangedEventArgs> ContactsCollectionChanged;

        private async void Contacts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ContactsCollectionChanged != null)
            {
                ContactsCollectionChanged(e);
            }
        }
    }
}
