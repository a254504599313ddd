using com.alrilix.tokenlib.storage;

namespace com.alrilix.port
{
    /// <summary>
    /// Provides the minimum functionality the application needs for it's operation
    /// </summary>
    public interface PortInterface
    {
        string readSetting(string setting);
        string readFile(string relativePath);
        HTTPClientInterface getHTTPClient();
        /// <summary>
        /// Returns the StorageProviderInterface contract that XStorageProvider implements.
        /// </summary>
        StorageProviderInterface getStorageProvider();
        CryptoProviderInterface getCryptoProvider();
        bool isCryptoSupported();
    }
}
