/*
 * Holds the text keys for every user-visible string, grouped by prefix: errors, messages, titles,
 * menu items, labels and feature-specific text. The only logic that uses them is in Translation,
 * which inherits this class, so the keys are reachable through it. Translation.t looks each key up
 * in the current locale's properties, then in the en_gb default, and returns "???" if neither has
 * it. Each constant's value repeats its own identifier exactly, so no two keys can collide. The
 * value, not the identifier, must match the entry name in the .loc files.
 */
using System;

namespace com.alrilix.tokenlib.config
{
    /// <summary>
    /// Inherited by Translation class
    /// </summary>
    public class T
    {
        // General
        public const String TITLE_APP = "TITLE_APP";
        /// <summary>
        /// Keys are plain const strings, so C# copies their values into any assembly that uses them
        /// when it is compiled. If a value is changed, dependent assemblies must be rebuilt or they
        /// will keep looking up the old entry name.
        /// </summary>
        public const String MENU_ACCOUNTS = "MENU_ACCOUNTS";

        /// <summary>
        /// The ERROR_ keys carry no error codes or behaviour. Each is only a name to look up, and
        /// the wording the user sees comes entirely from the locale file entry with the same name.
        /// </summary>
        public const String ERROR_CANT_CONTINUE = "ERROR_CANT_CONTINUE";
        public const String ERROR_CONTACT_SUPPORT = "ERROR_CONTACT_SUPPORT";
        public const String ERROR_NO_TOKEN_SELECTED = "ERROR_NO_TOKEN_SELECTED";
        public const String ERROR_NOT_IMPLEMENTED = "ERROR_NOT_IMPLEMENTED";
        public const String ERROR_VALUE_NOT_FOUND = "ERROR_VALUE_NOT_FOUND";
        public const String ERROR_INVALID_ARGUMENT = "ERROR_INVALID_ARGUMENT";
        public const String ERROR_STORAGE_NOT_CREATED = "ERROR_STORAGE_NOT_CREATED";
        public const String ERROR_STORAGE_NOT_READY = "ERROR_STORAGE_NOT_READY";
        public const String ERROR_IMAGE_NOT_FOUND = "ERROR_IMAGE_NOT_FOUND";
        public const String ERROR_INVALID_ALGORITHM = "ERROR_INVALID_ALGORITHM";
        public const String ERROR_CRYPTO_FAILED = "ERROR_CRYPTO_FAILED";
        public const String ERROR_INTERNAL_CONFIGURATION_ERROR = "ERROR_INTERNAL_CONFIGURATION_ERROR";
        /// <summary>
        /// These three PIN keys are separate entries, so each locale file needs its own line for
        /// each one. A locale that lacks one falls back to the en_gb text rather than showing
        /// nothing.
        /// </summary>
        public const String ERROR_PINS_DO_NOT_MATCH = "ERROR_PINS_DO_NOT_MATCH";
        public const String ERROR_PIN_TOO_SHORT = "ERROR_PIN_TOO_SHORT";
        public const String ERROR_INCORRECT_PIN = "ERROR_INCORRECT_PIN";
        public const String ERROR_MUST_ENTER_CHALLENGE = "ERROR_MUST_ENTER_CHALLENGE";
        public const String ERROR_MUST_ENTER_SYNC_VALUE = "ERROR_MUST_ENTER_SYNC_VALUE";
        public const String ERROR_INCORRECT_SYNC_VALUE = "ERROR_INCORRECT_SYNC_VALUE";
        public const String ERROR_MUST_ACCEPT_FIRST_TOKEN = "ERROR_MUST_ACCEPT_FIRST_TOKEN";
        public const String ERROR_INCORRECT_TOKEN_KEY = "ERROR_INCORRECT_TOKEN_KEY";
        public const String ERROR_NO_TOKENS_INSTALLED = "ERROR_NO_TOKENS_INSTALLED";
        public const String ERROR_NO_TOKENS_AVAILABLE = "ERROR_NO_TOKENS_AVAILABLE";
        /// <summary>
        /// Like every key here, this one is resolved at display time. Switching locale with
        /// Translation.changeLocale changes the text on the next lookup without touching these
        /// constants.
        /// </summary>
        public const String ERROR_INVALID_CONFIG_URL = "ERROR_INVALID_CONFIG_URL";
        public const String ERROR_OPERATION_CANCELLED = "ERROR_OPERATION_CANCELLED";
        public const String ERROR_CONNECTION_NOT_ALLOWED = "ERROR_CONNECTION_NOT_ALLOWED";
        public const String ERROR_NETWORK_PROBLEM = "ERROR_NETWORK_PROBLEM";
        public const String ERROR_PHONE_NUMBER_UNKNOWN = "ERROR_PHONE_NUMBER_UNKNOWN";
        public const String ERROR_INVALID_ACTIVATION_CODE = "ERROR_INVALID_ACTIVATION_CODE";
        public const String ERROR_PHONE_NUMBER_AND_CODE_REQUIRED = "ERROR_PHONE_NUMBER_AND_CODE_REQUIRED";
        public const String ERROR_CORRUPTED_COMMAND = "ERROR_CORRUPTED_COMMAND";
        public const String ERROR_APN_SETTINGS_PROBLEM = "ERROR_APN_SETTINGS_PROBLEM";
        public const String ERROR_UNKNOWN_DEVICE = "ERROR_UNKNOWN_DEVICE";
        public const String ERROR_OUT_OF_MEMORY = "ERROR_OUT_OF_MEMORY";
        public const String ERROR_STORAGE_FULL = "ERROR_STORAGE_FULL";
        public const String ERROR_STORAGE_CREATION_FAILED = "ERROR_STORAGE_CREATION_FAILED";
        public const String ERROR_CERTIFICATE_PROBLEM = "ERROR_CERTIFICATE_PROBLEM";
        public const String ERROR_MISSING_CHALLENGE = "ERROR_MISSING_CHALLENGE";
        public const String ERROR_STORAGE_CORRUPTED = "ERROR_STORAGE_CORRUPTED";
        public const String ERROR_UNKNOWN_ALGORITHM = "ERROR_UNKNOWN_ALGORITHM";
        public const String ERROR_INVALID_SERVER_RESPONSE = "ERROR_INVALID_SERVER_RESPONSE";
        public const String ERROR_PIN_INVALID_CHARACTERS = "ERROR_PIN_INVALID_CHARACTERS";
        public const String ERROR_NETWORK_LOGIN_NOT_COMPLETED = "ERROR_NETWORK_LOGIN_NOT_COMPLETED";
        /// <summary>
        /// The last entry of the first error block. More ERROR_ keys are declared further down, and
        /// where a key sits in the class has no effect on how it is found.
        /// </summary>
        public const String ERROR_TOKEN_NOT_FOUND = "ERROR_TOKEN_NOT_FOUND";

