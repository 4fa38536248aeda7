/*
 * Answers phone-book questions by querying the Android contacts provider through Read, which
 * returns the first column of every matching row as strings. Contact ids are taken from the e-mail
 * rows, so only entries with an address are found. GetContact then builds one contact from four
 * more queries by that id. GetDeviceContacts runs the whole scan on a worker task and adds each
 * thumbnail, while the e-mail lookup leaves Thumbnail null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Provider;
using Common.Models;
using Common.Services.Interfaces;
using Email = Android.Provider.ContactsContract.CommonDataKinds.Email;
using Phone = Android.Provider.ContactsContract.CommonDataKinds.Phone;
using StructuredName = Android.Provider.ContactsContract.CommonDataKinds.StructuredName;

namespace GalleNix.Droid.Services
{
    /// <summary>
    /// Reads the phone book through ContactsContract. Only entries with an e-mail address count as device contacts.
    /// </summary>
    public class DeviceContactInfoProvider : IDeviceContactInfoProvider
    {
        /// <summary>
        /// The contact id goes in as a selection argument, never into the selection text.
        /// </summary>
        private static readonly string ByContact = Email.InterfaceConsts.ContactId + "=?";

        public Task<DeviceContact> GetDeviceContactByEmailAsync(string email)
        {
            // Takes the first contact whose address equals the e-mail exactly; no match gives null
            // and no contact queries.
            var id = Read(Email.ContentUri, Email.InterfaceConsts.ContactId, Email.Address + "=?", email).FirstOrDefault();
            return Task.FromResult(id == null ? null : GetContact(id));
        }

        public Task<Stream> GetDeviceContactThumbnail(string id)
        {
            // long.Parse throws on an id that is not a number. The ids this class passes come from
            // the provider's contact-id column.
            var contactUri = ContentUris.WithAppendedId(ContactsContract.Contacts.ContentUri, long.Parse(id));
            return Task.FromResult(ContactsContract.Contacts.OpenContactPhotoInputStream(Application.Context.ContentResolver, contactUri));
        }

        public Task<IEnumerable<DeviceContact>> GetDeviceContacts(CancellationToken cancellationToken)
        {
            // A contact with three addresses has three e-mail rows with the same id, so Distinct
            // keeps one contact per id. A null selection reads every e-mail row.
            return Task.Run(() => (IEnumerable<DeviceContact>)Read(Email.ContentUri, Email.InterfaceConsts.ContactId, null).Distinct().Select(id =>
            {
                // Checked before each contact, so cancelling stops the scan between contacts and
                // the task ends cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                var contact = GetContact(id);
                // Reading Result does not wait here, because GetDeviceContactThumbnail returns an
                // already finished task.
                contact.Thumbnail = GetDeviceContactThumbnail(id).Result;
                return contact;
            }).ToArray(), cancellationToken);
        }

        /// <summary>
        /// Without the thumbnail: the lookup by e-mail's callers fetch it themselves when they need it.
        /// </summary>
        private DeviceContact GetContact(string id)
        {
            return new DeviceContact
            {
                Id = id,
                DisplayName = Read(ContactsContract.Contacts.ContentUri, ContactsContract.Contacts.InterfaceConsts.DisplayName, ContactsContract.Contacts.InterfaceConsts.Id + "=?", id).FirstOrDefault(),
                FirstName = Read(ContactsContract.Data.ContentUri, StructuredName.GivenName, ByContact + " AND " + ContactsContract.DataColumns.Mimetype + "=?", id, StructuredName.ContentItemType).FirstOrDefault(),
                Emails = Read(Email.ContentUri, Email.Address, ByContact, id),
                PhoneNumbers = Read(Phone.ContentUri, Phone.Number, ByContact, id)
            };
        }

        private static List<string> Read(Android.Net.Uri uri, string column, string selection, params string[] selectionArgs)
        {
            var values = new List<string>();
            // An empty argument array is passed as null, for selections that have no placeholder
            // or no selection at all.
            using (var cursor = Application.Context.ContentResolver.Query(uri, new[] { column }, selection, selectionArgs.Length == 0 ? null : selectionArgs, null))
            {
                // A null cursor yields an empty list rather than an exception.
                while (cursor != null && cursor.MoveToNext())
                {
                    values.Add(cursor.GetString(0));
                }
            }
            return values;
        }
    }
}
