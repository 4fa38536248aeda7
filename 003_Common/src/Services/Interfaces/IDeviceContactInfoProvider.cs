using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services.Interfaces
{
    /// <summary>
    /// Reads the phone book.
    /// </summary>
    public interface IDeviceContactInfoProvider
    {
        /// <summary>
        /// Null when no entry has this e-mail.
        /// </summary>
        Task<DeviceContact> GetDeviceContactByEmailAsync(string email);

        /// <summary>
        /// Null when the entry has no picture; the caller disposes the stream.
        /// </summary>
        Task<Stream> GetDeviceContactThumbnail(string id);

        /// <summary>
        /// The entries that have an e-mail.
        /// </summary>
        Task<IEnumerable<DeviceContact>> GetDeviceContacts(CancellationToken cancellationToken);
    }
}