        /// <summary>
        /// MESSAGE_ keys name longer body texts. They are resolved the same way as titles and
        /// errors, and there is no separate store for messages.
        /// </summary>
        public const String MESSAGE_WELCOME = "MESSAGE_WELCOME";

        public const String MESSAGE_SET_PIN_OPTIONAL = "MESSAGE_SET_PIN_OPTIONAL";

        public const String MESSAGE_MINIMUM_PIN_REQUIRED = "MESSAGE_MINIMUM_PIN_REQUIRED";

        public const String MESSAGE_GETTING_TOKENS = "MESSAGE_GETTING_TOKENS";

        public const String MESSAGE_ACTIVATING = "MESSAGE_ACTIVATING";

        /// <summary>
        /// This key and the next one are independent entries. A locale may translate one and not
        /// the other, and each falls back to en_gb on its own.
        /// </summary>
        public const String MESSAGE_URL_NOT_SUPPORTED = "MESSAGE_URL_NOT_SUPPORTED";

        public const String MESSAGE_ATTEMPT_URL = "MESSAGE_ATTEMPT_URL";

        public const String MESSAGE_APP_LOCKED = "MESSAGE_APP_LOCKED";

        public const String MESSAGE_PLEASE_GET_ENROLLMENT_LINK = "MESSAGE_PLEASE_GET_ENROLLMENT_LINK";

