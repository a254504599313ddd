/*
 * Static logger that sends each message to the platform log and, when the internal log is switched
 * on, appends it with a timestamp to log.txt in the app root. Initialize must run first: it sets
 * the platform tools and root folder that the file methods use, and it reads the saved on/off
 * flag. The flag is persisted as 1 or 0 in an AppPropertyStore, and turning it off deletes the log
 * file. Important messages are also kept in memory, one per key, so they can be read back as a
 * single line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PCLStorage;

namespace TokenLib
{
    public static class Logger
    {
        /// <summary>
        /// Only a stored value of exactly 1 enables the internal log; a missing key gives the
        /// default 0, which means off.
        /// </summary>
        public static void Initialize(IPlatformTools platformTools)
        {
            Logger.platformTools = platformTools;
            rootFolder = new FileSystemFolder(platformTools.GetRootPath());
            internalLogEnabled = new AppPropertyStore(platformTools.GetRootPath()).GetInt(InternalLogEnabledKey, 0) == 1;
        }

        public static void Log(string message)
        {
            WriteToLogs(message);
        }

        #region Internal logger settings

        public static bool GetInternalLogState()
        {
            lock (internalLogLock)
            {
                return internalLogEnabled;
            }
        }

        public static void SetInternalLogState(bool enabled)
        {
            lock (internalLogLock)
            {
                AppPropertyStore store = new AppPropertyStore(platformTools.GetRootPath());
                store.SetInt(InternalLogEnabledKey, enabled ? 1 : 0);
                store.Save();

                // Turning logging off removes the whole log file, so re-enabling starts a new,
                // empty log.
                if (!enabled)
                {
                    // Clear log
                    if (WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(LogFileName)) ==
                        ExistenceCheckResult.FileExists)
                    {
                        var file = WaitAsync.WaitFor(() => rootFolder.GetFileAsync(LogFileName));
                        WaitAsync.WaitFor(() => file.DeleteAsync());
                    }
                }

                internalLogEnabled = enabled;
            }
        }

        #endregion

        public static string GetInternalLogMessages()
        {
            lock (internalLogLock)
            {
                if (WaitAsync.WaitFor(() => rootFolder.CheckExistsAsync(LogFileName)) ==
                    ExistenceCheckResult.FileExists)
                {
                    var file = WaitAsync.WaitFor(() => rootFolder.GetFileAsync(LogFileName));
                    using (StreamReader reader = new StreamReader(
                        WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.Read)),
                        Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }

                // Null here means the log file does not exist, which is the case while logging is
                // off.
                return null;
            }
        }

        public static void LogImportant(string key, string message)
        {
            WriteToLogs(key + ": " + message);

            lock (collectedImportantMessages)
            {
                // A later message with the same key replaces the earlier one, so only the latest
                // value per key is kept.
                collectedImportantMessages[key] = message;
            }
        }

        /// <summary>
        /// Joins entries in the dictionary's enumeration order as "key: value" with " | " between
        /// them, for example "a: 1 | b: 2"; with no entries it returns an empty string.
        /// </summary>
        public static string GetCollectedImportantMessages()
        {
            lock (collectedImportantMessages)
            {
                StringBuilder sb = new StringBuilder();

                foreach (var kvp in collectedImportantMessages)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" | ");
                    }

                    sb.Append(kvp.Key);
                    sb.Append(": ");
                    sb.Append(kvp.Value);
                }

                return sb.ToString();
            }
        }

        private static void WriteToLogs(string message)
        {
            // Before Initialize, platformTools is null, so messages are not sent to the platform
            // log.
            if (platformTools != null)
            {
                platformTools.Log(message);
            }

            // The file append runs under internalLogLock, which keeps it from overlapping another
            // append or the file deletion in SetInternalLogState.
            if (internalLogEnabled)
            {
                lock (internalLogLock)
                {
                    // Write to internal log
                    var file = WaitAsync.WaitFor(() => rootFolder.CreateFileAsync(LogFileName, CreationCollisionOption.OpenIfExists));
                    using (var stream = WaitAsync.WaitFor(() => file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite)))
                    {
                        // Moving to the end before writing makes each call add a line rather than
                        // overwrite from the start.
                        stream.Position = stream.Length;
                        using (StreamWriter streamWriter = new StreamWriter(stream, Encoding.UTF8))
                        {
                            streamWriter.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ",
                                System.Globalization.CultureInfo.InvariantCulture));
                            streamWriter.WriteLine(message);
                        }
                    }
                }
            }
        }

        private static Dictionary<string, string> collectedImportantMessages = new Dictionary<string, string>();

        private static IPlatformTools platformTools;
        private static IFolder rootFolder;

        // Local logging settings
        private static readonly string LogFileName = "log.txt";
        private static readonly string InternalLogEnabledKey = "internal_log_enabled";
        /// <summary>
        /// Stays false until Initialize reads the saved setting, so nothing is written to the file
        /// before then.
        /// </summary>
        private static bool internalLogEnabled = false;
        private static object internalLogLock = new object();
    }
}
