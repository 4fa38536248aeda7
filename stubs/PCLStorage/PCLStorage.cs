// Stands in for the PCLStorage package: its file API (FileSystem, IFolder, IFile) over System.IO.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption
    {
        ReplaceExisting,
        OpenIfExists
    }

    public enum FileAccess
    {
        Read,
        ReadAndWrite
    }

    public interface IFile
    {
        string Path { get; }

        Task<Stream> OpenAsync(FileAccess fileAccess);

        Task DeleteAsync();
    }

    public interface IFolder
    {
        string Path { get; }

        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);

        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
    }

    public interface IFileSystem
    {
        IFolder LocalStorage { get; }

        /// <summary>
        /// Null when no file is at the path.
        /// </summary>
        Task<IFile> GetFileFromPathAsync(string path);
    }

    /// <summary>
    /// Local storage is the folder given to the constructor; the host sets Current to its app data
    /// folder, by default the user's personal folder (as on Android).
    /// </summary>
    public class FileSystem : IFileSystem
    {
        public static IFileSystem Current { get; set; } = new FileSystem(Environment.GetFolderPath(Environment.SpecialFolder.Personal));

        public FileSystem(string localStoragePath)
        {
            LocalStorage = new Folder(localStoragePath);
        }

        public IFolder LocalStorage { get; private set; }

        public Task<IFile> GetFileFromPathAsync(string path)
        {
            return Task.FromResult<IFile>(File.Exists(path) ? new FileEntry(path) : null);
        }
    }

    internal class Folder : IFolder
    {
        public Folder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>
        /// The option is ignored here, so an existing folder is kept with its contents, whereas
        /// PCLStorage's ReplaceExisting deletes it first.
        /// </summary>
        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new Folder(path));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            Directory.CreateDirectory(Path);
            using (new FileStream(path, option == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate, System.IO.FileAccess.Write, FileShare.ReadWrite))
            {
            }
            return Task.FromResult<IFile>(new FileEntry(path));
        }
    }

    internal class FileEntry : IFile
    {
        public FileEntry(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public Task<Stream> OpenAsync(FileAccess fileAccess)
        {
            var access = fileAccess == FileAccess.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
            return Task.FromResult<Stream>(new FileStream(Path, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete));
        }

        /// <summary>
        /// A missing file is no error here, since File.Delete ignores it; PCLStorage throws
        /// FileNotFoundException.
        /// </summary>
        public Task DeleteAsync()
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }
}
