/*
 * Holds the user's own profile for the profile page: email, name, image path, and a WorkingOnIt
 * flag that is raised during each async operation. LoadAsync and LoadAsyncV1 fill these fields
 * from the profile service and turn the stored image name into a file path in the "contacts"
 * folder. LoadAsyncV1 falls back to LoadAsync when its source returns nothing. SaveAsync writes
 * the name back only when it has changed, stamping it with the current UTC ticks.
 */
using System.Threading;
using System.Threading.Tasks;
using Common.Models;
using Common.Services.Interfaces;
using GalaSoft.MvvmLight;
using CommonServiceLocator;
using IFileService = Common.Services.Interfaces.IFileService;

namespace Common.ViewModel
{
    public class ProfileViewModel : ViewModelBase
    {
        private readonly IFileService _fileService;
        private readonly IProfileService _profileService;
        private string _email;
        private string _imagePath;
        private string _name;
        private bool _workingOnIt;

        public ProfileViewModel(IProfileService service, IFileService fileService)
        {
            _profileService = service;
            _fileService = fileService;
        }

        /// <summary>
        /// Each setter goes through Set, which raises property-changed notifications only when the
        /// value actually changes.
        /// </summary>
        public string Email
        {
            get { return _email; }
            set { Set(ref _email, value); }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public string ImagePath
        {
            get { return _imagePath; }
            set { Set(ref _imagePath, value); }
        }

        public bool WorkingOnIt
        {
            get { return _workingOnIt; }
            set { Set(ref _workingOnIt, value); }
        }

        public async Task LoadAsync()
        {
            WorkingOnIt = true;
            var myContact = await _profileService.GetMyProfileAsync();
            // With no stored profile yet the fields stay as they are; SaveAsync then saves nothing.
            if (myContact != null)
            {
                Email = myContact.Email;
                Name = string.IsNullOrEmpty(myContact.Name) ? string.Empty : myContact.Name;
                var imageFullPath = await _fileService.GetFilePathAsync("contacts", myContact.ImageName);
                ImagePath = imageFullPath;
            }
            WorkingOnIt = false;
        }

       
        public async Task LoadAsyncV1(CancellationToken cancellationToken = default(CancellationToken))
        {
            WorkingOnIt = true;
            var myContact = await _profileService.LoadMyProfileAsync();
            if (myContact == null)
            {
                // LoadAsync sets and clears WorkingOnIt itself, so returning right after it leaves
                // the flag false.
                await LoadAsync();
                return;
            }
            // A null or empty name becomes an empty string, so the bound Name is never null after
            // a load.
            Name = string.IsNullOrEmpty(myContact.Name) ? string.Empty : myContact.Name;
            Email = myContact.Email;
            var imageFullPath = await _fileService.GetFilePathAsync("contacts", myContact.ImageName);
            ImagePath = imageFullPath;
            WorkingOnIt = false;
        }



        public async Task SaveNewImageAsync(System.IO.Stream imageStream)
        {
            WorkingOnIt = true;
            // The service returns the new path, which replaces the displayed image directly.
            var newImagePath =  await _profileService.SaveNewProfileImageAsync(imageStream);
            ImagePath = newImagePath;

            WorkingOnIt = false;
        }

        public async Task<Contact> SaveAsync()
        {
            WorkingOnIt = true;
            var profile = await _profileService.GetMyProfileAsync();
            // Compares against a freshly loaded profile, not the one from the earlier load. For
            // example, stored "Ann" and Name "Ann " differ, so "Ann" is saved again with a new
            // timestamp.
            if (profile != null && profile.Name != Name)
            {
                profile.Name = Name.Trim();
                profile.ClientTimeStamp = System.DateTime.UtcNow.Ticks;
                await _profileService.SaveProfileAsync(profile);
            }

            WorkingOnIt = false;
            // Returns the profile even when nothing was saved, or null when no profile exists.
            return profile;
        }
    }
}
