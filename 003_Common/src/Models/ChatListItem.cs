using System.ComponentModel;

namespace Common.Models
{
    /// <summary>
    /// A chat item as a list shows it, with its sender name, image path and timestamp text.
    /// </summary>
    public class ChatListItem : INotifyPropertyChanged
    {
        private string _timestamp;

        /// <summary>
        /// Copies values from the item, so later changes to the ChatItem do not show here. Guid,
        /// Account, ImageName and NotReaded are not copied.
        /// </summary>
        public ChatListItem(ChatItem item, string senderName)
        {
            Id = item.Id;
            ContactId = item.ContactId;
            ChatItemType = item.ChatItemType;
            Message = item.Message;
            CreatedByMe = item.CreatedByMe;
            ServerGuid = item.ServerGuid;
            ServerTimestamp = item.ServerTimestamp;
            ClientTimestamp = item.ClientTimestamp;
            SenderName = senderName;
        }

        /// <summary>
        /// The caller supplies the image path; the item's ImageName is not used for it.
        /// </summary>
        public ChatListItem(ChatItem item, string senderName, string imagePath) : this(item, senderName)
        {
            ImagePath = imagePath;
        }

        /// <summary>
        /// Only the Timestamp setter raises this event, so a bound view refreshes on a new
        /// timestamp text but not when Message, ImagePath, ServerGuid or ShortTimestamp change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; private set; }

        public int ContactId { get; private set; }

        public int ChatItemType { get; set; }

        public string Message { get; set; }

        public string ImagePath { get; set; }

        public bool CreatedByMe { get; private set; }

        public string ServerGuid { get; set; }

        public long ServerTimestamp { get; set; }

        public long ClientTimestamp { get; private set; }

        public string SenderName { get; private set; }

        public string ShortTimestamp { get; set; }

        public string Timestamp
        {
            get { return _timestamp; }
            // The event fires on every set, even when the value is unchanged.
            set
            {
                _timestamp = value;
                // The handler is copied first, so a subscriber that leaves between the check and
                // the call cannot cause a null call.
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("Timestamp"));
            }
        }
    }
}
