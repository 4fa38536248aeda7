/*
 * Asynchronous contract for the user's own profile, held as a Contact: prepare it (a V1 variant
 * takes a name), get or load it, save it, and store a new profile image from a stream or byte
 * array, which returns a string.
 */
using System.IO;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services.Interfaces
{
    public interface IProfileService
    {
        /// <summary>
        /// Load or create my profile.
        /// </summary>
        Task PrepareProfileAsync();

        Task PrepareProfileAsyncV1(string name);

        Task<Contact> GetMyProfileAsync();

        Task<Contact> LoadMyProfileAsync();

        Task SaveProfileAsync(Contact contact);

        Task<string> SaveNewProfileImageAsync(Stream pickedFile);

        Task<string> SaveNewProfileImageFromByteArrayAsync(byte[] data);
    }
}
