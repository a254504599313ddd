/*
 * Reports a negative value, an empty alphabet, or a character outside the alphabet.
 */
namespace com.alrilix.tokenlib.utils.codecs
{
	using UtilException = com.alrilix.tokenlib.utils.UtilException;

	public class StringEncodingException : UtilException
	{
		public StringEncodingException(string msg) : base(msg)
		{
		}
	}
}
