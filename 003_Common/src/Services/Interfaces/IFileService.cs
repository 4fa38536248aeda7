/*
 * Creates, writes, reads and locates files by folder and file name, and writes thumbnails from a
 * stream or from an existing file.
 */
using System.IO;
using System.Threading.Tasks;
using PCLStorage;

namespace Common.Services.Interfaces
{
    /// <summary>
    /// Files in named folders of the app's local storage ("contacts", "thumbnails").
    /// </summary>
    public interface IFileService
    {
        Task<IFile> CreateFileAsync(string folderName, string fileName);

        Task<IFile> CreateFileAsync(string folderName, string fileName, byte[] fileContent);

        Task<bool> WriteByteArrayAsync(byte[] data, string folderName, string fileName);

        Task<byte[]> GetBytesAsync(string folderName, string fileName);

        Task<IFile> GetFileAsync(string folderName, string fileName);

        /// <summary>
        /// Looks a file up by its full path instead of by folder and name.
        /// </summary>
        Task<IFile> GetFileAsync(string path);

        Task<string> GetFilePathAsync(string folderName, string fileName);

        /// <summary>
        /// Both overloads take the same folder, name and size; only the source differs.
        /// </summary>
        Task<bool> CopyThumbnailAsync(Stream stream, string folderName, string fileName, uint thumbSize);

        Task<bool> CopyThumbnailAsync(IFile file, string folderName, string fileName, uint thumbSize);
    }
}
