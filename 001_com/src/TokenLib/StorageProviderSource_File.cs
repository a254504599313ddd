/*
 * Stores the token data in a single file named xtoken_data under a root folder and hands out
 * streams over it. LoadOrNull, Save and Delete each check the path first and throw if a folder
 * sits there or the state is unknown. IsEmptyOrNotExist does not run that check and reports any
 * result other than an existing file as empty.
 */
using System;
using System.IO;
using PCLStorage;
using TokenLib;

namespace TokenLib
{
    public class StorageProviderSource_File : IStorageProviderSource
    {
        private readonly IFolder rootFolder;
        private readonly string fileName = "xtoken_data";

        public StorageProviderSource_File(string rootPath)
        {
            rootFolder = new FileSystemFolder(rootPath);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it; null means no file exists yet.
        /// </summary>
        public Stream LoadOrNull()
        {
            var exists = WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(fileName));
            CheckExists(exists);

            if (exists == ExistenceCheckResult.FileExists)
            {
                var file = WaitAsync.WaitFor(() => rootFolder.GetFileAsync(fileName));
                return WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.Read));
            }

            Logger.Log("stroage, StorageProviderSource_File, file does not exist");
            return null;
        }

        /// <summary>
        /// The existing file is replaced by an empty one before the stream is returned, so whatever
        /// the caller writes becomes the full new content.
        /// </summary>
        public Stream Save()
        {
            var exists = WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(fileName));
            CheckExists(exists);

            var file = WaitAsync.WaitFor(() => rootFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting));
            return WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite));
        }

        public void Delete()
        {
            var exists = WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(fileName));
            Logger.Log("stroage, StorageProviderSource_File, Delete: " + exists);
            CheckExists(exists);
            if (exists == ExistenceCheckResult.FileExists)
            {
                var file = WaitAsync.WaitFor(() => rootFolder.GetFileAsync(fileName));
                WaitAsync.WaitFor(() => file.DeleteAsync());
            }
        }

        /// <summary>
        /// Only FileExists and NotFound are allowed; a folder at the file's name, or any other
        /// result, throws.
        /// </summary>
        private void CheckExists(ExistenceCheckResult exists)
        {
            if (exists == ExistenceCheckResult.FolderExists)
            {
                throw new Exception("Folder exists in a place where a file should be");
            }

            if (exists != ExistenceCheckResult.FileExists && exists != ExistenceCheckResult.NotFound)
            {
                throw new Exception("Unknown file state");
            }
        }

        /// <summary>
        /// Returns true when the file is missing or is present but empty; in every other case it
        /// returns false.
        /// </summary>
        public bool IsEmptyOrNotExist()
        {
            var exists = WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(fileName));
            if (exists != ExistenceCheckResult.FileExists)
            {
                return true;
            }

            return WaitAsync.WaitFor(() => rootFolder.IsFileEmptyAsync(fileName));
        }
    }
}
