/*
 * Sets up the port and the shared token controller once per process. It initializes the logger,
 * registers platform tools, storage source, HTTP factory and a new XPort, and picks a locale that
 * prefers the old storage's language over the OS language. It then optionally starts the
 * controller timer and finally migrates any old storage into the new provider. Conversion failures
 * do not stop startup: they are logged, the old storage is backed up, and
 * storageConversionWasError is set for the UI.
 */
using com.alrilix.port;
using System;
using System.Globalization;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.storage;
using System.Threading;
using TokenLib;
using TokenLib.Standard;

namespace TokenLib
{
    /// <summary>
    /// Stuff for initializing XPort.
    /// Have to do this in stages because we don't want to change too many files but a few files needs to do stuff
    /// before other files can be run.
    /// </summary>
    public static class XPortInitialization
    {
        private static object lockObj = new object();
        private static bool initialized = false;
        public static bool storageConversionWasError = false;

        public static void EnsureInitialized(IPlatformTools platformTools, bool enableAutoStorageLockingInThisProcess)
        {
            lock (lockObj) // Ensure reinitialized if different process and therefore static data lost
            {
                // The flag is checked and set under the lock, so concurrent callers in one process
                // run Initialize only once.
                if (!initialized)
                {
                    Initialize(platformTools, enableAutoStorageLockingInThisProcess);
                    initialized = true;
                }
            }
        }

        private static void Initialize(IPlatformTools platformTools, bool enableAutoStorageLockingInThisProcess)
        {
            // The logger is initialized first so that every later step, including a failing
            // converter, can log.
            Logger.Initialize(platformTools);
            TokenLib.Standard.PlatformTools.Set(platformTools);

            IStorageConverter oldStorageConverter = null;
            try
            {
                // If getting the converter throws, it stays null, and both the language lookup and
                // the migration then do nothing.
                oldStorageConverter = platformTools.GetStorageConverter();
            }
            catch (Exception e)
            {
                // An old storage that cannot be read is not migrated; the debug page tells why.
                Logger.Log("error, storage converter, " + e);
            }
            // The storage source and HTTP factory are assigned before the port is created and
            // registered with Platform.
            XStorageProvider.source = platformTools.CreateStorageProviderSource();
            XPort.httpClientFactory = platformTools.CreateHttpClientFactory();
            Platform.setPort(new XPort());

            // The old storage's language is used only when migration is pending and reading it
            // succeeds; otherwise the OS language is used.
            string language = GetOldStorageLanguageIfExists(oldStorageConverter) ?? platformTools.GetCurrentOsLanguage();

            string chosenLocale = TokenController.getInstance().loadLocales(language);
            try
            {
                // Only a chosen locale of "tr" changes the thread culture and the platform
                // culture; any other locale sets the platform culture to an empty name. Failures
                // in this step are ignored.
                if (chosenLocale == "tr")
                {
                    CultureInfo culture = new CultureInfo("tr");
                    platformTools.SetCulture(culture.Name);
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;
                }
                else
                {
                    platformTools.SetCulture("");
                }
            }
            catch { }

            // The timer starts only in processes that ask for automatic storage locking.
            if (enableAutoStorageLockingInThisProcess)
            {
                TokenController.getInstance().startTimer();
            }
            ConvertOldStorageIfNeeded(oldStorageConverter, platformTools.GetPlatform());
        }

        private static string GetOldStorageLanguageIfExists(IStorageConverter oldStorageConverter)
        {
            if (oldStorageConverter == null || !oldStorageConverter.StorageNeedsMigration)
            {
                return null;
            }

            try
            {
                return oldStorageConverter.LanguageOnly();
            }
            catch (Exception e)
            {
                Logger.Log("error, language, " + e);
                return null;
            }
        }

        private static void ConvertOldStorageIfNeeded(IStorageConverter oldStorageConverter, string platform)
        {
            if (oldStorageConverter == null || !oldStorageConverter.StorageNeedsMigration)
            {
                return;
            }

            //if this is android, we needed to share the storage. So if instance data storage doesn't exist, continue with the migration
            //otherwise we skip this because it was already processed by another process (the instance process)
            if (platform == "xandroid" && !XStorageProvider.source.IsEmptyOrNotExist())
            {
                return;
            }

            try
            {
                StorageData storage = oldStorageConverter.Convert();

                StorageProviderInterface newStorageProvider = Platform.getPort().getStorageProvider();
                // New storage is cleared first, so the migrated values replace whatever was there
                // rather than merging with it.
                newStorageProvider.delete();

                if (oldStorageConverter.ForceDelete)
                {
                    SecureStorage.getInstance().delete();
                }

                // Every key and value of every old record store is written into the new provider
                // under the same record store name.
                foreach (RecordStore rs in storage.recordStores)
                {
                    foreach (KV kvp in rs.values)
                    {
                        newStorageProvider.setValue(rs.name, kvp.key, kvp.value);
                    }
                }

                SecureStorage.getInstance().init();
                if (oldStorageConverter.InitCmdsConsumed)
                {
                    TokenController.getInstance().resetInitialCommands();
                }

                // Saved commands are passed on only when the encoded command is neither null nor
                // empty.
                if (oldStorageConverter.EncodedCmd != null && oldStorageConverter.EncodedCmd.Length > 0)
                {
                    TokenController.getInstance().saveNewCommands(oldStorageConverter.EncodedCmd, null);
                }

                TokenController.getInstance().enableCheckPtaCapability();

                // The old storage is deleted only after every earlier step succeeds, so any
                // failure leaves it in place for the backup below.
                oldStorageConverter.Delete();
            }
            catch (Exception ex)
            {
                Logger.Log("error, storage convert, " + ex);
                try
                {
                    // A failure in the backup is logged on its own and does not stop the error
                    // flag from being set.
                    oldStorageConverter.Backup(ex + "");
                }
                catch (Exception e2)
                {
                    Logger.Log("error, storage backup, " + e2);
                }
                storageConversionWasError = true; //the UI will want to let the user know.
            }

        }
    }
}
