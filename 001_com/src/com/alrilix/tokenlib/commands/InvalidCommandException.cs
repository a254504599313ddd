using System;

namespace com.alrilix.tokenlib.commands
{
	/// <summary>
	/// Thrown when a token command cannot be read: bad JSON, a missing token id or seed, or an
	/// unknown algorithm.
	/// </summary>
	public class InvalidCommandException : AlrilixTokenException
	{
		public InvalidCommandException(string msg) : base(msg)
		{
		}

		public InvalidCommandException(string msg, Exception cause) : base(msg, cause)
		{
		}
	}
}
