/*
 * Reports failures at the storage provider level; one constructor puts a numeric error code in
 * front of the message.
 */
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
		/// <summary>
		/// e.g. code 5 with msg "x" gives "errorCode:5, x".
		/// </summary>
		public StorageProviderException(string msg, int errorCode)
			: base("errorCode:" + errorCode + ", " + msg)
		{
		}
	}
}
