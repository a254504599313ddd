/*
 * Gives the shared token code its platform port. File and setting reads go to XResourcesManager,
 * storage to one XStorageProvider instance, crypto to one XCryptoProvider, and each HTTP client
 * comes from a static factory. isCryptoSupported always returns true.
 */
using TokenLib.Standard;
using System;
using TokenLib;
using com.alrilix.port;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokencontroller;

namespace TokenLib
{
    public class XPort : PortInterface
    {
        public static System.Func<HTTPClientInterface> httpClientFactory;

        private readonly XResourcesManager resourcesManager = new XResourcesManager();
        private readonly StorageProviderInterface storageProvider = new XStorageProvider();
        private readonly XCryptoProvider cryptoProvider = new XCryptoProvider();

        public string readFile(string relativePath)
        {
            return resourcesManager.readFile(relativePath);
        }

        public string readSetting(string setting)
        {
            return resourcesManager.readSetting(setting);
        }

        /// <summary>
        /// The factory is invoked on every call, and XPortInitialization assigns it before the port
        /// is registered.
        /// </summary>
        public HTTPClientInterface getHTTPClient()
        {
            return httpClientFactory();
        }

        public StorageProviderInterface getStorageProvider()
        {
            return storageProvider;
        }

        public bool isCryptoSupported()
        {
            return true;
        }

        public CryptoProviderInterface getCryptoProvider()
        {
            return cryptoProvider;
        }
    }
}
