/*
 * Names the Config store, the per-token entry names and the command keys that storage code uses
 * with the provider. SecureStorage reads PIN check values, token data, PTA registration state and
 * biometric settings under these names.
 */
using System;

namespace com.alrilix.tokenlib.storage
{
	/*
	 * Symbolic names for store names and well-known keys
	 */
	public class StorageKeys
	{
		/*
		 * Store name of "config" store
		 */
		public const string STORE_CONFIG = "Config";
		
		/// <summary>
		/// Like every name not refused by getValue, these entries can be read per token, with a
		/// fallback to the parent store for children.
		/// </summary>
		public const string ALGO_TYPE = "Type";
		/// <summary>
		/// Unlike its neighbours this is static rather than const, so it can be reassigned at run
		/// time; getChallengeFields splits the value stored under it on '|'.
		/// </summary>
		public static string PASSWORD_CHALLENGES = "Challenges";
		public const string HASH_ALGORITHM = "HashAlgorithm";
		public const string USER_KEY_ENCODING = "UserKeyEncoding";
		public const string PASSWORD_WHITE_LIST = "Whitelist";
		public const string PASSWORD_AUTO_LENGTH = "AutoLength";
		public const string PASSWORD_LENGTH = "Length";
        public static string[] ByteFormatKeys = {"Seed", "Verification"};
        public const string KEY_CONFIG_MRU_TOKEN = "MRUToken";
		public const string KEY_CONFIG_PTA_MISSING_KEYS_GENERATED = "MissingKeysGenerated";
        public static string[] OldUnusedKeys = {"PrevDeploymentNr", "CurrentDeploymentNumber", "DeploymentNumber"};


        /// <summary>
        /// Seed and Verification repeat the two names held in ByteFormatKeys.
        /// </summary>
        public const string COMMANDKEY_NEW_TOKEN_ID = "NewToken";
        public const string COMMANDKEY_TOKEN_ID = "Token";
        public const string COMMANDKEY_TOKEN_SEED = "Seed";
        public const string COMMANDKEY_VERIFICATION_CODE = "Verification";
        public const string COMMANDKEY_VERSION = "Version";
		public const string COMMANDKEY_MIN_PIN_LENGTH = "MinPINLength";
		public const string COMMANDKEY_CHECK_IP = "CheckIP";
		
		/*
		 * Well-known keys within "config" store
		 */
		public const String CHECK_DIGIT = "CheckDigit";
		/// <summary>
		/// Together with CheckDigit, this lets init tell whether storage was created and lets
		/// unlock reject a wrong PIN before using it.
		/// </summary>
		public const String PIN_LENGTH = "PinLength";
		
		/*
		 * Well-known, user-reserved token specific keys
		 */
		public const String TOKEN_DESCRIPTION = "TokenName";
		public const String TOKEN_REALM = "Realm";
		public const String TOKEN_USERNAME = "Username";
		public const String TOKEN_CONFIG_URL = "ConfigUrl";
		/// <summary>
		/// SharedSecret and PrivateKey are stored encrypted; together with Counter and
		/// PublicKeySent they are refused by generic setValue and getValue.
		/// </summary>
		public const String TOKEN_SHARED_SECRET = "SharedSecret";
		public const String TOKEN_SECRET_LENGTH = "SecretLength";
		public const String TOKEN_COUNTER = "Counter";
		public const String TOKEN_ICON = "Icon";
		public const String TOKEN_LOGO = "Logo";
		public const String TOKEN_FUNCTIONS = "Functions";
		public const String TOKEN_TIME_STEP = "TimeStep";
		/// <summary>
		/// Parent and NrChildren link the child stores, named parent_index, to their parent, and
		/// generic getValue refuses to read them.
		/// </summary>
		public const String TOKEN_PARENT = "Parent";
		
		public const String NUMBER_OF_CHILD_TOKENS = "NrChildren";
		
		public const String TOKEN_PTA_PRIVATE_KEY = "PrivateKey";
		public const String TOKEN_PTA_PUBLIC_KEY_SENT = "PublicKeySent";
		public const String TOKEN_PTA_LAST_COUNTER = "PtaLastCounter";
		
		/// <summary>
		/// This global fallback URL lives in the Config store and differs only in case from the
		/// per-token ConfigUrl entry.
		/// </summary>
		public const String CONFIG_URL = "ConfigURL";
		public const String PTA_NOTIFICATION_ID = "NotificationId";
		public const String PTA_NOTIFICATION_ID_OUTDATED = "NotificationIdOutdated";
		/// <summary>
		/// markDataSentToProvisioning sets each Sent flag once it confirms the matching value is
		/// unchanged.
		/// </summary>
		public const String PTA_NOTIFICATION_ID_SENT = "NotificationIdSent";
		public const String PTA_PLATFORM = "Platform";
		public const String PTA_PLATFORM_SENT = "PlatformSent";
		public const String PTA_PLATFORM_VERSION = "PlatformVersion";
		public const String PTA_PLATFORM_VERSION_SENT = "PlatformVersionSent";
		public const String MOBILE_WEB_URL = "URL";
		public const String CURRENT_TRANSLATION = "CurrentLocale";

		public const String BIOMETRICS_SECURED_PIN_DATA = "BiometricsSecuredPinData";
		public const String BIOMETRICS_SECURED_PIN_IV = "BiometricsSecuredPinIv";
		public const String BIOMETRICS_SET = "BiometricsSet";
		public const String BIOMETRICS_ALLOWED = "BiometricsAllowed";

		/// <summary>
		/// changePin clears this flag when the new PIN is empty.
		/// </summary>
		public const String IP_APPROVAL_REQUIRED = "IpApprovalRequired";
	}
}
