using System.Collections.Generic;
using System.IO;

namespace Common.Models
{
    /// <summary>
    /// An entry of the phone book.
    /// </summary>
    public class DeviceContact
    {
        public string Id { get; set; }

        public string FirstName { get; set; }

        public string DisplayName { get; set; }

        public IEnumerable<string> Emails { get; set; }

        public IEnumerable<string> PhoneNumbers { get; set; }

        /// <summary>
        /// Null when the entry has no picture; the reader disposes it.
        /// </summary>
        public Stream Thumbnail { get; set; }
    }
}
