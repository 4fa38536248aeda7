/*
 * Keeps the signed-in user's own contact profile, caching it per account and storing it through
 * the SQLite service, with its picture as a file in the "contacts" folder. GetMyProfileAsync is
 * the read path: it rereads the row whenever the cache is empty or the account's username changed.
 * SaveProfileAsync inserts or updates and then clears the cache, so the next read reloads the
 * stored row. The image methods write the new file under a fresh GUID name before deleting the old
 * one. LoadMyProfileAsync pulls the server's copy, merges name, stamps and thumbnail, and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Common.Services
{
    public class ProfileService : Interfaces.IProfileService
    {
        private readonly Interfaces.IAccountService _accountService;
        readonly Interfaces.ICommunicationService _commService;
        readonly Interfaces.IFileService _fileService;
        readonly Interfaces.ISQLiteService _sqliteService;
        /// <summary>
        /// Cached profile. Null means the next GetMyProfileAsync call queries the database; saves
        /// and image changes set it back to null.
        /// </summary>
        private Models.Contact _myProfile;
        /// <summary>
        /// Account the cache belongs to. Only its Username is compared, to detect a switch of
        /// account.
        /// </summary>
        private Models.Account currentAccount;

        public ProfileService(Interfaces.IFileService fileService, Interfaces.IAccountService accountService, Interfaces.ICommunicationService commService, Interfaces.ISQLiteService sqliteService)
        {
            _fileService = fileService;
            _accountService = accountService;
            _commService = commService;
            _sqliteService = sqliteService;
        }

        public async Task PrepareProfileAsync()
        {
            var currentProfile = await GetMyProfileAsync();
            // This local shadows the field and is used only to build a new profile.
            var currentAccount = _accountService.GetCurrentAccount();
            if (currentProfile == null || string.IsNullOrWhiteSpace(currentProfile.ImageName))
            {
                var imageName = Guid.NewGuid().ToString();
                await _fileService.CreateFileAsync("contacts", imageName);
                // A new profile has Id 0, so SaveProfileAsync inserts a row. An existing profile
                // keeps its Id, name and stamps and is updated with the image name only.
                if (currentProfile != null)
                    currentProfile.ImageName = imageName;
                await SaveProfileAsync(currentProfile ?? new Models.Contact { Id = 0, Account = currentAccount.Username.ToLowerInvariant(), Email = currentAccount.Username.ToLowerInvariant(), ImageName = imageName, ClientTimeStamp = 0 });
            }
        }

        /// <summary>
        /// Same flow as PrepareProfileAsync, but also sets Name. An existing profile that already
        /// has an image name is left untouched, name included.
        /// </summary>
        public async Task PrepareProfileAsyncV1(string name)
        {
            var currentProfile = await GetMyProfileAsync();
            var currentAccount = _accountService.GetCurrentAccount();
            if (currentProfile == null || string.IsNullOrWhiteSpace(currentProfile.ImageName))
            {
                var imageName = Guid.NewGuid().ToString();
                await _fileService.CreateFileAsync("contacts", imageName);
                if (currentProfile != null)
                {
                    currentProfile.ImageName = imageName;
                    currentProfile.Name = name;
                }
                await SaveProfileAsync(currentProfile ?? new Models.Contact { Id = 0, Account = currentAccount.Username.ToLowerInvariant(), Name = name, Email = currentAccount.Username.ToLowerInvariant(), ImageName = imageName, ClientTimeStamp = 0 });
            }
        }

        public async Task<Models.Contact> GetMyProfileAsync()
        {
            var acc = _accountService.GetCurrentAccount();
            // On the first call _myProfile is null, so the check stops there and never reads the
            // still-null field. If no row exists, _myProfile stays null and every call queries
            // again.
            if (_myProfile == null || acc.Username != currentAccount.Username)
            {
                currentAccount = acc;
                _myProfile = await GetProfileAsync(currentAccount.Username);
            }
            return _myProfile;
        }

        public async Task SaveProfileAsync(Models.Contact contact)
        {
            // An Id above zero updates the row. Zero or a negative Id inserts one.
            if (contact.Id > 0)
                await _sqliteService.UpdateContact(contact);
            else
                await _sqliteService.InsertContact(contact);
            _myProfile = null;
        }

        public async Task<string> SaveNewProfileImageAsync(System.IO.Stream pickedFile)
        {
            var profile = await GetMyProfileAsync();
            // The cache is cleared up front. The profile object read above is still changed and
            // saved below.
            _myProfile = null;
            var oldFile = await _fileService.GetFileAsync("contacts", profile.ImageName);
            profile.ImageName = Guid.NewGuid().ToString();
            if (pickedFile == null)
            {
                if (oldFile != null)
                    await oldFile.DeleteAsync();
                profile.ImageName = null;
                // The client stamp is the current UTC time in ticks.
                profile.ClientTimeStamp = DateTime.UtcNow.Ticks;
                profile.ImageName = "DefaultImage";
                await SaveProfileAsync(profile);
            }
            else
            {
                // If the thumbnail copy fails, nothing is saved and null is returned; the old file
                // is deleted only after the copy succeeded.
                if (await _fileService.CopyThumbnailAsync(pickedFile, "contacts", profile.ImageName, Helper.ClientSettings.ContactThumbnailSize))
                {
                    if (oldFile != null)
                        await oldFile.DeleteAsync();
                    profile.ClientTimeStamp = DateTime.UtcNow.Ticks;
                    await SaveProfileAsync(profile);
                    // On success the caller gets the full path of the new thumbnail file.
                    var path = await _fileService.GetFilePathAsync("contacts", profile.ImageName);
                    return path;
                }
            }

            return null;
        }

        public async Task<string> SaveNewProfileImageFromByteArrayAsync(byte[] data)
        {
            var profile = await GetMyProfileAsync();
            _myProfile = null;
            // Without a stored profile, nothing is written.
            if (profile == null)
                return null;

            var oldImageName = profile.ImageName;
            profile.ImageName = Guid.NewGuid().ToString();

            if (await _fileService.WriteByteArrayAsync(data, "contacts", profile.ImageName))
            {
                // The old file is deleted only after the new one is written. There is none to
                // delete when the profile had no image name.
                if (!string.IsNullOrEmpty(oldImageName))
                {
                    var oldFile = await _fileService.GetFileAsync("contacts", oldImageName);
                    if (oldFile != null)
                        await oldFile.DeleteAsync();
                }

                await SaveProfileAsync(profile);
                var path = await _fileService.GetFilePathAsync("contacts", profile.ImageName);
                return path;
            }

            return null;
        }

        private async Task<Models.Contact> GetProfileAsync(string profileEmail)
        {
            // The lookup uses the account's username as the email. PrepareProfileAsync stores the
            // lowercased username in the Email field.
            var profile = await _sqliteService.GetContactByEmail(profileEmail);
            return profile;
        }

        public async Task<Models.Contact> LoadMyProfileAsync()
        {
            var profile = await GetMyProfileAsync();
            if (profile == null)
                return null;
            // Asks the server for the single profile matching the stored email.
            var response = await _commService.ReadProfilesAsync(new CommunicationListMessage<ProfileModel>
            {
                Item = new List<ProfileModel>
                {
                    new ProfileModel
                    {
                        Email = profile.Email
                    }
                }
            });

            if (response.Success)
            {
                var serverAccount = response.Item.FirstOrDefault();
                if (serverAccount != null)
                {
                    // _myProfile is the same object as profile, because GetMyProfileAsync cached
                    // it just above. Both stamps take the server value.
                    _myProfile.Name = serverAccount.Name;
                    _myProfile.ServerTimeStamp = serverAccount.ServerTimestamp;
                    _myProfile.ClientTimeStamp = serverAccount.ServerTimestamp;
                    await SaveProfileAsync(_myProfile);
                    // The save cleared the cache, so this reloads _myProfile from the stored row
                    // before it is used again.
                    await GetMyProfileAsync();
                    if (serverAccount.Thumbnail != null)
                    {
                        // This call saves the new image name itself and clears the cache, hence
                        // the reload that follows.
                        string path = await SaveNewProfileImageFromByteArrayAsync(serverAccount.Thumbnail);
                        await GetMyProfileAsync();
                        // The path's file name is the new GUID image name. If the write failed,
                        // the path is null and the stored image name is kept.
                        if (path != null)
                            _myProfile.ImageName = System.IO.Path.GetFileName(path);
                    }
                    // Saves the merged profile once more, then returns a freshly read copy.
                    await SaveProfileAsync(_myProfile);
                    return await GetMyProfileAsync();
                }
            }
            // Null is returned when the request fails or the server sends no profile.
            return null;
        }
    }
}
