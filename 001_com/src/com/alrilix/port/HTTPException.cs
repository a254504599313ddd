/*
 * Signals an HTTP failure, keeping the bare message apart from cause text.
 */
using System;

namespace com.alrilix.port
{
	public class HTTPException : FriendlyException
	{
		public HTTPException(string message, Exception cause) : base(message, cause)
		{
		}

		public HTTPException(string message) : base(message)
		{
		}
	}
}
