using System;

namespace com.alrilix.port
{
	using AlrilixTokenException = com.alrilix.tokenlib.AlrilixTokenException;


	/// <summary>
	/// Keeps the bare message apart, because AlrilixTokenException.getMessage appends the cause
	/// text to it.
	/// </summary>
	public class FriendlyException : AlrilixTokenException
	{
		private readonly string friendlyMessage;

		public FriendlyException(string message) : base(message)
		{
			this.friendlyMessage = message;
		}

		public FriendlyException(string message, Exception cause) : base(message, cause)
		{
			this.friendlyMessage = message;
		}

		public virtual string getFriendlyMessage()
		{
			return friendlyMessage;
		}
	}
}
