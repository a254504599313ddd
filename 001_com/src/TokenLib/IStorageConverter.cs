using System;
using com.alrilix.tokenlib.storage;

namespace TokenLib
{
    // used by Token controller, implemented by android and windows...
    public interface IStorageConverter
    {
        bool StorageNeedsMigration { get; }
        string StorageMigrationError { get; }
        string LanguageOnly();
        /// <summary>
        /// Returns StorageData, the same document type that XStorageProvider serializes, so the
        /// result matches that XML layout.
        /// </summary>
        StorageData Convert();
        void Backup(string errorMsg);
        void Delete();


        // forceDelete means, that StorageMigration process will be restarted, even if a restart request was already processed only a way to exit from error situation
        // need to delete, old storage, cache. cache __cannot__ be distinguished without having storage too... so it also means storage will be replaced with an empty one
        bool ForceDelete { get; }
        // e.g. android app could not read tokens because of an exception => clear cache would not delete those. e.g. windows used just .Delete() existing methods
        bool InitCmdsConsumed { get; }

        byte[] EncodedCmd { get; }
    }
}
