/*
 * Signals a cryptographic failure and inherits the friendly message, kept apart from any cause
 * text.
 */
using System;

namespace com.alrilix.port
{
	public class CryptoException : FriendlyException
	{
		public CryptoException(string message, Exception cause) : base(message, cause)
		{
		}

		public CryptoException(string message) : base(message)
		{
		}
	}
}
