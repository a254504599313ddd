/*
 * Reports utility failures, such as an illegal hex letter in hexToBytes.
 */
namespace com.alrilix.tokenlib.utils
{
	using AlrilixTokenException = com.alrilix.tokenlib.AlrilixTokenException;

	public class UtilException : AlrilixTokenException
	{
		public UtilException(string msg) : base(msg)
		{
		}
	}
}