        /// <summary>
        /// TITLE_ keys name dialog and screen headings. Like the others, they are looked up by
        /// exact, case-sensitive string value.
        /// </summary>
        public const String TITLE_ENTER_CHALLENGE = "TITLE_ENTER_CHALLENGE";

        public const String TITLE_ENTER_SYNC = "TITLE_ENTER_SYNC";

        public const String TITLE_ENTER_CURRENT_PIN = "TITLE_ENTER_CURRENT_PIN";

        public const String TITLE_ENTER_NEW_TOKEN_KEY = "TITLE_ENTER_NEW_TOKEN_KEY";

        public const String TITLE_ERROR = "TITLE_ERROR";

        public const String TITLE_WELCOME = "TITLE_WELCOME";
        
        public const String TITLE_CHOOSE_PIN = "TITLE_CHOOSE_PIN";

        public const String TITLE_CHANGE_PIN = "TITLE_CHANGE_PIN";

        public const String TITLE_CREATE_PIN = "TITLE_CREATE_PIN";

        /// <summary>
        /// The three result titles below are distinct keys, so each screen's heading can be
        /// translated separately.
        /// </summary>
        public const String TITLE_FAST_LOGIN_RESULT = "TITLE_FAST_LOGIN_RESULT";

        public const String TITLE_INTERACTIVE_LOGIN_RESULT = "TITLE_INTERACTIVE_LOGIN_RESULT";

        public const String TITLE_SYNC_RESULT = "TITLE_SYNC_RESULT";

        public const String TITLE_SUCCESS = "TITLE_SUCCESS";

        public const String TITLE_SELECT_TOKEN = "TITLE_SELECT_TOKEN";

        public const String TITLE_SETTINGS_MENU = "TITLE_SETTINGS_MENU";

        public const String TITLE_MAIN_MENU = "TITLE_MAIN_MENU";

        public const String TITLE_PLEASE_WAIT = "TITLE_PLEASE_WAIT";

        public const String TITLE_ABOUT = "TITLE_ABOUT";

        public const String TITLE_SCAN_QR = "TITLE_SCAN_QR";

        public const String TITLE_GET_TOKENS = "TITLE_GET_TOKENS";

        public const String TITLE_NOTICE = "TITLE_NOTICE";

        public const String TITLE_SELECT_LANGUAGE = "TITLE_SELECT_LANGUAGE";

        public const String TITLE_EULA = "TITLE_EULA";

        public const String TITLE_NO_TOKENS = "TITLE_NO_TOKENS";

        public const String TITLE_CONFIRM_DELETE = "TITLE_CONFIRM_DELETE";

        public const String TITLE_DELETE_TOKENS = "TITLE_DELETE_TOKENS";

        /// <summary>
        /// The last key of the title block. The blank lines between keys have no meaning beyond
        /// layout.
        /// </summary>
        public const String TITLE_INVALID_TOKEN = "TITLE_INVALID_TOKEN";

        // Menu titles
        public const String MENU_OK = "MENU_OK";

        /// <summary>
        /// Menu keys continue after the first one declared under the existing heading. Their text
        /// is fetched through Translation.t like every other key here.
        /// </summary>
        public const String MENU_EXIT = "MENU_EXIT";

        public const String MENU_SETTINGS = "MENU_SETTINGS";

        public const String MENU_OTHER = "MENU_OTHER";

        public const String MENU_FAST_LOGIN = "MENU_FAST_LOGIN";

        public const String MENU_INTERACTIVE_LOGIN = "MENU_INTERACTIVE_LOGIN";

        public const String MENU_CANCEL = "MENU_CANCEL";

        public const String MENU_CHANGE_PIN = "MENU_CHANGE_PIN";

        public const String MENU_SYNCHRONISE = "MENU_SYNCHRONISE";

