// Stand-in for the PCLStorage package (not served here): only the members the project calls,
// over System.IO.
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum ExistenceCheckResult
    {
        NotFound,
        FileExists,
        FolderExists
    }

    /// <summary>
    /// Only two of the options are defined here; the PCLStorage package also has GenerateUniqueName
    /// and FailIfExists.
    /// </summary>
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
        Task<Stream> OpenAsync(FileAccess fileAccess);
        Task DeleteAsync();
    }

    public interface IFolder
    {
        Task<ExistenceCheckResult> CheckExistsAsync(string name);
        Task<IFile> GetFileAsync(string name);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
    }

    public class FileSystemFile : IFile
    {
        public FileSystemFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>ReadAndWrite opens at 0 without truncating.</summary>
        public Task<Stream> OpenAsync(FileAccess fileAccess)
        {
            Stream stream = fileAccess == FileAccess.Read
                ? new FileStream(Path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(Path, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.Read);
            return Task.FromResult(stream);
        }

        public Task DeleteAsync()
        {
            if (!File.Exists(Path))
            {
                throw new FileNotFoundException("File not found", Path);
            }
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<ExistenceCheckResult> CheckExistsAsync(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (File.Exists(path))
            {
                return Task.FromResult(ExistenceCheckResult.FileExists);
            }
            return Task.FromResult(Directory.Exists(path) ? ExistenceCheckResult.FolderExists : ExistenceCheckResult.NotFound);
        }

        public Task<IFile> GetFileAsync(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File not found", path);
            }
            return Task.FromResult<IFile>(new FileSystemFile(path));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            Directory.CreateDirectory(Path);
            string path = System.IO.Path.Combine(Path, desiredName);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
            {
                File.WriteAllBytes(path, new byte[0]);
            }
            return Task.FromResult<IFile>(new FileSystemFile(path));
        }
    }

    public static class FileExtensions
    {
        public static async Task<string> ReadAllTextAsync(this IFile file)
        {
            using (var reader = new StreamReader(await file.OpenAsync(FileAccess.Read)))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
