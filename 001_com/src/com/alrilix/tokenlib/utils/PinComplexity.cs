using System;
using System.Collections.Generic;
using System.Text;

namespace com.alrilix.tokenlib.utils
{
	using TokenInfo = com.alrilix.tokenlib.TokenInfo;
	using Translation = com.alrilix.tokenlib.config.Translation;
	using SecureStorage = com.alrilix.tokenlib.storage.SecureStorage;

	public class PinComplexity
	{

		/// <summary>
		/// Verify pin against verify and current pin complexity, an AlrilixTokenException will be thrown if pin did not match or does not conform to current complexity </summary>
		/// <param name="pin">     A pin set by user to be stored in token for authentication </param>
		/// <param name="verify">  Verification pin set by user </param>
		public static void verifyPin(string pin, string verify)
		{
			// pin must be non-null; a null verify fails the match and gives the mismatch error.
			if (!pin.Equals(verify))
			{
				throw new PinComplexityException(Translation.t("ERROR_PINS_DO_NOT_MATCH"));
			}

			// An empty pin passes isNumeric, so only the minimum length rule can reject it.
			if (!Util.isNumeric(pin))
			{
				throw new PinComplexityException(Translation.t("ERROR_PIN_INVALID_CHARACTERS"));
			}

			// 0 means no stored token sets a minimum, so any length is accepted.
			int minimumLength = getMinimumPinLength();
			if (minimumLength > 0)
			{
				if (pin.Length < minimumLength)
				{
					throw new PinComplexityException(Translation.t("ERROR_PIN_TOO_SHORT") + " " + minimumLength);
				}
			}
		}

		/// <summary>
		/// Searches all non-pending tokens in secure storage for the minimum pin length
		/// allowed. </summary>
		/// <returns> Minimum pin length that should be enforced when setting pins for tokens. </returns>
		public static int getMinimumPinLength()
		{
			// Every token from getTokens counts and the strictest wins: minimums 4 and 6 give 6. A
			// stored value that is not a number makes Convert.ToInt32 throw FormatException.
			List<object> tokens = SecureStorage.getInstance().getTokens();
			int currentMinimumLength = 0;
			for (int i = 0; i < tokens.Count; i++)
			{
				TokenInfo tokenInfo = (TokenInfo) tokens[i];
				string minPin = SecureStorage.getInstance().getStringWithDefault(tokenInfo.getTokenId(), "MinPINLength", "0");
				if (minPin == null)
				{
					throw new FormatException(minPin);
				}

				currentMinimumLength = Math.Max(currentMinimumLength, Convert.ToInt32(minPin));
			}
			return currentMinimumLength;
		}

		/// <summary>
		/// Collects a list of the names of tokens where biometrics has been denied.
		/// The names are started on separate lines.
		/// </summary>
		/// <returns> Names of tokens where biometrics has been denied. </returns>
		public static string getNamesOfTokensWithBiometricsDenied()
		{
			SecureStorage storage = SecureStorage.getInstance();

			List<object> tokens = storage.getTokens();
			StringBuilder tokenNames = new StringBuilder();
			for (int i = 0; i < tokens.Count; i++)
			{
				TokenInfo tokenInfo = (TokenInfo) tokens[i];
				string tokenId = tokenInfo.getTokenId();

				// Demo and external tokens are never listed.
				if (!TokenInfo.IsAlrilixToken(tokenId))
				{
					continue;
				}
				
				bool biometricsAllowed;
				// A value TryParse cannot read leaves biometricsAllowed false, so that token is
				// listed as denied.
				bool.TryParse(storage.getStringWithDefault(tokenId, "BiometricsAllowed", "true"), out biometricsAllowed);

				if(!biometricsAllowed)
				{
					string description = tokenInfo.getDescription();

					string userMessage = tokenInfo.buildUserInfo();
					if(!string.IsNullOrEmpty(userMessage))
					{
						description = (description + " ("+userMessage +")");
					}

					// AppendLine adds Environment.NewLine, so a non-empty result ends with a line
					// break.
					tokenNames.AppendLine(description);
				}

			}

			return tokenNames.ToString();
		}
	}
}
