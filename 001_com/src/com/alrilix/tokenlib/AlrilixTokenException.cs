using System;

namespace com.alrilix.tokenlib
{
	public class AlrilixTokenException : Exception
	{

		/// <summary>
		/// Held here rather than passed to the base constructor, so InnerException stays null and
		/// only getMessage reports the cause.
		/// </summary>
		private Exception cause;

		public AlrilixTokenException(string msg) : base(msg)
		{
		}
		/// <summary>
		/// The base Message is the default exception text here, not the cause's message.
		/// </summary>
		public AlrilixTokenException(Exception cause)
		{
			this.cause = cause;
		}
		public AlrilixTokenException(string msg, Exception cause) : base(msg)
		{
			this.cause = cause;
		}

		/// <summary>
		/// Appends any reason for the exception to the message.
		/// <para>
		/// Please always use this method to get error messages instead of the
		/// standard getMessage to get the reason. </para>
		/// </summary>
		/// <returns> The not-null or never-empty string describing the problem. </returns>
		public virtual string getMessage()
		{
			string message = Message != null ? Message : this.GetType().Name;
			if (cause != null)
			{
			  if (cause.Message != null)
			  {
				message = message + "\n\t- " + cause.Message;
			  }
			  else if (cause.ToString() != null)
			  {
				message = message + "\n\t- " + cause.ToString();
			  }
			  else
			  {
				message = message + "\n\tthrown by " + cause.GetType().Name;
			  }
			}
			return message;
		}
		/// <summary>
		/// Includes the cause text but not the stack trace.
		/// </summary>
		public override string ToString()
		{
			return getMessage();
		}

	}
}
