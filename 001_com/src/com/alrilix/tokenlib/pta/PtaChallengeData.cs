/*
 * Turns one push-challenge message into display fields for one token: approval state, the raw
 * text, the token's description, a three-digit code hashed from the message, user, realm,
 * component, IP address and whether that IP still needs approving. load clears the object, parses
 * the JSON root, then fills each field through small resolve helpers that fall back to
 * placeholders instead of failing. Any exception, or a notificationType other than
 * "pushChallenge", makes load return false with errorMessage set. Fields filled before that point
 * keep their values.
 */
using System;
using System.Collections.Generic;
using com.alrilix.tokenlib.authentication;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using com.alrilix.port;
using TokenLib.Standard;
using TokenLib;

namespace com.alrilix.tokenlib.pta
{
	public class PtaChallengeData
	{
		public bool isApproved { get; private set;}
		public string challenge { get; private set;}
		public string tokenID { get; private set;}
		public string token { get; private set;}
		public string challengeID { get; private set;}

		/// <summary>
		/// Only settable from outside; load overwrites it, and the type check inside load reads it.
		/// </summary>
		public String notificationType { private get; set;}
		public DateTimeOffset? timeStamp { get; private set;}
		public string userName { get; private set;}
		public string realm { get; private set;}
		public string component { get; private set;}
		public string ipAddress { get; private set;}
		public bool needApproveIP { get; private set;}

		/// <summary>
		/// clear does not reset this; load sets it to "" before parsing and to the exception text
		/// on failure.
		/// </summary>
		public string errorMessage { get; set;}

		private static string[] Types = {  "PTA_COMPONENT_NONE", "PTA_COMPONENT_RDP", "PTA_COMPONENT_RADIUS", "PTA_COMPONENT_IIS_OWA", "PTA_COMPONENT_IIS_OWA_CTRLPANEL", "PTA_COMPONENT_IIS_SHAREPOINT", "PTA_COMPONENT_IIS_RWA", "PTA_COMPONENT_IIS_DYNAMICS", "PTA_COMPONENT_IIS_RDWEB", "PTA_COMPONENT_ADFS_ADAPTER", "PTA_COMPONENT_WINDOWS_LOGIN" };
		private static Dictionary<string, string> TypesNew = new Dictionary<string, string>
		{
			{"windows_login","PTA_COMPONENT_WINDOWS_LOGIN"},
			{"rdp","PTA_COMPONENT_RDP"},
			{"iis_owa","PTA_COMPONENT_IIS_OWA"},
			{"iis_owa_ctrl_panel","PTA_COMPONENT_IIS_OWA_CTRLPANEL"},
			{"iis_sharepoint","PTA_COMPONENT_IIS_SHAREPOINT"},
			{"iis_rwa","PTA_COMPONENT_IIS_RWA"},
			{"iis_dynamics","PTA_COMPONENT_IIS_DYNAMICS"},
			{"iis_rdweb","PTA_COMPONENT_IIS_RDWEB"},
			{"radius","PTA_COMPONENT_RADIUS"},
			{"adfs","PTA_COMPONENT_ADFS_ADAPTER"},
			{"webconsole","PTA_COMPONENT_WEBCONSOLE"},
			{"custom","PTA_COMPONENT_CUSTOM"},
		};

		public PtaChallengeData()
		{
			clear();
		}

		public void clear()
		{
			isApproved = false;
			challenge = "";
			tokenID = "";
			token = "";
			challengeID = "";
			notificationType = "";
			timeStamp = null;
			userName = "";
			realm = "";
			component = "";
			ipAddress = "";
			needApproveIP = false;
		}

		/// <summary>
		/// challenge is set from the message before parsing, so a failed load still leaves the
		/// object non-empty unless the message itself was empty.
		/// </summary>
		public bool isEmpty() {
			return challenge.Length == 0;
		}

		private String resolveToken() {
			return SecureStorage.getInstance().getToken(this.tokenID).getDescription();
		}

		/// <summary>
		/// The code depends only on the exact message text, so two devices hashing the same string
		/// show the same three digits.
		/// </summary>
		public static string generateIdenticon(string challengeJson) {
			byte[] hash = Platform.getPort().getCryptoProvider().sha512 (Util.stringToBytes (challengeJson));
			// Reads the first three hash bytes little-endian as an unsigned value up to 16777215.
			// For example, bytes 0x10, 0x27, 0x03 give 16 + 9984 + 196608 = 206608; masking to 17
			// bits gives 75536, and the remainder 536 becomes "536". A result below 100, such as
			// 7, is padded by D3 to "007".
			long number = hash[0] + hash[1] * 256 + hash[2] * 65536;

			/* the number has to be 17 bits long */
			number &= 0x1ffff;

			/* the number has to be represented with 3 decimal digits */
			number %= 1000;

			return number.ToString ("D3");
		}

