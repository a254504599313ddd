using System;

namespace com.alrilix.tokenlib.storage
{
	/*
	 * Exception class for errors occurring within the storage provider
	 */
	public class StorageProviderException : StorageException
	{		
		public StorageProviderException(string msg)
			: base(msg)
		{
			
		}
		public StorageProviderException(string msg, Exception cause)
			: base(msg, cause)
		{
		}
		public StorageProviderException(Exception cause)
			: base(cause)
		{
		}
	}
}
