/*
 * Keeps the list of blocked users in step between the server and the local contacts table. When
 * the server call succeeds, GetBlockedContactsAsync treats the server's list as authoritative. It
 * clears stale local IsBlocked flags, sets the flag on each listed contact found locally, and
 * builds list items with an image path. If the server call fails, it falls back to the contacts
 * flagged locally. Block and unblock send the request to the server first and update the local
 * flag only after a successful response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Services.Interfaces;

using Common.Models;


namespace Common.Services
{

    public class BlockedContactsService : IBlockedContactsService
    {
        private readonly IFileService _fileService;
        private readonly ICommunicationService _server;
        private readonly ISQLiteService _sqliteService;

        public BlockedContactsService(ICommunicationService communicationService, IFileService fileService, ISQLiteService sqlservice)
        {
            _server = communicationService;
            _fileService = fileService;
            _sqliteService = sqlservice;

        }

        public async Task<IList<ContactListItem>> GetBlockedContactsAsync()
        {
            // Loaded before the server call; both the sync branch and the offline fallback below
            // work from this list.
            IList<Contact> contactTable = await _sqliteService.GetMyContacts();
            IList<ContactListItem> contactListItems = new List<ContactListItem>();
            // Item holds the blocked email addresses and is only read when Success is true.
            var blockedUserEmails = await _server.GetBlockedUsersAsync();
            string imageFullPath = null;

            if (blockedUserEmails.Success)
            {
                // Local flags of contacts the server no longer lists are cleared first, so the
                // offline fallback does not show them.
                foreach (var contact in contactTable.Where(c => c.IsBlocked && !blockedUserEmails.Item.Contains(c.Email)))
                {
                    contact.IsBlocked = false;
                    await _sqliteService.UpdateContact(contact);
                }

                // An empty server list returns an empty result, because any locally flagged
                // contacts were just cleared above.
                if (!blockedUserEmails.Item.Any())
                {
                    return contactListItems;
                }

                foreach (var email in blockedUserEmails.Item)
                {
                    // A blocked user with no local contact still appears in the list, with only
                    // the email and the default image.
                    var contactListItem = new ContactListItem();
                    contactListItem.Email = email;
                    // The == comparison is exact and case-sensitive, so a local contact whose
                    // email differs only in case is treated as unknown.
                    Contact blockedContactInLocalData = contactTable.FirstOrDefault(c => c.Email == email);
                    if (blockedContactInLocalData != null)
                    {
                        blockedContactInLocalData.IsBlocked = true;
                        await _sqliteService.UpdateContact(blockedContactInLocalData);
                        contactListItem = new ContactListItem(blockedContactInLocalData);

                        if (string.IsNullOrWhiteSpace(blockedContactInLocalData.ImageName))
                        {
                            contactListItem.ImagePath = GetDefaultContactImagePath();
                        }
                        else //load from file
                        {
                            // If the file service returns no path for the image name, the default
                            // icon is used instead.
                            var path = await _fileService.GetFilePathAsync("contacts",
                                blockedContactInLocalData.ImageName);
                            if (string.IsNullOrEmpty(path))
                            {
                                contactListItem.ImagePath = GetDefaultContactImagePath();
                            }
                            else
                            {
                                contactListItem.ImagePath = path;
                            }
                        }
                    }
                    else
                    {
                        contactListItem.ImagePath = GetDefaultContactImagePath();
                    }

                    contactListItems.Add(contactListItem);
                }
                return contactListItems;
            }


            // This is the fallback when the server call fails: only locally flagged contacts are
            // listed, and no flags are changed.
            foreach (var contact in contactTable)
            {
                if (contact.IsBlocked)
                {
                    var clistitem = new ContactListItem(contact);

                    if (string.IsNullOrWhiteSpace(contact.ImageName))
                    {
                        clistitem.ImagePath = GetDefaultContactImagePath();
                    }
                    else //load from file
                    {
                        imageFullPath = await _fileService.GetFilePathAsync("contacts",
                            contact.ImageName);
                        clistitem.ImagePath = string.IsNullOrEmpty(imageFullPath) ? GetDefaultContactImagePath() : imageFullPath;
                    }
                    contactListItems.Add(new ContactListItem(clistitem));
                }
            }

            return contactListItems;
        }

        public async Task<bool> BlockContactAsync(string email)
        {
            var response = await _server.BlockContactAsync(new MyInfoCommunicationModel { Email = email });
            // A failed server response leaves local data untouched and returns false.
            if (!response.Success) return false;
            //Check if Response is succesfull!!!
            var contact = await _sqliteService.GetContactByEmail(email);
            // A contact that is not stored locally still counts as blocked, since the server
            // already accepted the request.
            if (contact != null)
            {
                contact.IsBlocked = true;
                await _sqliteService.UpdateContact(contact);
            }
            return true;
        }

        /// <summary>
        /// Mirrors BlockContactAsync, but sends only the email and clears the local flag instead of
        /// setting it.
        /// </summary>
        public async Task<bool> UnblockContactAsync(string email)
        {
            var response = await _server.UnblockContactAsync(email);
            if (!response.Success) return false;
            //Check if Response is succesfull!!!
            var contact = await _sqliteService.GetContactByEmail(email);
            if (contact != null)
            {
                contact.IsBlocked = false;
                await _sqliteService.UpdateContact(contact);
            }
            return true;
        }

        /// <summary>
        /// The ms-appx scheme resolves against the Assets folder of the app package.
        /// </summary>
        private string GetDefaultContactImagePath()
        {
            return
                @"ms-appx:///Assets/PeopleIcon.png";
        }
    }
}
