/*
 * Stores app files in PCLStorage local storage, with one named folder per category, and writes
 * thumbnails made by the injected IThumbnailCreator. Every lookup by folder and name opens or
 * creates the folder, and the lookups create missing files instead of failing. Most methods catch
 * every exception and report failure as null, false or an empty string. Folder paths found by
 * GetFilePathAsync are cached in folderDictionary for the life of the instance.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Common.Services.Interfaces;
using PCLStorage;
using FileAccess = PCLStorage.FileAccess;
using System.Collections.Generic;

namespace GalleNix.Droid.Services
{
    public class FileService : IFileService
    {
        private readonly IThumbnailCreator _thumbnailCreator;

        public FileService(IThumbnailCreator thumbnailCreator)
        {
            _thumbnailCreator = thumbnailCreator;
            folderDictionary = new Dictionary<string, string>();
        }

        /// <summary>
        /// Maps a folder name to its absolute path. Only GetFilePathAsync fills it.
        /// </summary>
        private Dictionary<string,string> folderDictionary;

        public async Task<IFile> CreateFileAsync(string folderName, string fileName)
        {
            try
            {
                // OpenIfExists keeps existing folder content. ReplaceExisting then yields an empty
                // file, even when a file of that name already existed.
                var imagesFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                IFile image = await imagesFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// If the inner call returns null, OpenAsync throws a NullReferenceException, which is
        /// caught here and also returns null.
        /// </summary>
        public async Task<IFile> CreateFileAsync(string folderName, string fileName, byte[] fileContent)
        {
            try
            {
                IFile image = await this.CreateFileAsync(folderName, fileName);
                using (Stream stream = await image.OpenAsync(FileAccess.ReadAndWrite))
                using (var writer = new BinaryWriter(stream))
                {
                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix.
                    writer.Write(fileContent);

                    return image;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The file is replaced, so it holds only the data afterwards, also over a longer earlier
        /// content.
        /// </summary>
        public async Task<bool> WriteByteArrayAsync(byte[] data, string folderName, string fileName)
        {
            try
            {
                // Same steps as the content overload of CreateFileAsync, but the result is
                // reported as a bool.
                IFile image = await CreateFileAsync(folderName, fileName);
                using (Stream stream = await image.OpenAsync(FileAccess.ReadAndWrite))
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(data);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        public async Task<byte[]> GetBytesAsync(string folderName, string fileName)
        {
            try
            {
                // GetFileAsync creates a missing file, so an absent file reads back as an empty
                // array, not null. Null comes only from a failure.
                IFile image = await GetFileAsync(folderName, fileName);
                if (image == null)
                    return null;
                using (Stream stream = await image.OpenAsync(FileAccess.Read))
                using (var reader = new BinaryReader(stream))
                {
                    // The whole file is read in one call. A length above int.MaxValue makes
                    // Convert.ToInt32 throw, and the method returns null.
                    byte[] fileContent = reader.ReadBytes(Convert.ToInt32(stream.Length));

                    return fileContent;
                }
            }
            catch
            {
            }

            return null;
        }

        public async Task<IFile> GetFileAsync(string folderName, string fileName)
        {
            try
            {
               IFolder imagesFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                // OpenIfExists creates an empty file when none exists, so a non-null result does
                // not mean the file had content.
                IFile image = await imagesFolder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the overload above, this one does not catch, so errors from GetFileFromPathAsync
        /// reach the caller.
        /// </summary>
        public async Task<IFile> GetFileAsync(string path)
        {
            IFile image = await FileSystem.Current.GetFileFromPathAsync(path);

            return image;
        }

        /// <summary>
        /// Builds a path without creating the file. Only the folder is created, on the first call
        /// for each folder name. For example, folder "thumbs" and file "a.jpg" give the local
        /// storage path plus "thumbs/a.jpg".
        /// </summary>
        public async Task<string> GetFilePathAsync(string folderName, string fileName)
        {

            try
            {
		string folderPath;
                if (!folderDictionary.ContainsKey(folderName))
                {
                    IFolder imagesFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                    folderPath = imagesFolder.Path;
                    // Cached for the instance's lifetime, so a folder deleted later is not
                    // re-created by this method.
                    folderDictionary[folderName] = folderPath;
                }
                else
                {
                    folderPath = folderDictionary[folderName];
                }
                return System.IO.Path.Combine(folderPath, fileName);
            }
            catch
            {
                // An empty string tells callers that the path could not be built.
                return "";
            }
        }

        public async Task<bool> CopyThumbnailAsync(Stream stream, string folderName, string fileName, uint thumbSize)
        {
            try
            {
                // The caller's source stream is handed to the creator and is not disposed here.
                using (Stream smallStream = await _thumbnailCreator.GetThumbnail(stream, thumbSize))
                {
                    // Any existing thumbnail is replaced. A null file here throws, and the method
                    // returns false.
                    IFile thumbnailFile = await CreateFileAsync(folderName, fileName);
                    using (Stream outputStream = await thumbnailFile.OpenAsync(FileAccess.ReadAndWrite))
                    {
                            await smallStream.CopyToAsync(outputStream);
                    }
                }

                return true;
            }
            catch
            {
            }

            return false;
        }

        public async Task<bool> CopyThumbnailAsync(IFile file, string folderName, string fileName, uint thumbSize)
        {
            try
            {
                using (Stream stream = await file.OpenAsync(FileAccess.Read))
                using (Stream smallStream = await _thumbnailCreator.GetThumbnail(stream, thumbSize))
                using (var reader = new BinaryReader(smallStream))
                {
                    // The thumbnail bytes are written through CreateFileAsync first. The file is
                    // then reopened, and ApplyExifOrientation is given the original stream and the
                    // thumbnail's stream.
                    byte[] contents = reader.ReadBytes(Convert.ToInt32(smallStream.Length));
                    IFile thumbnailFile = await CreateFileAsync(folderName, fileName, contents);

                    using (Stream outputStream = await thumbnailFile.OpenAsync(FileAccess.ReadAndWrite))
                    {
                        _thumbnailCreator.ApplyExifOrientation(stream, outputStream);
                    }
                }

                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
