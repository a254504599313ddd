namespace com.alrilix.tokenlib.storage
{
    /// <summary>   Provides application configuration till the application will be operational enough to provide it's own configuration.
    /// e.g. push service initialization
    /// e.g. access to storage needed to access EncryptionKeyStore and EncryptionSymmetric algorithms and apps secrets.
    /// This handler __performs plaform tasks only!!__.Activation and migration of tokens are processed by the application using the configuration provided by storage.
    /// </summary>
    public interface StorageProviderInterface
    {
        /// <summary>
        /// Removes the whole record store for tokenId along with all its keys. In XStorageProvider,
        /// a missing store is a no-op.
        /// </summary>
        void deleteSubKey(string tokenId);
        /// <summary>
        /// Returns the stored RecordStore names - they are also known as tokenIds
        /// </summary>
        /// <returns>string array of recordStore names</returns>
        string[] getRecordStores();

        /// <summary>
        /// Sets the value of the registered key to the record store.
        /// <b>Creates</b> the RecordStore if it does not exist.
        /// </summary>
        /// <param name="tokenId">the same key as key value in AlrilixData json</param>
        /// <param name="key">the key of the data</param>
        /// <param name="value">the value to store</param>
        /// <exception cref="StorageProviderException"></exception>
        void setValue(string tokenId, string key, byte[] value);

        /// <summary>
        /// Retrieves the value of the registered key from the record store.
        /// </summary>
        /// <param name="tokenId">the same key as key value in AlrilixData json</param>
        /// <param name="keyName">the key of the data</param>
        /// <returns>returns the key value as a byte array</returns>
        /// <exception cref="StorageProviderException"></exception>
        byte[] getValue(string tokenId, string keyName);

        /// <summary>
        /// Deletes all key-value pairs.
        /// </summary>
        void delete();

        /// <summary>
        /// Asks the implementation to run whatever is required for a complete cache clear or refresh.
        /// An example would be to reload configuration from disk without repeating any time consuming
        /// network transactions, using possibly slow I/O devices and so on.
        /// </summary>
        void invalidateCache(string reason);

        /// <summary>
        /// Returns true only if the store exists and holds keyName. Unlike getValue, it returns
        /// false for a missing store or key instead of throwing.
        /// </summary>
        bool isSet(string tokenId, string keyName);
    }

}
