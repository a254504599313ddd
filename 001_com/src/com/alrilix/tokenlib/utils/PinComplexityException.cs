/*
 * Thrown by verifyPin when PINs differ, contain non-digits, or are too short.
 */
namespace com.alrilix.tokenlib.utils
{
	public class PinComplexityException : AlrilixTokenException
	{
		public PinComplexityException(string message) : base(message)
		{
		}
	}
}
