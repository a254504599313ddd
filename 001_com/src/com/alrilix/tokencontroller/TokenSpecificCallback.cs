/*
 * Defines integer codes 0 to 2 for kinds of token-specific callback.
 */
namespace com.alrilix.tokencontroller
{
	public class TokenSpecificCallback
	{

		public const int DO_AUTO_OTP = 0;
		public const int ENTER_CHALLENGE_VALUE = 1;
		public const int ENTER_SYNC_VALUE = 2;
	}
}
