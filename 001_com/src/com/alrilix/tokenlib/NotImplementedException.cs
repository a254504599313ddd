using System;

namespace com.alrilix.tokenlib
{
	using Translation = com.alrilix.tokenlib.config.Translation;

	/// <summary>
	/// Thrown to indicate that a method is not yet implemented.
	/// </summary>
	public class NotImplementedException : Exception
	{
		/// <summary>
		/// The message is looked up through Translation when the exception is built, not when read.
		/// </summary>
		public NotImplementedException() : base(Translation.t("ERROR_NOT_IMPLEMENTED"))
		{
		}

		public NotImplementedException(string msg) : base(Translation.t("ERROR_NOT_IMPLEMENTED") + ": " + msg)
		{
		}
	}
}
