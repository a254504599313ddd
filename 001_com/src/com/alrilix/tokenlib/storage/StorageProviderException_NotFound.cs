using System;

namespace com.alrilix.tokenlib.storage
{
	/*
	 * Exception class that represents a specific "not found" failure
	 * if the value in question does not exist (stored in it's
	 * inherited message).
	 */
	public class StorageProviderException_NotFound
		: StorageProviderException
	{
		public StorageProviderException_NotFound(string msg)
			: base(msg)
		{
	
		}
	}
}