        public const String MENU_HOME_SCREEN_PLUGIN = "MENU_HOME_SCREEN_PLUGIN";

        public const String MENU_BACK = "MENU_BACK";

        public const String MENU_NO_TOKENS_LOADED = "MENU_NO_TOKENS_LOADED";

        public const String MENU_GET_TOKENS = "MENU_GET_TOKENS";

        public const String MENU_ABOUT = "MENU_ABOUT";

        /// <summary>
        /// The menu keys in this run each map to a single locale entry, with no composition or
        /// formatting done by the lookup.
        /// </summary>
        public const String MENU_POSTPONE = "MENU_POSTPONE";

        public const String MENU_MANUAL_ACTIVATION = "MENU_MANUAL_ACTIVATION";

        public const String MENU_CONTINUE = "MENU_CONTINUE";

        public const String MENU_LOCALES = "MENU_LOCALES";

        public const String MENU_DELETE_TOKENS = "MENU_DELETE_TOKENS";

        public const String MENU_DONE = "MENU_DONE";

        public const String MENU_DEMO = "MENU_DEMO";

        /// <summary>
        /// MENU_YES and MENU_NO are separate entries, so a locale must supply both to avoid showing
        /// the en_gb wording for one of them.
        /// </summary>
        public const String MENU_YES = "MENU_YES";

        public const String MENU_ENABLE = "MENU_ENABLE";

        public const String MENU_NO = "MENU_NO";

        public const String MENU_KEEP = "MENU_KEEP";

        public const String MENU_REMOVE = "MENU_REMOVE";

        public const String MENU_OPEN = "MENU_OPEN";
        /// <summary>
        /// MENU_APPROVE and MENU_REJECT are kept distinct from the CONFIRM_PTA_APPROVE and
        /// CONFIRM_PTA_REJECT keys below, so both pairs need entries in every locale file.
        /// </summary>
        public const String MENU_APPROVE = "MENU_APPROVE";

        public const String MENU_REJECT = "MENU_REJECT";

        public const String MENU_APPROVE_ON_PHONE = "MENU_APPROVE_ON_PHONE";

        /// <summary>
        /// The accept and decline pair is split into two keys, so each can be worded independently
        /// per locale.
        /// </summary>
        public const String MENU_I_ACCEPT = "MENU_I_ACCEPT";
        public const String MENU_I_DO_NOT_ACCEPT = "MENU_I_DO_NOT_ACCEPT";

        public const String MENU_CHANGE = "MENU_CHANGE";

        /// <summary>
        /// This key is distinct from MENU_ACCOUNTS at the top of the class, and each reads its own
        /// entry.
        /// </summary>
        public const String MENU_ACCOUNTS_QR = "MENU_ACCOUNTS_QR";
        public const String MENU_DELETE = "MENU_DELETE";

        /// <summary>
        /// Push To Authenticate Messages
        /// </summary>
        
