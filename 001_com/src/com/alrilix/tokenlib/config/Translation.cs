/*
 * Loads the list of available locales, keeps the en_gb properties in memory as a fallback, and
 * resolves text keys against whichever locale is active. loadLocales reads locales.loc, whose keys
 * are locale codes and whose values are display names, and sorts the codes so both arrays line up
 * by index. changeLocale swaps currentTranslation by reading the code plus ".loc". t tries the
 * current locale, then the default, then "???". All state is static, and loadLocales must run
 * before listTranslations, getLanguageCount or changeLocale(int) return usable data.
 */
using System;

using com.alrilix.port;

namespace com.alrilix.tokenlib.config
{
    /// <summary>
    /// Handles all text for the application.
    /// </summary>
    public class Translation : T
    {
        private const string TRANSLATIONS_FILE = "locales.loc";

        private const string TRANSLATION_FILE_EXTENSION = ".loc";

        private const string FORCE_RIGHT_ALIGN_ANDROID = "\u200F\u200E";

        private const string DEFAULT_TRANSLATION_NAME = "en_gb";

        private static Properties defaultTranslation = new Properties();
        private static Properties currentTranslation = new Properties();
        private static String currentTranslationName;
        private static String[] locales;
        private static String[] files;
        public const string NOT_TRANSLATED = "???";
        private const string DEFAULT_TRANSLATION_FILE = "en_gb.loc";
        private static bool loaded = false;

        public static void loadLocales()
        {
            Properties l = new Properties(Platform.getPort().readFile(TRANSLATIONS_FILE));
            String[] file = l.keys();
            String[] locale = new String[file.Length];
            try
            {
                // Sorting the codes in place before filling locale keeps locale[i] paired with
                // file[i]. Index i then means the same language in listTranslations and
                // listTranslationCodes.
                Translation.bubbleSort(file);

                for (int i = 0; i < file.Length; i++)
                {
                    locale[i] = l.getString(file[i]);
                }
            }
            catch (System.Exception)
            {
                // If sorting or lookup throws, both arrays are taken unsorted straight from the
                // properties instead.
                file = l.keys();
                locale = l.values();
            }
            Translation.locales = locale;
            Translation.files = file;
            Translation.defaultTranslation = new Properties(com.alrilix.port.Platform.getPort().readFile(DEFAULT_TRANSLATION_FILE));
            Translation.loaded = true;
        }

        public static String[] listTranslations()
        {
            return Translation.locales;
        }

        public static String[] listTranslationCodes()
        {
            return Translation.files;
        }

        public static int getLanguageCount()
        {
            return locales.Length;
        }

        /// <summary>
        /// The index refers to the sorted code array. An index outside its range throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static String changeLocale(int index)
        {
            String locale = files[index];
            changeLocale(files[index]);
            return locale;
        }

        public static void changeLocale(String file)
        {
            // Asking for the active locale again is a no-op and does not reread the file.
            if (currentTranslationName != null && currentTranslationName.Equals(file))
            {
                return;
            }

            // For en_gb, the already loaded default object is reused rather than reading the file
            // again.
            if (file == DEFAULT_TRANSLATION_NAME)
            {
                currentTranslationName = file;
                currentTranslation = defaultTranslation;
                return;
            }

            String newLocale = Platform.getPort().readFile(file + TRANSLATION_FILE_EXTENSION);
            // The name is set before the read is checked. If the file is missing, it is reset to
            // en_gb and the default file is read and parsed again.
            currentTranslationName = file;

            // If the file is not found then set default language as active
            if (newLocale == null)
            {
                newLocale = Platform.getPort().readFile(DEFAULT_TRANSLATION_FILE);
                currentTranslationName = DEFAULT_TRANSLATION_NAME;
            }

            currentTranslation = new Properties(newLocale);
        }

        public static bool IsRtlLanguage()
        {
            // Only the exact code "ar" counts as right-to-left.
            return (currentTranslationName == "ar");
        }

        public static String t(string key)
        {
            String ret = currentTranslation.getString(key);
            if (ret == null)
            {
                // If the current translation is missing the key try using the default instead
                ret = defaultTranslation.getString(key);
            }

            if (ret == null)
            {
                // If the default is missing the item simply return ???
                ret = NOT_TRANSLATED;
            }

            return ret;
        }

        public static String ForceRightAlignAndroid(String inputStr)
        {
            if (Translation.IsRtlLanguage())
            {
                // Puts a right-to-left mark followed by a left-to-right mark in front of the text,
                // and only when the active locale is right-to-left.
                return FORCE_RIGHT_ALIGN_ANDROID + inputStr;
            }

            return inputStr;
        }

        public static String getCurrentTranslationName()
        {
            return currentTranslationName;
        }

        private static void bubbleSort(String[] array)
        {
            bool swapped;
            String tmp;
            int n = array.Length;
            // Each pass moves the largest remaining code up to index n, and a pass with no swaps
            // ends the sort. For example, fr,de,en becomes de,en,fr on the first pass, the second
            // pass makes no swap, and the loop breaks.
            while ((n = n - 1) >= 0)
            {
                swapped = false;
                for (int i = 0; i < n; i++)
                {
                    if ((array[i]).CompareTo(array[i + 1]) > 0)
                    {
                        tmp = array[i];
                        array[i] = array[i + 1];
                        array[i + 1] = tmp;
                        swapped = true;
                    }
                }
                if (!swapped)
                    break;
            }
        }

        public static Boolean isLoaded()
        {
            return loaded;
        }
    }
}
