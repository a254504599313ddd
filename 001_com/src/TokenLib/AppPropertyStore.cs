using System;
using System.Collections.Generic;
using System.IO;
using PCLStorage;
using System.Runtime.Serialization;

namespace TokenLib
{
    /// <summary>
    /// Holds int settings in memory and writes them only when Save is called, so each instance sees
    /// the file as it was when constructed.
    /// </summary>
    public class AppPropertyStore
    {
        private readonly IFolder rootFolder;
        private Dictionary<string, object> loadedData = new Dictionary<string, object>();
        private string fileName = "app_property_store.xml";

        public AppPropertyStore(string rootPath)
        {
            rootFolder = new FileSystemFolder(rootPath);

            // A missing file leaves the dictionary empty, so every GetInt returns its default.
            if (WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(fileName)) == ExistenceCheckResult.FileExists)
            {
                var file = WaitAsync.WaitFor(() => rootFolder.GetFileAsync(fileName));
                Load(file);
            }
            else
            {
                Logger.Log("stroage, AppPropertyStore, file does not exist");
            }
        }

        private void Load(IFile file)
        {
            try
            {
                using (var stream = WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.Read)))
                {
                    var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                    loadedData = (Dictionary<string, object>)serializer.ReadObject(stream);
                }
            }
            catch (Exception e)
            {
                Logger.Log("stroage, AppPropertyStore, file reading problem, " + e);
                // Checks whether the closing root element of the serialized dictionary was
                // written, to tell a complete but unreadable file apart from a truncated one.
                if (WaitAsync.WaitFor(() => file.ReadAllTextAsync()).Trim().EndsWith("</ArrayOfKeyValueOfstringanyType>"))
                {
                    // If file ends with this, the data was complete, but it could not be read.
                    // Only way we can avoid destroying it is to throw
                    throw e;
                }
                else
                {
                    // This is likely to be a badly shut down save operation, which we consider acceptable and can ignore.
                    // Not the best solution, as we start with empy settings, and may save empty settings over a partially written setting file.
                    Logger.Log("stroage, AppPropertyStore, incomplete file, empty settings will be used");
                }
            }
        }

        public void SetInt(string key, int value)
        {
            loadedData[key] = value;
        }

        public int GetInt(string key, int defaultValue)
        {
            if (!loadedData.ContainsKey(key))
            {
                return defaultValue;
            }

            object loadedSetting = loadedData[key];
            // A value stored under the same key with another type is treated as absent rather than
            // cast.
            if (loadedSetting.GetType() != typeof(int))
            {
                return defaultValue;
            }

            return (int)loadedSetting;
        }

        public void Save()
        {
            // ReplaceExisting truncates the file first, so a crash during WriteObject leaves the
            // truncated file that Load tolerates.
            IFile file = WaitAsync.WaitFor(() => rootFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting));
            using (var stream = WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite)))
            {
                var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                serializer.WriteObject(stream, loadedData);
            }
        }
    }
}