        public const String PTA_CHALLENGE_ID = "PTA_CHALLENGE_ID";
        /// <summary>
        /// An XML doc summary attaches only to the member that directly follows it. The summary
        /// above therefore documents PTA_CHALLENGE_ID alone, and the lines from here on only share
        /// its prefix.
        /// </summary>
        public const String PTA_USER_NAME = "PTA_USER_NAME";
        public const String PTA_IP_ADDRESS = "PTA_IP_ADDRESS";
        public const String PTA_TIME_STAMP = "PTA_TIME_STAMP";
        public const String PTA_INVALID_TIME = "PTA_INVALID_TIME";
        public const String PTA_NOT_PROVIDED = "PTA_NOT_PROVIDED";
        public const String PTA_UNKNOWN = "PTA_UNKNOWN";
        public const String PTA_RESPONSE_SENT = "PTA_RESPONSE_SENT";
        public const String PTA_SENDING_FAILED = "PTA_SENDING_FAILED";
        public const String PTA_SENDING_REJECTED = "PTA_SENDING_REJECTED";
        public const String PTA_CONFIRM_TEXT = "PTA_CONFIRM_TEXT";
        public const String PTA_EULA_NEEDS_TO_BE_ACCEPTED = "PTA_EULA_NEEDS_TO_BE_ACCEPTED";
        public const String PTA_IP_APPROVAL_TITLE = "PTA_IP_APPROVAL_TITLE";
        public const String PTA_IP_APPROVAL_TEXT = "PTA_IP_APPROVAL_TEXT";
        /// <summary>
        /// The CONFIRM_PTA_ keys here and in the later CONFIRM_PTA_ run are all one flat set of
        /// names. Splitting them across the class changes nothing at lookup time.
        /// </summary>
        public const String CONFIRM_PTA_APPROVEONCE = "CONFIRM_PTA_APPROVEONCE";
        public const String CONFIRM_PTA_CANCEL = "CONFIRM_PTA_CANCEL";
        /// <summary>
        /// The PTA_COMPONENT_ keys are thirteen separate entries. Code that picks one of them gets
        /// "???" if neither the current locale nor en_gb defines it.
        /// </summary>
        public const String PTA_COMPONENT_NONE = "PTA_COMPONENT_NONE";
        public const String PTA_COMPONENT_RDP = "PTA_COMPONENT_RDP";
        public const String PTA_COMPONENT_RADIUS = "PTA_COMPONENT_RADIUS";
        public const String PTA_COMPONENT_IIS_OWA = "PTA_COMPONENT_IIS_OWA";
        public const String PTA_COMPONENT_IIS_OWA_CTRLPANEL = "PTA_COMPONENT_IIS_OWA_CTRLPANEL";
        public const String PTA_COMPONENT_IIS_SHAREPOINT = "PTA_COMPONENT_IIS_SHAREPOINT";
        public const String PTA_COMPONENT_IIS_RWA = "PTA_COMPONENT_IIS_RWA";
        public const String PTA_COMPONENT_IIS_DYNAMICS = "PTA_COMPONENT_IIS_DYNAMICS";
        public const String PTA_COMPONENT_IIS_RDWEB = "PTA_COMPONENT_IIS_RDWEB";
        public const String PTA_COMPONENT_ADFS_ADAPTER = "PTA_COMPONENT_ADFS_ADAPTER";
        public const String PTA_COMPONENT_WINDOWS_LOGIN = "PTA_COMPONENT_WINDOWS_LOGIN";
        public const String PTA_COMPONENT_WEBCONSOLE = "PTA_COMPONENT_WEBCONSOLE";
        public const String PTA_COMPONENT_CUSTOM = "PTA_COMPONENT_CUSTOM";

        /// <summary>
        /// Label Elements
        /// </summary>
        public const String LABEL_NEW_PIN = "LABEL_NEW_PIN";

        /// <summary>
        /// The label keys continue the group begun under the existing summary, which, as with the
        /// PTA group, documents only its first member.
        /// </summary>
        public const String LABEL_CONFIRM_PIN = "LABEL_CONFIRM_PIN";

        public const String LABEL_PHONE_NUMBER = "LABEL_PHONE_NUMBER";

        public const String LABEL_CODE = "LABEL_CODE";

        public const String LABEL_ENTER_VALUE = "LABEL_ENTER_VALUE";

        public const String LABEL_SCAN_TEXT = "LABEL_SCAN_TEXT";

        /// <summary>
        /// These ERROR_ keys sit after the labels but behave exactly like the earlier error block,
        /// since only the string value matters.
        /// </summary>
        public const String ERROR_BLACKBERRY_APN_NOT_DEFINED = "ERROR_BLACKBERRY_APN_NOT_DEFINED";

        public const String ERROR_NO_DATA_AVAILABLE = "ERROR_NO_DATA_AVAILABLE";

        public const String ERROR_INSTALL_DIR_NOT_FOUND = "ERROR_INSTALL_DIR_NOT_FOUND";

