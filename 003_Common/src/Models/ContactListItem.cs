/*
 * Adds list state to Contact: a resolved image path, selection and a new-message flag. It raises
 * PropertyChanged when these or Name are set, so bound views follow them. The copying constructors
 * take a snapshot of a stored Contact, and the list item is independent of it afterwards.
 */
using System.ComponentModel;

namespace Common.Models
{
    /// <summary>
    /// A contact with its list state; not a table row, so pass a plain Contact to SQLite.
    /// </summary>
    public class ContactListItem : Contact, INotifyPropertyChanged
    {
        private string _imagePath;
        private bool _isSelected;
        private bool _hasNewMessages;

        /// <summary>
        /// Leaves every field at its default.
        /// </summary>
        public ContactListItem()
        {
        }

        /// <summary>
        /// Each Contact field is copied. Name goes through the override, but no handler can be
        /// attached yet, so no event is raised.
        /// </summary>
        public ContactListItem(Contact contact)
        {
            Id = contact.Id;
            Account = contact.Account;
            Email = contact.Email;
            Name = contact.Name;
            ImageName = contact.ImageName;
            ClientTimeStamp = contact.ClientTimeStamp;
            ServerTimeStamp = contact.ServerTimeStamp;
            IsBlocked = contact.IsBlocked;
            OrderIndex = contact.OrderIndex;
        }

        /// <summary>
        /// ImagePath is the caller's resolved path, kept apart from ImageName.
        /// </summary>
        public ContactListItem(Contact contact, string imagePath) : this(contact)
        {
            ImagePath = imagePath;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string Name
        {
            get { return base.Name; }
            // The base name is stored first, so handlers read the new value. The event fires even
            // when the value is unchanged.
            set { base.Name = value; RaisePropertyChanged("Name"); }
        }

        public string ImagePath
        {
            get { return _imagePath; }
            set { _imagePath = value; RaisePropertyChanged("ImagePath"); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; RaisePropertyChanged("IsSelected"); }
        }

        public bool HasNewMessages
        {
            get { return _hasNewMessages; }
            set { _hasNewMessages = value; RaisePropertyChanged("HasNewMessages"); }
        }

        /// <summary>
        /// The handler is copied to a local first, so removing the last subscriber between the
        /// check and the call cannot cause a null call.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
