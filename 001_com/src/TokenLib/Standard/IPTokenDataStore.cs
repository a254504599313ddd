/*
 * Keeps a list of IP address strings in ip_token_data_store.xml under a root folder. The
 * constructor loads it synchronously through PCLStorage and DataContractSerializer. Add, Exists
 * and RemoveAll change only the in-memory list; nothing reaches disk until Save replaces the whole
 * file. On a read error, Load treats a truncated file as empty and rethrows for a complete file
 * that still fails to parse.
 */
using com.alrilix.tokenlib.storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PCLStorage;

namespace TokenLib.Standard
{
    public class IPTokenDataStore
    {
        private string fileName = "ip_token_data_store.xml";
        private IFolder rootFolder;
        private List<String> loadedData = new List<String>();

        public IPTokenDataStore(string rootPath)
        {
            rootFolder = new FileSystemFolder(rootPath);
            // A missing file leaves loadedData as the empty list from its field initializer.
            if (WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(fileName)) == ExistenceCheckResult.FileExists)
            {
                var existFile = WaitAsync.WaitFor(() => rootFolder.GetFileAsync(fileName));
                Load(existFile);
            }
            else
            {
                Logger.Log("storage, IPTokenDataStore, file does not exist");
            }
        }

        private void Load(IFile file)
        {
            try
            {
                using (Stream inputStream = WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.Read)))
                {
                    var ser = new DataContractSerializer(typeof(List<String>));
                    loadedData = (List<String>)ser.ReadObject(inputStream);

                    // ReadObject can yield null for a nil root, so fall back to an empty list to
                    // keep Exists and Add usable.
                    if (loadedData == null)
                        loadedData = new List<String>();
                }
            }
            catch (Exception e)
            {
                Logger.Log("storage, IPTokenDataStore, file reading problem, " + e);

                // NOTE primitive, but the only one widely applicable method: the end tag is the root object defined. see .Save() file XML generation process in IPTokenDataStore.Save method 
                var data = WaitAsync.WaitFor(() => FileExtensions.ReadAllTextAsync(file)).Trim();

                // DataContractSerializer names the root element of a List<String> ArrayOfstring,
                // so a file ending in that close tag was fully written. For example, a write cut
                // off mid-entry lacks it and is skipped instead of thrown.
                if (data.EndsWith("</ArrayOfstring>"))
                {
                    // complete but failed to be deserialized
                    throw e;
                }
                else
                {
                    // incomplete, so skip reading store 
                    Logger.Log("stroage, IPTokenDataStore, incomplete file, empty settings will be used");
                }
            }
        }

        public void Add(string newIp)
        {
            // No duplicate check here; IPChecker.SaveIp calls Exists first.
            loadedData.Add(newIp);
        }

        public Boolean Exists(string ip)
        {
            return loadedData.Contains(ip);
        }

        public void RemoveAll()
        {
            loadedData.Clear();
        }

        public void Save()
        {
            // ReplaceExisting discards any old file, so each save writes the full list from
            // scratch.
            IFile file = WaitAsync.WaitFor(() => rootFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting));
            using (Stream outputStream = WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite)))
            {
                var ser = new DataContractSerializer(typeof(List<String>));
                ser.WriteObject(outputStream, loadedData);
            }
        }
    }
}