        public const String ERROR_MUST_ENTER_PHONE_NUMBER = "ERROR_MUST_ENTER_PHONE_NUMBER";
        public const String ERROR_WRONG_URL_INSTRUCTIONS = "ERROR_WRONG_URL_INSTRUCTIONS";
        public const String ERROR_SERVER_PROBLEM = "ERROR_SERVER_PROBLEM";

        /// <summary>
        /// The three deletion messages are independent entries, with no shared or parameterised
        /// text between them.
        /// </summary>
        public const String MESSAGE_DEMO_TOKEN_DELETED = "MESSAGE_DEMO_TOKEN_DELETED";
        public const String MESSAGE_DEMO_TOKEN_CANT_BE_DELETED = "MESSAGE_DEMO_TOKEN_CANT_BE_DELETED";
        public const String MESSAGE_TOKENS_DELETED = "MESSAGE_TOKENS_DELETED";

        /// <summary>
        /// From here on the keys use the lowercase string alias. It is the same type as String, so
        /// the change has no effect.
        /// </summary>
        public const string MENU_BUTTON_DESCRIPTION = "MENU_BUTTON_DESCRIPTION";

        public const string COPYRIGHT_FIRST = "COPYRIGHT_FIRST";
        public const string COPYRIGHT_SECOND = "COPYRIGHT_SECOND";
        public const string VERSION = "VERSION";

        /// <summary>
        /// This second CONFIRM_PTA_ run adds to the keys declared in the PTA block above, and none
        /// of its values repeat an earlier one.
        /// </summary>
        public const string CONFIRM_PTA_PAGE_TITLE = "CONFIRM_PTA_PAGE_TITLE";
        public const string CONFIRM_PTA_USER = "CONFIRM_PTA_USER";
        public const string CONFIRM_PTA_IP = "CONFIRM_PTA_IP";
        public const string CONFIRM_PTA_TIME = "CONFIRM_PTA_TIME";
        public const string CONFIRM_PTA_APPROVE = "CONFIRM_PTA_APPROVE";
        public const string CONFIRM_PTA_REJECT = "CONFIRM_PTA_REJECT";
        public const string TOKEN_MIGRATION_TITLE = "TOKEN_MIGRATION_TITLE";
        public const string TOKEN_MIGRATION_MESSAGE = "TOKEN_MIGRATION_MESSAGE";
        public const string LABEL_DELETE= "LABEL_DELETE";
        public const string MESSAGE_DELETE_TOKEN= "MESSAGE_DELETE_TOKEN";
        public const string ABOUT_EULA = "ABOUT_EULA";
        public const string ABOUT_THIRD_PARTY = "ABOUT_THIRD_PARTY";
        public const string TITLE_THIRD_PARTY= "TITLE_THIRD_PARTY";
        public const string TITLE_WARNING= "TITLE_WARNING";
        public const string ERROR_OPENING_URL_LINK= "ERROR_OPENING_URL_LINK";
        public const string ERROR_OPENING_ACTIVATING_LINK= "ERROR_OPENING_ACTIVATING_LINK";
        public const string WARNING_GOOGLE_PLAY_SERVICES_UNAVAILABLE = "WARNING_GOOGLE_PLAY_SERVICES_UNAVAILABLE";
        public const string CONTINUE_ACTIVATION_USING = "CONTINUE_ACTIVATION_USING";
        public const string PRIVACY_POLICY = "PRIVACY_POLICY";
        /// <summary>
        /// Even this key is read through the current translation with the en_gb fallback, so a
        /// locale that omits it yields the default file's entry.
        /// </summary>
        public const string LANGUAGE_ID = "LANGUAGE_ID";
        public const string TITLE_BAD_LINK = "TITLE_BAD_LINK";
        public const string MESSAGE_BAD_LINK_IN_QR_CODE = "MESSAGE_BAD_LINK_IN_QR_CODE";
        public const string MESSAGE_BAD_LINK = "MESSAGE_BAD_LINK";
        /// <summary>
        /// This key and the camera permission keys below follow the same rule: an unknown key is
        /// not an error and simply produces "???".
        /// </summary>
        public const string QR_CAMERA_SNACKBAR = "QR_CAMERA_SNACKBAR";