		/// <summary>
		/// Tries three sources in turn and stops at the first that sets component: the string key
		/// componentIdNew looked up in TypesNew, then the integer componentId used as an index into
		/// Types, then the raw componentStr text. A missing key, a value of another type, or an
		/// index outside 0 to 10 throws inside its try and falls through to the next source.
		/// </summary>
		private String resolveComponent(Dictionary<object, object> root)
		{
			String component = "???";

			if (component.Equals("???"))
			{
				try
				{
					string componentIdNew = getStringOrNull(root, "componentIdNew");

					if (componentIdNew != null && TypesNew.ContainsKey(componentIdNew))
					{
						component = Translation.t(TypesNew[componentIdNew]);
					}
				}
				catch (Exception ignored)
				{
				}
			}

			if (component.Equals("???"))
			{
				try
				{
					int? componentId = root.ContainsKey("componentId") ? ((int?) root["componentId"]) : null;

					component = Translation.t(Types[componentId.Value]);
				}
				catch (Exception ignored)
				{
				}
			}

			if (component.Equals("???"))
			{
				try
				{
					// componentStr is shown untranslated; only when it is absent does the
					// translated unknown label appear.
					component = getStringOrNull(root, "componentStr") ?? Translation.t("PTA_UNKNOWN");
				}
				catch (Exception ignored)
				{
					component = Translation.t("PTA_UNKNOWN");
				}
			}

			return component;
		}

		/// <summary>
		/// A missing timestamp, or one that does not match the exact pattern, gives null rather
		/// than an exception, so it never makes load fail.
		/// </summary>
		private DateTimeOffset? resolveDateTime(Dictionary<object, object> root) {
			string time = getStringOrNull(root, "timestamp");

			if (!string.IsNullOrEmpty(time) && DateTimeOffset.TryParseExact(
				time, "yyyy-MM-ddTHH:mm:ss%K", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
				out DateTimeOffset result
			)) {
				return result;
			}

			return null;
		}

		private string resolveIpAddress(Dictionary<object, object> root) {
			string ipAddress = getStringOrNull(root, "IPaddress");
			if (!string.IsNullOrEmpty(ipAddress)) {
				return ipAddress;
			}

			// The translated placeholder also becomes the value that load passes to the known-IP
			// check.
			return Translation.t("PTA_NOT_PROVIDED");
		}

		public bool load(String message, String keyHandle, bool approved, String tokenName = null)
		{
			this.clear();

			this.isApproved = approved;
			this.challenge = message;
			this.tokenID = keyHandle;
			this.errorMessage = "";

			try
			{
				var parser = new JSONParser();
				var root = (Dictionary<object, object>)parser.parse(message)[0];

				// A non-null tokenName skips the storage lookup of the token description.
				this.token = tokenName ?? this.resolveToken();
				this.challengeID = generateIdenticon (message);
				this.notificationType = getStringOrNull(root, "notificationType");
				this.timeStamp = resolveDateTime(root);
				this.userName = getStringOrNull(root, "username");
				this.realm = getStringOrNull(root, "realm");
				this.component = this.resolveComponent(root);
				this.ipAddress = this.resolveIpAddress(root);
				// Whether the IP is known is judged per token id, so the same address can need
				// approval for one token and not for another.
				this.needApproveIP = !new IPChecker(PlatformTools.Get().GetRootPath()).KnownIp(this.tokenID, this.ipAddress);

				// This check comes after every field is filled, so a rejected message still leaves
				// its parsed fields readable. A missing notificationType is null here, and the
				// Equals call then throws, so that case also returns false.
				if (!this.notificationType.Equals("pushChallenge")) {
					throw new InvalidChallengeException("Unknown challenge type: " + notificationType);
				}

				return true;
			}
			catch (Exception ex)
			{
				this.errorMessage = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// A missing key leaves value null, and "as" turns any non-string value into null as well.
		/// </summary>
		private static string getStringOrNull(Dictionary<object, object> parsedJson, string key)
		{
			object value;

            parsedJson.TryGetValue(key, out value);

            return value as string;
        }
	}
}
