/*
 * A chat message row stored by SQLite.
 */
using SQLite;

namespace Common.Models
{
    public class ChatItem
    {
        /// <summary>
        /// SQLite assigns the key on insert, so a new item has 0 until it is inserted.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Guid { get; set; }

        /// <summary>
        /// Null until the server has accepted the item.
        /// </summary>
        public string ServerGuid { get; set; }

        public int ContactId { get; set; }

        public string Account { get; set; }

        public long ClientTimestamp { get; set; }

        public long ServerTimestamp { get; set; }

        public bool CreatedByMe { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Holds a MessageType value as an int, named by the ChatItemType constants.
        /// </summary>
        public int ChatItemType { get; set; }

        public string ImageName { get; set; }

        public bool NotReaded { get; set; }
    }
}