        public const string MESSAGE_CAMERA_PERMISSIONS = "MESSAGE_CAMERA_PERMISSIONS";
        public const string TITLE_CAMERA_PERMISSIONS = "TITLE_CAMERA_PERMISSIONS";

        public const string MESSAGE_OTP_COPIED = "MESSAGE_OTP_COPIED";

        /// <summary>
        /// The BIOMETRICS_ keys form the largest group, with separate entries for the face,
        /// fingerprint and touch variants. Each locale file has to supply every one of them, or the
        /// en_gb text is shown.
        /// </summary>
        public const string BIOMETRICS_AUTH_FAILED = "BIOMETRICS_AUTH_FAILED";
        public const string BIOMETRICS_AUTH_FAILED_DETAIL = "BIOMETRICS_AUTH_FAILED_DETAIL";
        public const string BIOMETRICS_BIOMETRIC = "BIOMETRICS_BIOMETRIC";
        public const string BIOMETRICS_ERROR_DECRYPTION = "BIOMETRICS_ERROR_DECRYPTION";
        public const string BIOMETRICS_ERROR_ENCRYPTION = "BIOMETRICS_ERROR_ENCRYPTION";
        public const string BIOMETRICS_FACEID_ENABLE = "BIOMETRICS_FACEID_ENABLE";
        public const string BIOMETRICS_FACEID_TITLE = "BIOMETRICS_FACEID_TITLE";
        public const string BIOMETRICS_FACEID_USE = "BIOMETRICS_FACEID_USE";
        public const string BIOMETRICS_FACEID_USE_DETAIL = "BIOMETRICS_FACEID_USE_DETAIL";
        public const string BIOMETRICS_FACEID_USE_MESSAGE = "BIOMETRICS_FACEID_USE_MESSAGE";
        public const string BIOMETRICS_FACEID_USE_PROBLEM = "BIOMETRICS_FACEID_USE_PROBLEM";
        public const string BIOMETRICS_FINGERPRINT_ACQUIRED_INSUFFICIENT = "BIOMETRICS_FINGERPRINT_ACQUIRED_INSUFFICIENT";
        public const string BIOMETRICS_FINGERPRINT_ACQUIRED_TOO_FAST = "BIOMETRICS_FINGERPRINT_ACQUIRED_TOO_FAST";
        public const string BIOMETRICS_FINGERPRINT_ERROR_LOCKOUT = "BIOMETRICS_FINGERPRINT_ERROR_LOCKOUT";
        public const string BIOMETRICS_FINGERPRINT_NOT_RECOGNIZED = "BIOMETRICS_FINGERPRINT_NOT_RECOGNIZED";
        public const string BIOMETRICS_FINGERPRINT_RECOGNIZED = "BIOMETRICS_FINGERPRINT_RECOGNIZED";
        public const string BIOMETRICS_FINGERPRINT_DESCRIPTION = "BIOMETRICS_FINGERPRINT_DESCRIPTION";
        public const string BIOMETRICS_FINGERPRINT_ENABLE = "BIOMETRICS_FINGERPRINT_ENABLE";
        public const string BIOMETRICS_FINGERPRINT_STATUS = "BIOMETRICS_FINGERPRINT_STATUS";
        public const string BIOMETRICS_FINGERPRINT_TITLE = "BIOMETRICS_FINGERPRINT_TITLE";
        public const string BIOMETRICS_FINGERPRINT_USE = "BIOMETRICS_FINGERPRINT_USE";
        public const string BIOMETRICS_FINGERPRINT_USE_DETAIL = "BIOMETRICS_FINGERPRINT_USE_DETAIL";
        public const string BIOMETRICS_FINGERPRINT_USE_MESSAGE = "BIOMETRICS_FINGERPRINT_USE_MESSAGE";
        public const string BIOMETRICS_FINGERPRINT_USE_PROBLEM = "BIOMETRICS_FINGERPRINT_USE_PROBLEM";
        public const string BIOMETRICS_FIX_PROBLEMS = "BIOMETRICS_FIX_PROBLEMS";
        public const string BIOMETRICS_IOS_DESCRIPTION = "BIOMETRICS_IOS_DESCRIPTION";
        public const string BIOMETRICS_KEYGUARD_DISABLED = "BIOMETRICS_KEYGUARD_DISABLED";
        public const string BIOMETRICS_LOCKED = "BIOMETRICS_LOCKED";
        public const string BIOMETRICS_MESSAGE_SET = "BIOMETRICS_MESSAGE_SET";
        public const string BIOMETRICS_PERM_SNACKBAR = "BIOMETRICS_PERM_SNACKBAR";
        public const string BIOMETRICS_REGISTER_FINGERPRINT = "BIOMETRICS_REGISTER_FINGERPRINT";
        public const string BIOMETRICS_TOO_MANY_ATTEMPTS = "BIOMETRICS_TOO_MANY_ATTEMPTS";
        public const string BIOMETRICS_TOUCHID_ENABLE = "BIOMETRICS_TOUCHID_ENABLE";
        public const string BIOMETRICS_TOUCHID_TITLE = "BIOMETRICS_TOUCHID_TITLE";
        public const string BIOMETRICS_TOUCHID_USE = "BIOMETRICS_TOUCHID_USE";
        public const string BIOMETRICS_TOUCHID_USE_MESSAGE = "BIOMETRICS_TOUCHID_USE_MESSAGE";
        public const string BIOMETRICS_TOUCHID_USE_PROBLEM = "BIOMETRICS_TOUCHID_USE_PROBLEM";
        public const string BIOMETRICS_USING_DENIED = "BIOMETRICS_USING_DENIED";
        /// <summary>
        /// The last biometrics key. Both BIOMETRICS_USING_DENIED entries are looked up
        /// independently.
        /// </summary>
        public const string BIOMETRICS_USING_DENIED_TOKENS = "BIOMETRICS_USING_DENIED_TOKENS";

