using System;

namespace com.alrilix.tokenlib.storage
{
	/*
	 * Exception class representing storage errors of the ALRILIX token software.
	 */
	public class StorageException : AlrilixTokenException
	{
		public StorageException(string msg)
			: base(msg)
		{
		}
		
		public StorageException(Exception cause)
			: base(cause)
		{
		}
		
		public StorageException(string msg, Exception cause)
			: base(msg, cause)
		{
		}
	}
}
