using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Services.Interfaces;
using GalaSoft.MvvmLight;

namespace Common.ViewModel
{
    /// <summary>
    /// One contact's phone numbers and e-mails from the phone book, and its picture.
    /// </summary>
    public class ContactInfoViewModel : ViewModelBase
    {
        private readonly IDeviceContactInfoProvider _contactInfoProvider;
        private readonly IChatService _chatService;
        private readonly IAccountService _accountService;
        private IEnumerable<string> _phoneNumbers;
        private IEnumerable<string> _emails;
        private string _thumbnail;

        public ContactInfoViewModel(IDeviceContactInfoProvider contactInfoProvider, IChatService chatService, IAccountService accountService)
        {
            _contactInfoProvider = contactInfoProvider;
            _chatService = chatService;
            _accountService = accountService;
        }

        /// <summary>
        /// Null when the contact is not in the phone book.
        /// </summary>
        public IEnumerable<string> PhoneNumbers
        {
            get { return _phoneNumbers; }
            private set { Set(ref _phoneNumbers, value); }
        }

        public IEnumerable<string> Emails
        {
            get { return _emails; }
            private set { Set(ref _emails, value); }
        }

        /// <summary>
        /// The picture's file path; empty, never null, when there is none.
        /// </summary>
        public string Thumbnail
        {
            get { return _thumbnail; }
            private set { Set(ref _thumbnail, value); }
        }

        public async Task LoadContact(string email)
        {
            var deviceContact = await _contactInfoProvider.GetDeviceContactByEmailAsync(email);
            PhoneNumbers = deviceContact == null ? null : deviceContact.PhoneNumbers;
            Emails = deviceContact == null ? null : deviceContact.Emails;
            var contact = await _chatService.GetContactAsync(_accountService.GetCurrentAccount().Username, email);
            Thumbnail = contact == null || contact.ImagePath == null ? string.Empty : contact.ImagePath;
        }
    }
}
