using System;

namespace com.alrilix.tokenlib.config
{
    /// <summary>
    /// This class provides access to white label elements which can be used for customization.
    /// </summary>
    public class Theme
    {

        /// <summary>
        /// Color not found value
        /// </summary>
        public const int COLOR_NOT_FOUND = 0xFF00FF;

        /// <summary>
        /// Attribute that defines the text color of the standard elements
        /// </summary>
        public const string TEXT_COLOR = "TEXT_COLOR";

        /// <summary>
        /// Attribute that defines the main background color
        /// </summary>
        public const string BACKGROUND_COLOR = "BACKGROUND_COLOR";

        /// <summary>
        /// Attribute that defines the background color of the menu and token items
        /// </summary>
        public const string BACKGROUND_COLOR_ITEM = "BACKGROUND_COLOR_ITEM";

        /// <summary>
        /// Attribute that defines the border color of active buttons and menu items
        /// </summary>
        public const string BORDER_COLOR = "BORDER_COLOR";

        /// <summary>
        /// Attribute that defines the color of active menu and token items
        /// </summary>
        public const string ACTIVE_COLOR = "ACTIVE_COLOR";

        /// <summary>
        /// Attribute that defines the color for highlighted/selected active menu items
        /// </summary>
        public const string ACTIVE_COLOR_HIGHLIGHTED = "ACTIVE_COLOR_HIGHLIGHTED";

        /// <summary>
        /// Attribute that defines the color for warning messages
        /// </summary>
        public const string WARNING_COLOR = "WARNING_COLOR";

        /// <summary>
        /// Attribute that defines the header background color
        /// </summary>
        public const string SYSTEM_BAR_BACKGROUND_COLOR = "SYSTEM_BAR_BACKGROUND_COLOR";

        /// <summary>
        /// Attribute that defines the color of the title/activity bar
        /// </summary>
        public const string TITLE_BACKGROUND_COLOR = "TITLE_BACKGROUND_COLOR";

        /// <summary>
        /// Attribute that defines the color of the visual separator
        /// </summary>
        public const string SEPARATOR_COLOR = "SEPARATOR_COLOR";

        /// <summary>
        /// Attribute that defines the progress bar background
        /// </summary>
        public const string PROGRESS_BAR_BACKGROUND_COLOR = "PROGRESS_BAR_BACKGROUND_COLOR";

        /// <summary>
        /// Attribute that defines the color of clickable links
        /// </summary>
        public const string TEXT_LINK_COLOR = "TEXT_LINK_COLOR";

        /// <summary>
        /// Attribute that defines the color of the textbox label
        /// </summary>
        public const string INFO_LABEL_COLOR = "INFO_LABEL_COLOR";

        /// <summary>
        /// Attribute that defines the color of the text on buttons
        /// </summary>
        public const string BUTTON_TEXT_COLOR = "BUTTON_TEXT_COLOR";

        /// <summary>
        /// Attribute that defines the text color of the disabled button
        /// </summary>
        public const string DISABLED_BUTTON_TEXT_COLOR = "DISABLED_BUTTON_TEXT_COLOR";

        /// <summary>
        /// Attribute that defines the background color of the disabled button
        /// </summary>
        public const string DISABLED_BUTTON_BACKGROUND_COLOR = "DISABLED_BUTTON_BACKGROUND_COLOR";

        /// <summary>
        /// Attribute that defines the color of accept buttons
        /// </summary>
        public const string BUTTON_ACCEPT_COLOR = "BUTTON_ACCEPT_COLOR";

        /// <summary>
        /// Attribute that defines the color of decline buttons
        /// </summary>
        public const string BUTTON_DECLINE_COLOR = "BUTTON_DECLINE_COLOR";

        /// <summary>
        /// The main description of the application
        /// </summary>
        public const string APP_DESCRIPTION = "APP_DESCRIPTION";

        /// <summary>
        /// URL that can launch the application using the URL scheme
        /// </summary>
        public const string URL_SCHEME = "URL_SCHEME";

        /// <summary>
        /// URL that can launch the application using the URL scheme when using o-auth
        /// </summary>
        public const string URL_SCHEME2 = "URL_SCHEME2";

        /// <summary>
        /// Specifies how long the token library is allowed to remain open. Unit=seconds. Value=0 is infinite.
        /// </summary>
        public const string INACTIVITY_DELAY = "INACTIVITY_DELAY";

