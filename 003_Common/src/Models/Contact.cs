/*
 * A contact row stored by SQLite.
 */
using SQLite;

namespace Common.Models
{
    public class Contact
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Account { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Virtual, so ContactListItem can raise a change event whenever the name is set.
        /// </summary>
        public virtual string Name { get; set; }

        public string ImageName { get; set; }

        public long ClientTimeStamp { get; set; }

        public long ServerTimeStamp { get; set; }

        public bool IsBlocked { get; set; }

        public int OrderIndex { get; set; }
    }
}
