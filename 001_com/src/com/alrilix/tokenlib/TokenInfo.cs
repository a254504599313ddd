using System;

namespace com.alrilix.tokenlib
{
	/// <summary>
	/// Tokens inside the secure storage can have this state.
	/// </summary>
	public class TokenInfo
	{
		/// <summary>
		/// Immutable snapshot of one stored token's listing fields.
		/// </summary>
		private readonly string tokenId;
		private readonly string description;
		private readonly string realm;
		private readonly string username;
		private readonly bool postponed;
		private readonly string sortingKey;
		private readonly string configUrl;

		/// <summary>
		/// Create a token info with the following values
		/// </summary>
		/// <param name="tokenId">  The token Id </param>
		/// <param name="description">  The token description, can not be null. </param>
		/// <param name="isPostponed">  Whether the token has postponed provisioning or not. </param>
		/// <param name="sortingKey">  A number representing the order in the token list, lower numbers are displayed first. </param>
		/// <param name="realm">  The realm in which this token exists </param>
		/// <param name="username">  The username for this token </param>
		public TokenInfo(string tokenId, string description, bool isPostponed, string sortingKey, string realm, string username, string configUrl)
		{
			this.tokenId = tokenId;
			this.description = description;
			this.postponed = isPostponed;
			this.sortingKey = sortingKey;
			this.realm = realm;
			this.username = username;
			this.configUrl = configUrl;
		}

		public virtual bool isPostponed()
		{
			return postponed;
		}

		public virtual string getTokenId()
		{
			return tokenId;
		}

		public virtual string getDescription()
		{
			return description;
		}

		public virtual string getRealm()
		{
			return realm;
		}

		public virtual string getUsername()
		{
			return username;
		}

		public virtual string getConfigUrl()
		{
			return configUrl;
		}

		public override string ToString()
		{
			return description;
		}

		/// <summary>
		/// Gives "r1 \ u1" for realm r1 and username u1, "u1" for a username alone, and "" when
		/// there is no username, even if a realm is set. Never returns null.
		/// </summary>
		public string buildUserInfo()
		{
			string realmMsg = getRealm();
			string usernameMsg = getUsername();
			string userMessage = null;

			if (!string.IsNullOrEmpty(realmMsg) && !string.IsNullOrEmpty(usernameMsg))
			{
				userMessage = realmMsg + " \\ " + usernameMsg;
			}
			else if (!string.IsNullOrEmpty(usernameMsg))
			{
				userMessage = usernameMsg;
			}
			else
			{
				userMessage = "";
			}

			return userMessage;
		}

		/// <summary>
		/// Orders by sortingKey, then description, realm, username and tokenId; a null realm or
		/// username compares as empty. sortingKey, description and tokenId must be non-null. Keys
		/// compare as culture-sensitive strings, so "10" sorts before "9".
		/// </summary>
		public virtual bool greaterThan(TokenInfo other)
		{
			int c = this.sortingKey.CompareTo(other.sortingKey);
			if (c == 0)
			{
				c = this.description.CompareTo(other.description);
			}

			if (c == 0)
			{
				c = (realm == null ? "" : realm).CompareTo(other.realm == null ? "" : other.realm);
			}

			if (c == 0)
			{
				c = (username == null ? "" : username).CompareTo(other.username == null ? "" : other.username);
			}

			if (c == 0)
			{
				c = this.tokenId.CompareTo(other.tokenId);
			}
			return c > 0;
		}

		/// <summary>
		/// Throws on a null tokenId; the exact id "id" also counts as a demo token.
		/// </summary>
		public static bool IsDemoToken(string tokenId)
		{
			// Select any token that begins with -demo-. This allows us to have multiple demo tokens but still identify them as special demo tokens.
			return tokenId.Equals("id") || tokenId.StartsWith("-demo-");
		}

		/// <summary>
		/// StartsWith without a StringComparison is culture-sensitive.
		/// </summary>
		public static bool IsExternalToken(string tokenId)
		{
			return tokenId.StartsWith("external_");
		}

		/// <summary>
		/// True for every id that is neither demo nor external, so any unknown prefix counts as a
		/// Alrilix token.
		/// </summary>
		public static bool IsAlrilixToken(String tokenId)
		{
			return !(IsDemoToken(tokenId) || IsExternalToken(tokenId));
		}
	}
}