        /// <summary>
        /// The IPAPPROVAL_ keys come in main and detail pairs, and each half is its own locale
        /// entry.
        /// </summary>
        public const string IPAPPROVAL_PIN_REQUIRED = "IPAPPROVAL_PIN_REQUIRED";
        public const string IPAPPROVAL_PIN_REQUIRED_TITLE = "IPAPPROVAL_PIN_REQUIRED_TITLE";
        public const string IPAPPROVAL_LABEL = "IPAPPROVAL_LABEL";
        public const string IPAPPROVAL_LABEL_DETAIL = "IPAPPROVAL_LABEL_DETAIL";
        public const string IPAPPROVAL_REMOVE_LABEL = "IPAPPROVAL_REMOVE_LABEL";
        public const string IPAPPROVAL_REMOVE_LABEL_DETAIL = "IPAPPROVAL_REMOVE_LABEL_DETAIL";
        public const string IPAPPROVAL_REMOVE_DIALOG_TITLE = "IPAPPROVAL_REMOVE_DIALOG_TITLE";
        public const string IPAPPROVAL_REMOVE_DIALOG_MESSAGE = "IPAPPROVAL_REMOVE_DIALOG_MESSAGE";

        /// <summary>
        /// The title and description for the empty-account state are two separate lookups.
        /// </summary>
        public const string NO_ACCOUNTS_TITLE = "NO_ACCOUNTS_TITLE";
        public const string NO_ACCOUNTS_DESCRIPTION = "NO_ACCOUNTS_DESCRIPTION";

        public const string SETTINGS_PIN_AUTHENTICATION_TITLE = "SETTINGS_PIN_AUTHENTICATION_TITLE"; 
        /// <summary>
        /// To add a new text, declare a key whose value equals its identifier and add that entry to
        /// en_gb.loc. Without the default entry, any locale that lacks the key makes Translation.t
        /// return "???".
        /// </summary>
        public const string SETTINGS_PIN_AUTHENTICATION_DESCRIPTION = "SETTINGS_PIN_AUTHENTICATION_DESCRIPTION";
    }
}
