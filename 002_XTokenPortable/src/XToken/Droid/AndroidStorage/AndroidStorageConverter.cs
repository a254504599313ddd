using System;
using System.Collections.Generic;
using System.Text;
using TokenLib;

namespace XToken.Droid.AndroidStorage
{
    /// <summary>
    /// Reads the older Android app's record-store files from the personal folder so they can be
    /// migrated.
    /// </summary>
    public class AndroidStorageConverter : IStorageConverter
    {
        private readonly AndroidStorageReader storageReader;

        private const String ConfigStoreName = "Config";
        private const String LanguageKey = "CurrentLocale";


        public AndroidStorageConverter()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            storageReader = new AndroidStorageReader(folder);
        }


        /// <summary>
        /// Returns whether storage of this type with version
        /// returned by getVersion() needs migration to a new version.
        /// </summary>
        public bool StorageNeedsMigration => storageReader.StorageNeedsMigration;

        /// <summary>
        /// In case storage_needs_migration returned true, this function returns the error message to display
        /// </summary>
        public string StorageMigrationError => storageReader.StorageMigrationError;

        /// <summary>
        /// Get the language without reading the full storage
        /// </summary>
        /// <returns></returns>
        public String LanguageOnly()
        {
            // Reading Record Stores
            if (storageReader.getEntries(ConfigStoreName).ContainsKey(LanguageKey))
            {
                // The locale is stored as UTF-8 bytes. Null means no language was saved.
                return Encoding.UTF8.GetString(storageReader.getValue(ConfigStoreName, LanguageKey));
            }

            return null;
        }

        /// <summary>
        /// returns the full storage converted
        /// </summary>
        public StorageData Convert()
        {
            StorageData data = new StorageData();

            // Reading Record Stores
            foreach (string storeName in storageReader.getRecordStores())
            {
                RecordStore store = new RecordStore(storeName);
                foreach (KeyValuePair<string, byte[]> kvIt in storageReader.getEntries(storeName))
                {
                    KV kv = new KV(kvIt.Key);
                    kv.value = kvIt.Value;
                    store.values.Add(kv);
                }

                data.recordStores.Add(store);
            }

            return data;
        }

        /// <summary>
        /// called in migration process, last step before deleting the storage. Usefull to write a log for potencial recover
        /// </summary>
        public void Backup(string errorMsg)
        {
            storageReader.backupMessage(errorMsg);
        }

        /// <summary>
        /// Delete phones storage
        /// </summary>
        public void Delete()
        {
            storageReader.delete();
        }

        /// <summary>
        /// whether the storage need to be deleted without consuming all the init commands contained in it
        /// </summary>
        public bool ForceDelete => false;

        /// <summary>
        /// Always false here, so the migration consumes the init commands itself.
        /// </summary>
        public bool InitCmdsConsumed => false;

        /// <summary>
        /// in Android, the storage backup and compressed backup may need to use the StorageCore instance to serialize the currentSms.
        /// So this function allow backup and compressed backup to add an encoded cmd that can be uncoded by the storageCore
        /// instance during the converter initialisation
        /// </summary>
        public byte[] EncodedCmd => null;
    }
}
