/*
 * Error thrown with the translated ERROR_NO_TOKENS_INSTALLED text as its message.
 */
using com.alrilix.tokenlib.config;

namespace com.alrilix.tokencontroller
{
	public class NoTokensInstalledException: com.alrilix.tokenlib.AlrilixTokenException
	{
		public NoTokensInstalledException(): base(Translation.t("ERROR_NO_TOKENS_INSTALLED"))
		{
		}
	}

}
