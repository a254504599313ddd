using System.IO;

namespace TokenLib
{
    // provides storage for any class implemented com.alrilix.tokenlib.storage.StorageProviderInterface  
    // if you'd like to use common implementation 


    // NOTE each method can be called multiple times
    public interface IStorageProviderSource
    {
        Stream LoadOrNull();        // create storage for read. returns null if not created
        /// <summary>
        /// XStorageProvider writes the complete document to each returned stream and then disposes
        /// it.
        /// </summary>
        Stream Save();              // create storage for write
        void Delete();              // delete storage if exists. does not report any problem in case of not exist, or permission issue
        bool IsEmptyOrNotExist();
    }
}
