using System;

namespace com.alrilix.tokenlib.authentication
{
	/// <summary>
	/// Thrown when a challenge is missing, empty or of an unknown type.
	/// </summary>
	public class InvalidChallengeException : AlrilixTokenException
	{
		public InvalidChallengeException(string msg) : base(msg)
		{
		}
	}
}