        /// <summary>
        /// Specifies the path of Universal Links and App Links used when converting to xpmobile url
        /// </summary>
        public const string URL_CONVERSION_URL_PATH = "URL_CONVERSION_URL_PATH";

        /// <summary>
        /// Specifies the URL to open as second attempt for auto activation on android
        /// </summary>
        public const string AUTO_ACTIVATION_URL_ANDROID = "AUTO_ACTIVATION_URL_ANDROID";

        /// <summary>
        /// Specifies the URL to open as second attempt for auto activation on ios
        /// </summary>
        public const string AUTO_ACTIVATION_URL_IOS = "AUTO_ACTIVATION_URL_IOS";

        /// <summary>
        /// Read through getString like the other string attributes. A key absent from the theme
        /// data yields whatever Properties returns for a missing key.
        /// </summary>
        public const string NOTIFICATION_CHANNEL_AUTH = "NOTIFICATION_CHANNEL_AUTH";

        /// <summary>
        /// Created during static initialisation, so the default Theme.ini is read the first time
        /// the Theme type is used, before any call to loadThemeData.
        /// </summary>
        private static readonly Theme instance = new Theme();

        /// <summary>
        /// Returns the singleton instance
        /// </summary>
        /// <returns>Theme instance</returns>
        public static Theme getInstance()
        {
            return instance;
        }

        /// <summary>
        /// This initializer runs in the private constructor. Because of that, the bundled default
        /// theme is always read once, even when a custom theme replaces it straight after.
        /// </summary>
        private Properties themeData = Properties.loadFromFile("Theme.ini");

        /// <summary>
        /// Loads an external theme file. This needs to be called before any other actions take place
        /// and may only be called once for a particular instance of the library.
        ///
        /// If this method is not called, the default theme will be used.
        /// </summary>
        /// <param name="themeFile">Path to the theme file that should be loaded</param>
        public void loadThemeData(String themeFile)
        {
            // Replaces the whole property set rather than merging. Keys missing from the new file
            // are no longer served from the default theme.
            this.themeData = Properties.loadFromFile(themeFile);
        }

        /// <summary>
        /// Loads a set of theme data from an encoded Properties string
        /// </summary>
        /// <param name="newProperties">Properties encoded into string</param>
        public static void resetThemeData(String newProperties)
        {
            // Static counterpart of loadThemeData. It also replaces all theme data on the
            // singleton, parsing the string instead of reading a file.
            Theme.getInstance().themeData = new Properties(newProperties);
        }

        /// <summary>
        /// Gets a generic whitelabel integer
        /// </summary>
        /// <param name="key">Key identifier of whitelabel data to return</param>
        /// <returns>Value of the whitelabel item specified</returns>
        public virtual int? getInteger(String key)
        {
            // Returns null for a missing key, so callers must handle the nullable result
            // themselves.
            return this.themeData.getInteger(key);
        }

        /// <summary>
        /// Retrieves the color for the attribute specified. An attribute defines a piece of a GUI and its color.
        /// </summary>
        /// <param name="key">Attribute to be retrieved</param>
        /// <returns>Color in the format 0xRRGGBB - might return COLOR_NOT_FOUND for an unknown key</returns>
        public virtual int getColor(String key)
        {
            // A missing key maps to COLOR_NOT_FOUND (0xFF00FF). A theme that really sets that
            // colour cannot be told apart from a missing one.
            int? color = this.themeData.getInteger(key);
            if (color != null)
            {
                return (int)color;
            }
            else
            {
                return COLOR_NOT_FOUND;
            }
        }

        /// <summary>
        /// Retrieves the string for the attribute specified. An attribute defines a piece of a GUI and its color.
        /// </summary>
        /// <param name="key">Attribute to be retrieved</param>
        /// <returns>Color as string</returns>
        public virtual String getString(String key)
        {
            return this.themeData.getString(key);
        }

        /// <summary>
        /// Returns the inactivity logout delay as int
        /// </summary>
        /// <returns>Inactivity logout delay as int</returns>
        public virtual int getInactivityDelay()
        {
            // A missing value gives 0, which by the INACTIVITY_DELAY definition means no timeout.
            // For example, a theme without the key never locks for inactivity, while a value of
            // 300 means 300 seconds.
            int? inactivityDelay = this.getInteger(INACTIVITY_DELAY);

            if (inactivityDelay != null)
            {
                return (int)inactivityDelay;
            }
            else
            {
                return 0;
            }
        }
    }
}
